/*
 * On requests that are not postbacks, reads the raw request body, joins all request headers with
 * the USR query value into one string, and inserts both with the current time into
 * FacebookWebHook_Log through FunctionClassObj.ExecuteCommand.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.IO;

public class linkedincallback : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    protected HtmlForm form1;

    FunciotnClass FunctionClassObj = new FunciotnClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        string input = "";
        string requestHeaderstring = "";

        if (!IsPostBack)
        {
            string linkedincliendid = Request.QueryString["CID"];
            using (var reader = new StreamReader(Request.InputStream))
            {
                input = reader.ReadToEnd();
            }

            foreach (string myKey in System.Web.HttpContext.Current.Request.Headers.AllKeys)
            {
                // Each header becomes name:value followed by ##, so headers Host and Accept give
                // Host:a##Accept:b##.
                requestHeaderstring = requestHeaderstring + myKey + ":" + System.Web.HttpContext.Current.Request.Headers[myKey] + "##";

            }

            // The USR query value follows a further ##USR marker, so the string ends in ####USR
            // plus that value.
            requestHeaderstring = requestHeaderstring + "##USR" + Request.QueryString["USR"];


            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + input.Replace("'", "''") + "','" + requestHeaderstring.Replace("'", "") + "')");
        }
    }
}
