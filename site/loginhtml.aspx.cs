/*
 * Records the referring site's domain in session, fills a campaign dropdown for that domain, and
 * exposes two session-enabled page methods: one returns the same campaign list as JSON, the other
 * records a chat login. Both page methods read Session["Url"], so they rely on an earlier page
 * load having stored it. Failures come back as JSON with code "404" and the exception message.
 */
using System;
using System.Data;
using Newtonsoft.Json;

public class loginhtml : MyDataPage, System.Web.SessionState.IRequiresSessionState
{
    protected System.Web.UI.WebControls.DropDownList InputlookingFor;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    public static string pp;
    protected new System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)base.Context.Profile; }
    }

    protected new System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        string strURl = Request.UrlReferrer != null ? Request.UrlReferrer.OriginalString : null;
        // The first referrer seen in a session is kept; later requests never overwrite it, and
        // requests with no referrer leave it unset.
        if (Session["Url"] == null && strURl != null)
        {
            Session["Url"] = FunctionClassObj.GetDomain(strURl).Replace("www.", "");
        }
        if (!IsPostBack)
        {
            FunctionClassObj.BindDropDown(ref InputlookingFor, "SELECT Campaign_Id, Campaign_Name FROM OMNI_Setup JOIN Campaign_Master ON OMNI_Setup.CID = Campaign_Master.Campaign_Id WHERE Client_Domain = '" + SqlText(Convert.ToString(Session["Url"])) + "' AND isactive = 1", "Looking For");
            // When the list holds more than one item, the second item is preselected.
            if (InputlookingFor.Items.Count > 1)
                InputlookingFor.SelectedIndex = 1;
        }
    }


    [System.Web.Services.WebMethod(EnableSession = true)]
    public static string BindDropDown(string formData)
    {
        try
        {
            FunciotnClass _dbClass = new FunciotnClass();
            // If Session["Url"] was never set, ToString throws and the catch returns the "404"
            // response.
            DataTable dtSource = _dbClass.GetData("SELECT Campaign_Id, Campaign_Name FROM OMNI_Setup JOIN Campaign_Master ON OMNI_Setup.CID = Campaign_Master.Campaign_Id WHERE Client_Domain = '" + SqlText(System.Web.HttpContext.Current.Session["Url"].ToString()) + "' AND isactive = 1");
            return _dbClass.JSONResponse(true, "101", System.Web.HttpContext.Current.Session["Url"].ToString(), dtSource);
        }
        catch (Exception ex)
        {
            return new FunciotnClass().JSONResponse(true, "404", ex.Message, null);
        }
    }

    [System.Web.Services.WebMethod(EnableSession = true)]
    public static string StartChat(string formData)
    {
        try
        {
            FunciotnClass _dbClass = new FunciotnClass();
            cls_StartChat _obj = JsonConvert.DeserializeObject<cls_StartChat>(formData);
            string url = SqlText(System.Web.HttpContext.Current.Session["Url"].ToString());
            // The insert runs only when no row exists for this email and domain pair, so a repeat
            // call adds nothing yet still returns "101".
            _dbClass.ExecuteCommand("IF NOT EXISTS (SELECT 1 FROM Client_chat_Login WHERE emailid='" + SqlText(_obj.Emailid.Trim()) + "' and url='" + url + "') INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType) values ('" + SqlText(_obj.Emailid.Trim()) + "','" + SqlText(_obj.Name.Trim()) + "',GETDATE(),'" + SqlText(_obj.Phone) + "','" + url + "','" + _obj.Note.Replace("'", "") + "','" + _obj.CID.Replace("'", "") + "','CHAT')");

            return _dbClass.JSONResponse(true, "101", "", null);
        }
        catch (Exception ex)
        {
            return new FunciotnClass().JSONResponse(true, "404", ex.Message, null);
        }
    }

    private static string SqlText(string value)
    {
        // Doubles single quotes so the value fits inside a quoted SQL literal, e.g. O'Neil becomes
        // O''Neil; null passes through unchanged.
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Matches the JSON posted to StartChat; its Url property is not read there, the session domain
    /// is used instead.
    /// </summary>
    private class cls_StartChat
    {
        public string Name { get; set; }

        public string Emailid { get; set; }

        public string Phone { get; set; }

        public string Url { get; set; }

        public string Note { get; set; }

        public string CID { get; set; }
    }
}
