CREATE TABLE OMNI_Setup (
    CID INT,
    PID INT,
    Client_Domain NVARCHAR(200),
    FB_Page_Id NVARCHAR(100),
    FB_Page_Name NVARCHAR(200),
    Fb_Page_Access_Token NVARCHAR(500),
    Fb_User_Id NVARCHAR(100),
    Last_Update DATETIME,
    Email_Id NVARCHAR(200),
    Agent_Not_Available INT,
    Twitter_Id NVARCHAR(100),
    Twitter_AutoResponse_onDirectMessage NVARCHAR(500),
    Twitter_Consumer_Key NVARCHAR(200),
    Twitter_Consumer_Secret NVARCHAR(200),
    Twitter_Access_Token NVARCHAR(200),
    Twitter_Access_Token_Secret NVARCHAR(200)
)
GO
CREATE TABLE Campaign_Master (
    Campaign_Id INT,
    Campaign_Name NVARCHAR(200),
    Process_Id INT,
    isactive BIT
)
GO
CREATE TABLE Client_chat_Login (
    id INT IDENTITY(1,1) PRIMARY KEY,
    Emailid NVARCHAR(200),
    Name NVARCHAR(200),
    Connection_id NVARCHAR(100),
    Sessionid NVARCHAR(100),
    StartDate DATETIME,
    EndDate DATETIME,
    Phone NVARCHAR(50),
    URL NVARCHAR(200),
    Notes NVARCHAR(MAX),
    CID INT,
    ChatType NVARCHAR(50)
)
GO
CREATE TABLE Client_chat_Login_log (
    id INT,
    Emailid NVARCHAR(200),
    Name NVARCHAR(200),
    Connection_id NVARCHAR(100),
    Sessionid NVARCHAR(100),
    StartDate DATETIME,
    EndDate DATETIME,
    Phone NVARCHAR(50),
    URL NVARCHAR(200),
    Notes NVARCHAR(MAX),
    CID INT,
    ChatType NVARCHAR(50)
)
GO
CREATE TABLE Chat_Mapping_Master (
    AgentSessionid NVARCHAR(100),
    Sessionid NVARCHAR(100),
    CreateDate DATETIME,
    Agent_Connectionid NVARCHAR(100),
    Agent_name NVARCHAR(200)
)
GO
CREATE TABLE Email_Accounts (
    Account_Id INT,
    Email_Id NVARCHAR(200),
    SMTP_Server NVARCHAR(200),
    User_Name NVARCHAR(200),
    Password NVARCHAR(200),
    SMTP_Port NVARCHAR(10),
    SMTP_isSSL BIT,
    Process_Id INT,
    Status BIT,
    isDefault BIT,
    Display_Name NVARCHAR(200)
)
GO
CREATE TABLE Email_Template (
    Email_Template_Id INT,
    Email_Subject NVARCHAR(500),
    Email_Content NVARCHAR(MAX)
)
GO
CREATE TABLE Email_Log (
    Log_Date DATETIME,
    From_Email NVARCHAR(200),
    To_EMail NVARCHAR(200),
    Subject NVARCHAR(500),
    EMail_Message NVARCHAR(MAX),
    Status NVARCHAR(MAX),
    User_Name NVARCHAR(200),
    Account_Id INT,
    SAN_Email_STATUS INT
)
GO
CREATE TABLE Company_Setup (
    Instant_Email BIT
)
GO
CREATE TABLE FACEBOOK_POST (
    item NVARCHAR(50),
    Page_Id NVARCHAR(100),
    Post_Id NVARCHAR(100),
    Created_time DATETIME,
    Post_link NVARCHAR(1000),
    Post_message NVARCHAR(MAX),
    Last_Update DATETIME,
    like_count INT,
    Comment_Count INT,
    published BIT
)
GO
CREATE TABLE Facebook_Comments (
    Comment_Id NVARCHAR(100),
    Post_Id NVARCHAR(100),
    Parent_Id NVARCHAR(100),
    Page_Id NVARCHAR(100),
    Comment_from_Id NVARCHAR(100),
    Comment_By NVARCHAR(200),
    Comment NVARCHAR(MAX),
    Item NVARCHAR(50),
    Verb NVARCHAR(50),
    Direction NVARCHAR(10),
    User_Id INT,
    IsSeen BIT,
    Del_Flag BIT,
    Comment_Date DATETIME
)
GO
CREATE TABLE FacebookWebHook_Log (
    Log_Date DATETIME,
    json_Data NVARCHAR(MAX),
    Headers NVARCHAR(MAX)
)
GO
-- Gives a session (a web visitor, a Facebook or Twitter sender) its agent: a session keeps the agent it has;
-- a new one goes to the agent with the fewest sessions, the earliest first on a tie. Returns the assignment
-- with the site's process and campaign, or no row when no agent is connected.
CREATE PROCEDURE OMNI_ASSIGN_CHAT
    @Chat_Type VARCHAR(20),
    @Request_From NVARCHAR(200),
    @Sessionid NVARCHAR(100),
    @CID INT = NULL
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Chat_Mapping_Master WHERE Sessionid = @Sessionid)
        INSERT INTO Chat_Mapping_Master (AgentSessionid, Sessionid, CreateDate, Agent_Connectionid, Agent_name)
        SELECT TOP 1 AgentSessionid, @Sessionid, GETDATE(), MAX(Agent_Connectionid), MAX(Agent_name)
        FROM Chat_Mapping_Master
        GROUP BY AgentSessionid
        ORDER BY COUNT(Sessionid), MIN(CreateDate)

    SELECT TOP 1 cmm.AgentSessionid, cmm.Agent_Connectionid, os.PID, os.CID, cm.Campaign_Name,
        CASE WHEN EXISTS (SELECT 1 FROM Client_chat_Login WHERE Sessionid = @Sessionid) THEN 1 ELSE 0 END FirstFBMsgFlag
    FROM Chat_Mapping_Master cmm
    JOIN OMNI_Setup os ON (@Chat_Type = 'chat' AND os.Client_Domain = @Request_From)
        OR (@Chat_Type = 'fb' AND os.FB_Page_Id = @Request_From)
        OR (@Chat_Type = 'twitter' AND os.Twitter_Id = @Request_From)
    LEFT JOIN Campaign_Master cm ON cm.Campaign_Id = os.CID
    WHERE cmm.Sessionid = @Sessionid AND (@CID IS NULL OR os.CID = @CID)
END
GO
-- Stores a Facebook comment that the page posted or received; 'add' keeps it as seen, dated now.
CREATE PROCEDURE ADDFaceBookComments
    @Page_Id NVARCHAR(100),
    @Post_Id NVARCHAR(100),
    @Comment_Id NVARCHAR(100),
    @Comment_from_Id NVARCHAR(100),
    @Comment_By NVARCHAR(200),
    @Parent_Id NVARCHAR(100),
    @Comment NVARCHAR(MAX),
    @Item NVARCHAR(50),
    @Verb NVARCHAR(50),
    @Direction NVARCHAR(10),
    @User_Id INT,
    @Action VARCHAR(20)
AS
BEGIN
    IF @Action = 'add'
        INSERT INTO Facebook_Comments (Comment_Id, Post_Id, Parent_Id, Page_Id, Comment_from_Id, Comment_By, Comment, Item, Verb, Direction, User_Id, IsSeen, Comment_Date)
        VALUES (@Comment_Id, @Post_Id, @Parent_Id, @Page_Id, @Comment_from_Id, @Comment_By, @Comment, @Item, @Verb, @Direction, @User_Id, 1, GETDATE())
END
GO
