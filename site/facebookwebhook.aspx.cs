/*
 * Answers a subscription check by echoing its challenge value; any other request has its JSON body
 * read, deserialized into entries, and each incoming message text is passed to
 * ChatHub.SendMsgToAgent with sender id, entry id and a CID looked up from the entry id.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Headers;



public partial class facebookwebhook : System.Web.UI.Page, IRequiresSessionState
{
    public DateTime TimeStampToDateTime(string timestamp)
    {
        // The timestamp is taken as seconds after the Unix epoch, so "90" gives 1970-01-01
        // 00:01:30.
        DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        return dateTime.AddSeconds(Convert.ToDouble(timestamp));
    }

    FunciotnClass FunctionClassObj = new FunciotnClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        // A subscribe request only echoes hub.challenge and ends before the body is read.
        if (Request.QueryString["hub.mode"] == "subscribe")
        {
            Response.Write(Request.QueryString["hub.challenge"]);
            return;
        }
        string input = "";
        using (var reader = new System.IO.StreamReader(Request.InputStream))
        {
            input = reader.ReadToEnd();
        }
        fbClass.FBMessageRootObject root = JsonConvert.DeserializeObject<fbClass.FBMessageRootObject>(input);
        if (root == null || root.entry == null)
        {
            return;
        }
        fbClass fbClassObj = new fbClass();
        foreach (fbClass.FBMessageEntry entry in root.entry)
        {
            // A missing messaging list counts as empty, so that entry is skipped.
            foreach (fbClass.FBMessaging messaging in entry.messaging ?? new System.Collections.Generic.List<fbClass.FBMessaging>())
            {
                if (messaging.message != null)
                {
                    // The lookup for entry.id is expected to return at least one row.
                    string CID = fbClassObj.GetOmniDetail(entry.id).Rows[0]["CID"].ToString();
                    ChatHub.SendMsgToAgent(messaging.message.text, "FB_Message", messaging.sender.id, entry.id, CID);
                }
            }
        }
    }
}
