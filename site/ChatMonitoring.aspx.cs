/*
 * ASP.NET Web Forms page code-behind; its load handler does no work on any request.
 */
using System;

public partial class ChatMonitoring : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
    }  
}
