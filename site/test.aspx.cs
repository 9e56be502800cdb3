/*
 * ASP.NET page that requires session state and exposes the request's profile and application
 * object through typed properties. Its load handler does nothing, and a private helper pulls the
 * host part out of a URL string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

public class Test : System.Web.UI.Page, IRequiresSessionState
{
    protected HtmlForm form1;

    protected System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return (System.Web.Profile.DefaultProfile)Context.Profile;
        }
    }

    protected global::System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
    }

    private string GetDomain(string url)
    {
        int i = url.IndexOf("//");
        if (i < 0)
        {
            // With no "//", the host is taken as the text before the first slash, so "a.com/x"
            // gives "a.com".
            return url.Split('/')[0];
        }
        return url.Substring(i + 2).Split('/')[0];
    }

    private FunciotnClass fobj = new FunciotnClass();
}
