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
        // Kind is Unspecified, so the result carries no UTC marker even though epoch seconds are
        // UTC-based.
        DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        return dateTime.AddSeconds(Convert.ToDouble(timestamp));
    }

    FunciotnClass FunctionClassObj = new FunciotnClass();
}
