/*
 * When the application starts, MapHubs adds the SignalR hub route to the global route table.
 */
using System;
using System.Web;
using System.Web.Routing;

public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        RouteTable.Routes.MapHubs();
    }
}
