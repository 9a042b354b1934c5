/*
 * Configures Web API: attribute routes first, then the route "api/{controller}/{action}/{id}" with
 * an optional id. The XML formatter is removed, so responses use the remaining formatters.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Http;

namespace ServiceCensusCore
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            // Because {action} is in the template, actions are chosen by name. For example,
            // "api/Users/List" calls List on UsersController.
            config.Routes.MapHttpRoute(
                name: "ControllersApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            config.Formatters.Remove(config.Formatters.XmlFormatter);   //only return json as output
        }
    }
}
