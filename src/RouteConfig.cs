/*
 * Registers the MVC routes, where the first matching route wins. Handler (.axd) requests and the
 * bare root are ignored. The fixed-prefix and project-scoped routes come next, then attribute
 * routes, and last the catch-all Default route.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using MqCenCore;
using Entities;
using MqUtilsNET;

namespace ServiceCensusCore
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            
                // Requests for .axd handler resources bypass MVC routing.
                routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
                // The empty URL is ignored, so a request for the bare site root is not routed to
                // App/Index by the Default route.
                routes.IgnoreRoute("");

                // All four segments are optional, so "vz", "vz/p" and "vz/p/v/1/q" all reach
                // URLDispatcher.Index.
                routes.MapRoute("vz", "vz/{project}/{view}/{id}/{query}", new { controller = "URLDispatcher", action = "Index", project = UrlParameter.Optional, view = UrlParameter.Optional, id = UrlParameter.Optional, query = UrlParameter.Optional });

                routes.MapRoute("vz-vd", "vzvd/{username}/{action}/", new { controller = "URLDispatcher"});

                // The project-scoped icon routes must come before Default. Otherwise
                // "p/ViewIcon/5" would match it, with "p" taken as the controller name.
                routes.MapRoute("ViewIcon", "{project}/ViewIcon/{id}",
                    new { controller = "ViewIcon", action = "GetImage" }
                );

                routes.MapRoute("ViewIcon-NoID", "{project}/ViewIcon",
                    new { controller = "ViewIcon", action = "GetStaticImage" }
                );

                routes.MapRoute("ViewIcon-Actions", "{project}/GetIconRecs",
                    new { controller = "ViewIcon", action = "GetIconRecs" }
                );

                routes.MapRoute("ViewIcon-Update", "{project}/UpdateViewIcon/{id}",
                    new { controller = "ViewIcon", action = "Update" }
                );

                routes.MapRoute("vz-core", "vzc/{project}/{action}/{id}",
                    new { controller = "ServiceCore", id = UrlParameter.Optional }
                );

                routes.MapRoute("vz-ui", "vzui/{view}/{action}/", new { controller = "ViewUI" });

                // Because {action} is the last segment and has a default, "vzuilist/p" routes to
                // an action literally named "action".
                routes.MapRoute("vzuilist", "vzuilist/{project}/{action}/", new { controller = "UIList", action = "action" });

                routes.MapRoute("UpdateSessionStatus", "UpdateSessionStatus/{sessionID}", new { controller = "Logon", action = "UpdateSessionStatus" });
                
                routes.MapRoute("vzconfig", "vzconfig/{action}/{id}", new { controller = "Configuration", action = "action" });
                
                // Attribute routes are added after the conventional routes above, so those take
                // precedence. They still come ahead of the Default catch-all.
                routes.MapMvcAttributeRoutes();

                routes.MapRoute("Default", "{controller}/{action}/{id}",
                    new { controller = "App", action = "Index", id = UrlParameter.Optional }
                );
           
        }
    }
}
