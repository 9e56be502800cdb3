/*
 * Drives the web chat end to end. An HttpClient plays the visitor's browser against loginhtml.aspx
 * and its page methods, and HubClient connections play the agent and visitor consoles. Each test
 * then checks hub callbacks together with rows in Chat_Mapping_Master, Client_chat_Login and
 * process_7_Omni, and the XML transcript files. Chat.Open fixes the order: clear the tables,
 * connect the agent, register the visitor through StartChat, then connect the visitor. That order
 * lets the first message find an agent. All tests share one database and clear the tables they
 * read.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

// A web chat as a visitor's browser and an agent's console run it: the login page, its page methods and
// the hub.
public class ChatTests
{
    const string Site = "http://www.shop.example/page";

    // FunciotnClass.Encrypt with Web.config's ENCRYPTION_KEY, as the chat page sends Request_from.
    static string Encrypt(string text)
    {
        // Matches the page's encryption of Request_from. ECB with a fixed key has no IV, so the
        // same site name always yields the same Base64 text, and the hub can compare it directly.
        using var des = TripleDES.Create();
        des.Key = Encoding.UTF8.GetBytes("B4ck3nd-Chat-Encrypt-24k");
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.PKCS7;
        byte[] input = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(input, 0, input.Length));
    }

    static async Task<string> PageMethod(HttpClient browser, string method, object formData)
    {
        // Page methods take one string argument, formData, which holds JSON text. A string is sent
        // as is, so a test can pass hand-written JSON that lacks fields; an object is serialised
        // first.
        var body = new JObject { ["formData"] = formData is string s ? s : JObject.FromObject(formData).ToString() };
        var response = await browser.PostAsync("/loginhtml.aspx/" + method, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
        // ASP.NET page methods wrap the return value in "d". Here that value is itself JSON text,
        // which callers parse again.
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["d"];
    }

    static async Task<HttpClient> Browser()
    {
        // The login page is fetched under the Site Referer before any page method runs. The
        // default handler's cookie container carries any cookies it sets into the later calls.
        var browser = new HttpClient { BaseAddress = new Uri(Backend.Url), Timeout = TimeSpan.FromSeconds(90) };
        browser.DefaultRequestHeaders.Referrer = new Uri(Site);
        await browser.GetStringAsync("/loginhtml.aspx");
        return browser;
    }

    static object Visitor(string email, string note = "need help")
    {
        // CID "1" and the default note matter later: the note reaches the agent as the first
        // OmniMessage once the chat is assigned.
        return new { Name = "Vera", Emailid = email, Phone = "555", Note = note, CID = "1" };
    }

    /// <summary>
    /// Holds both hub connections of one conversation. Disposing it closes them.
    /// </summary>
    sealed class Chat : IDisposable
    {
        public HubClient Agent, Visitor;
        public string Session;

        public static async Task<Chat> Open(string session, bool agent = true)
        {
            // Clears the tables so that only this test's agent and visitor exist. With agent
            // false, no agent connects, which exercises the busy path.
            Backend.Exec("DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login; DELETE FROM process_7_Omni");
            var chat = new Chat { Session = session };
            // The agent connects before the visitor's first message so that an agent row exists
            // for assignment.
            if (agent) chat.Agent = await HubClient.Connect(("AgentsessionId", "A1"), ("Agent", "alice"));
            string email = session.ToLower() + "@visitor.example";
            await PageMethod(await Browser(), "StartChat", ChatTests.Visitor(email));
            // Connecting with SessionId and Emailid ties this connection id to the login row
            // created by StartChat.
            chat.Visitor = await HubClient.Connect(("SessionId", session), ("Emailid", email));
            return chat;
        }

        public Task Say(string message, string agentSession = "", string agentConnection = "", string pid = "")
        {
            // Arguments in order are text, visitor connection, session, agent session, chat type,
            // encrypted site, agent connection, pid and IP. Empty agent fields make the hub assign
            // an agent; passing A1, its connection and "7" routes straight to that agent.
            return Visitor.Hub.Invoke("OnetoOneAgent", message, Visitor.Id, Session, agentSession, "CHAT", Encrypt("shop.example"), agentConnection, pid, "10.0.0.9");
        }

        public void Dispose()
        {
            // Agent is null when Open ran with agent false.
            Agent?.Dispose();
            Visitor.Dispose();
        }
    }

    static string[] Stored(string session, string sendBy)
    {
        // Returns the stored texts for one session and one sender type: "Client", "Agent" or
        // "Admin".
        return Backend.Query("SELECT msg FROM process_7_Omni WHERE session_id = '" + session + "' AND SendBy = '" + sendBy + "'").AsEnumerable().Select(r => (string)r["msg"]).ToArray();
    }

    static string Transcript(string session)
    {
        // Climbs four directories from the test output folder to site/chat. The file is named
        // session_agent, so S16 with A1 gives S16_A1.xml.
        return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../site/chat/" + session + "_A1.xml"));
    }

    // The login page's "Looking For" options; group 1 marks the selected one, group 2 is the text.
    static System.Text.RegularExpressions.MatchCollection Options(string page)
    {
        return System.Text.RegularExpressions.Regex.Matches(page, "<option( selected=\"selected\")? value=\"[^\"]*\">([^<]*)</option>");
    }

    [Fact]
    public async Task Login_page_lists_the_sites_active_campaigns()
    {
        var browser = new HttpClient { BaseAddress = new Uri(Backend.Url) };
        browser.DefaultRequestHeaders.Referrer = new Uri(Site);
        string page = await browser.GetStringAsync("/loginhtml.aspx");
        var options = Options(page);
        // For shop.example the list is the placeholder followed by two active campaigns, and Sales
        // comes back selected.
        Assert.Equal(new[] { "Looking For", "Sales", "Support" }, options.Select(m => m.Groups[2].Value));
        Assert.Equal("Sales", options.Single(m => m.Groups[1].Success).Groups[2].Value);
        // No Referer, or a site with no active campaign: the page still opens, with only "Looking For".
        foreach (string referrer in new[] { null, "http://nowhere.example/" })
        {
            var other = new HttpClient { BaseAddress = new Uri(Backend.Url) };
            other.DefaultRequestHeaders.Referrer = referrer == null ? null : new Uri(referrer);
            Assert.Equal(new[] { "Looking For" }, Options(await other.GetStringAsync("/loginhtml.aspx")).Select(m => m.Groups[2].Value));
        }
    }

    [Fact]
    public async Task BindDropDown_returns_the_campaigns_as_json()
    {
        // Called with empty formData. The answer puts the status in Message, the site in Error and
        // the campaigns in Data.
        JObject answer = JObject.Parse(await PageMethod(await Browser(), "BindDropDown", ""));
        Assert.Equal("101", (string)answer["Message"]);
        Assert.Equal("shop.example", (string)answer["Error"]);
        Assert.Equal(new[] { "Sales", "Support" }, answer["Data"].Select(c => (string)c["Campaign_Name"]));
    }

    [Fact]
    public async Task StartChat_registers_the_visitor_once()
    {
        Backend.Exec("DELETE FROM Client_chat_Login");
        HttpClient browser = await Browser();
        Assert.Equal("101", (string)JObject.Parse(await PageMethod(browser, "StartChat", Visitor("once@visitor.example")))["Message"]);
        // A second StartChat with the same email must not add a row, so exactly one row remains.
        await PageMethod(browser, "StartChat", Visitor("once@visitor.example"));
        var rows = Backend.Query("SELECT URL, ChatType, Notes FROM Client_chat_Login WHERE Emailid = 'once@visitor.example'");
        Assert.Equal(1, rows.Rows.Count);
        Assert.Equal("shop.example", rows.Rows[0]["URL"]);
        Assert.Equal("CHAT", rows.Rows[0]["ChatType"]);
    }

    [Fact]
    public async Task StartChat_without_a_note_answers_an_error()
    {
        Backend.Exec("DELETE FROM Client_chat_Login");
        // Raw JSON with no Note field gets status 404, and no login row is written.
        JObject answer = JObject.Parse(await PageMethod(await Browser(), "StartChat", "{\"Name\":\"Vera\",\"Emailid\":\"nonote@visitor.example\",\"Phone\":\"1\",\"CID\":\"1\"}"));
        Assert.Equal("404", (string)answer["Message"]);
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Client_chat_Login").Rows.Count);
    }

    [Fact]
    public async Task Agent_connects_and_on_reconnect_its_visitors_get_ConnectionUpdate()
    {
        using Chat chat = await Chat.Open("S14");
        // The agent's connect stores its Agent name on its mapping row.
        Assert.Equal("alice", Backend.Query("SELECT Agent_name FROM Chat_Mapping_Master WHERE AgentSessionid = 'A1'").Rows[0][0]);
        await chat.Say("hello");
        using HubClient again = await HubClient.Connect(("AgentsessionId", "A1"), ("Agent", "alice"));
        // After a reconnect of agent A1 under a new connection id, the assigned visitor receives
        // the old id and then the new one.
        await chat.Visitor.WaitFor("ConnectionUpdate", a => (string)a[0] == chat.Agent.Id && (string)a[1] == again.Id);
    }

    [Fact]
    public async Task Visitor_connects_and_on_reconnect_its_agent_gets_ConnectionUpdate()
    {
        using Chat chat = await Chat.Open("S15");
        Assert.Equal(chat.Visitor.Id, Backend.Query("SELECT Connection_id FROM Client_chat_Login WHERE Sessionid = 'S15'").Rows[0][0]);
        await chat.Say("hello");
        using HubClient again = await HubClient.Connect(("SessionId", "S15"), ("Emailid", "s15@visitor.example"));
        // The agent receives the visitor's old connection id, the new one and the session.
        await chat.Agent.WaitFor("ConnectionUpdate", a => (string)a[0] == chat.Visitor.Id && (string)a[1] == again.Id && (string)a[2] == "S15");
    }

    [Fact]
    public async Task First_message_assigns_the_agent_and_is_delivered_and_stored()
    {
        using Chat chat = await Chat.Open("S16");
        await chat.Say("hello");
        // The first message is answered with an "agentid" marker carrying the agent session at
        // index 3, its connection at 6 and pid "7" at 7. These are the values Say passes on later
        // messages.
        await chat.Visitor.WaitFor("broadcastMessage", a => (string)a[0] == "agentid" && (string)a[3] == "A1" && (string)a[6] == chat.Agent.Id && (string)a[7] == "7");
        // The agent first receives the visitor's note, then the message itself.
        await chat.Agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "need help");
        await chat.Agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "hello");
        await chat.Visitor.WaitFor("OmniBroadcast", a => (string)a[1] == "hello");
        Assert.Contains("<message>hello</message>", Transcript("S16"));
        Assert.Equal(new[] { "hello" }, Stored("S16", "Client"));
    }

    [Fact]
    public async Task ClientRequest_assigns_without_forwarding_or_storing()
    {
        using Chat chat = await Chat.Open("S16R");
        // "ClientRequest" triggers assignment only. The agent's calls show just the note and
        // "hello", and only "hello" is stored.
        await chat.Say("ClientRequest");
        await chat.Visitor.WaitFor("broadcastMessage", a => (string)a[0] == "agentid");
        await chat.Say("hello", "A1", chat.Agent.Id, "7");
        await chat.Agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "hello");
        Assert.Equal(new[] { "need help", "hello" }, chat.Agent.Calls("OmniMessage").Select(a => (string)JObject.Parse((string)a[0])["Message"]));
        Assert.Equal(new[] { "hello" }, Stored("S16R", "Client"));
    }

    [Fact]
    public async Task No_agent_answers_busy_and_the_mail_stops_at_the_licence_check()
    {
        // Emptied so that Rows[0] is the mail written by this test.
        Backend.Exec("DELETE FROM Email_Log");
        using Chat chat = await Chat.Open("S17", agent: false);
        await chat.Say("anyone?");
        await chat.Visitor.WaitFor("broadcastMessage", a => (string)a[0] == "all agent busy or off line");
        var log = Backend.Query("SELECT To_EMail, Subject, Status FROM Email_Log");
        Assert.Equal("owner@shop.example", log.Rows[0]["To_EMail"]);
        Assert.Equal("Missed chat from Vera", log.Rows[0]["Subject"]);
        // The mail goes to the site owner with a subject built from the visitor's name, and its
        // status records the licence-key error.
        Assert.StartsWith("Error in Key :", (string)log.Rows[0]["Status"]);
    }

    [Fact]
    public async Task Later_messages_go_to_the_assigned_agent()
    {
        using Chat chat = await Chat.Open("S18");
        await chat.Say("hello");
        // Passing the assignment from the first answer routes "again" directly to A1.
        await chat.Say("again", "A1", chat.Agent.Id, "7");
        await chat.Agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "again");
        Assert.Contains("<message>again</message>", Transcript("S18"));
        Assert.Equal(new[] { "hello", "again" }, Stored("S18", "Client"));
    }

    [Fact]
    public async Task Closing_moves_the_login_to_the_log()
    {
        using Chat chat = await Chat.Open("S19");
        // This exact text closes the chat: the login row leaves Client_chat_Login and is copied to
        // Client_chat_Login_log.
        await chat.Say("chat closed by client !");
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = 'S19'").Rows.Count);
        Assert.Equal("s19@visitor.example", Backend.Query("SELECT Emailid FROM Client_chat_Login_log WHERE Sessionid = 'S19'").Rows[0][0]);
    }

    [Fact]
    public async Task Agent_reply_reaches_the_visitor()
    {
        using Chat chat = await Chat.Open("S20");
        // Reply takes chat type, text, session and visitor connection, and the reply is stored
        // with SendBy "Agent".
        await chat.Agent.Reply("CHAT", "hi there", "S20", chat.Visitor.Id);
        await chat.Visitor.WaitFor("broadcastMessage", a => (string)a[0] == "hi there" && (string)a[3] == "A1");
        Assert.Equal(new[] { "hi there" }, Stored("S20", "Agent"));
    }

    [Fact]
    public async Task Supervisor_message_reaches_the_agent()
    {
        using Chat chat = await Chat.Open("S21");
        using HubClient sam = await HubClient.Connect(("Agent_Name", "sam"));
        // Takes the same argument order as OnetoOneAgent. The row stores the name sam gave at
        // connect.
        await sam.Hub.Invoke("OnetoOneAdmin", "watch this", chat.Visitor.Id, "S21", "A1", "CHAT", "", chat.Agent.Id, "7", "");
        await chat.Agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "watch this");
        Assert.Equal("sam", Backend.Query("SELECT Agent_Name FROM process_7_Omni WHERE SendBy = 'Admin' AND session_id = 'S21'").Rows[0][0]);
    }

    [Fact]
    public async Task Agent_typing_reaches_the_visitor()
    {
        using Chat chat = await Chat.Open("S22");
        // Arguments are visitor connection, agent connection, agent name and chat type.
        await chat.Agent.Hub.Invoke("SendTypingNotiFicationToClient", chat.Visitor.Id, chat.Agent.Id, "alice", "CHAT");
        await chat.Visitor.WaitFor("GetKeyPressEventFromAgent", a => (string)a[0] == chat.Agent.Id && (string)a[1] == "alice");
    }

    [Fact]
    public async Task Visitor_typing_reaches_the_agent()
    {
        using Chat chat = await Chat.Open("S23");
        // Arguments are text, visitor connection, session, agent session, chat type, site, agent
        // connection and pid.
        await chat.Visitor.Hub.Invoke("OnetoOneAgentKeyPress", "typ", chat.Visitor.Id, "S23", "A1", "CHAT", "", chat.Agent.Id, "7");
        await chat.Agent.WaitFor("OmniMessageKeyPress", a => (string)a[0] == "typ" && (string)a[2] == "S23");
    }

    [Fact]
    public async Task Agent_disposes_the_chat()
    {
        using Chat chat = await Chat.Open("S24");
        // Arguments are visitor connection, session, agent session and agent connection.
        await chat.Agent.Hub.Invoke("ChatDisposeByAgent", chat.Visitor.Id, "S24", "A1", chat.Agent.Id);
        await chat.Visitor.WaitFor("DisposeByAgent", a => (string)a[1] == "S24");
    }

    [Fact]
    public async Task Second_visitor_goes_to_the_less_busy_agent()
    {
        using Chat chat = await Chat.Open("S30");
        using HubClient bob = await HubClient.Connect(("AgentsessionId", "B1"), ("Agent", "bob"));
        await chat.Say("hello");
        // With both agents at zero sessions, S30 goes to A1.
        await chat.Visitor.WaitFor("broadcastMessage", a => (string)a[3] == "A1");
        await PageMethod(await Browser(), "StartChat", Visitor("s31@visitor.example"));
        using HubClient second = await HubClient.Connect(("SessionId", "S31"), ("Emailid", "s31@visitor.example"));
        await second.Hub.Invoke("OnetoOneAgent", "hi", second.Id, "S31", "", "CHAT", Encrypt("shop.example"), "", "", "");
        // A1 now holds S30, so S31 goes to B1, and bob receives its message.
        await second.WaitFor("broadcastMessage", a => (string)a[0] == "agentid" && (string)a[3] == "B1");
        await bob.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "hi");
    }
}
