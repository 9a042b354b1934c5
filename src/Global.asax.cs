/*
 * Sets up the web application. At startup it registers MVC areas, then Web API routes, then MVC
 * routes. When a session ends, it passes the session to WebSessionProxy.CloseAll.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using ServiceCensusCore;
using System.Web.Http;
using MqCenCore;
using MqUtilsNET;
using Entities;
using Owin;

namespace ServiceCensusCore
{
    public class Global : HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            // Code that runs on application startup
            AreaRegistration.RegisterAllAreas();
            // Web API routes are added to the route table before the MVC routes. This lets
            // "api/..." URLs match before the MVC catch-all Default route.
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }

        private void Session_OnEnd()
        {
            WebSessionProxy.CloseAll(Session);
        }
    }
}
