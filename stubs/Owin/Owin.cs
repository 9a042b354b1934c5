// Stand-in for Owin, Microsoft.Owin and Microsoft.Owin.Security.* (Katana): only the members this app calls, plus a tiny System.Web host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public List<object> Middleware { get; } = new List<object>();
    }

    public static class AppBuilderExtensions
    {
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType) =>
            app.Properties["DefaultSignInAsAuthenticationType"] = authenticationType;

        /// <summary>
        /// Only prints and records the options in Middleware; unlike Katana, where this adds cookie
        /// middleware to the pipeline, no cookie is ever issued or read.
        /// </summary>
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options) => Use(app, options, "cookie authentication " + options.AuthenticationType);

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options) =>
            Use(app, options, $"OpenID Connect: ClientId={options.ClientId}, Authority={options.Authority}, RedirectUri={options.RedirectUri}");

        static IAppBuilder Use(IAppBuilder app, object options, string registered)
        {
            Console.WriteLine("OWIN stand-in registered " + registered);
            (app as AppBuilder)?.Middleware.Add(options);
            return app;
        }
    }

    public class OwinHostModule : IHttpModule
    {
        static readonly object Gate = new object();
        static AppBuilder app;

        public void Init(HttpApplication context)
        {
            lock (Gate)
                if (app == null)
                {
                    var b = new AppBuilder();
                    foreach (Assembly a in BuildManager.GetReferencedAssemblies())
                    {
                        OwinStartupAttribute s;
                        try { s = a.GetCustomAttribute<OwinStartupAttribute>(); } catch { continue; }
                        if (s == null) continue;
                        var t = s.StartupType;
                        t.GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance(t), new object[] { b });
                        break;
                    }
                    app = b;
                }
            context.AuthenticateRequest += (s, e) => OnAuthenticate(context);
        }

        /// <summary>
        /// Only error replies that reach an options' RedirectUri are handled, by raising
        /// AuthenticationFailed; unlike the Katana OpenID Connect middleware, no challenge
        /// redirect, code redemption or token validation happens here.
        /// </summary>
        static void OnAuthenticate(HttpApplication context)
        {
            var req = context.Request;
            foreach (var o in app.Middleware.OfType<OpenIdConnectAuthenticationOptions>())
            {
                if (!Uri.TryCreate(o.RedirectUri ?? "", UriKind.Absolute, out var uri)
                    || !string.Equals(uri.AbsolutePath.TrimEnd('/'), req.Path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    continue;
                string Get(string k) => req.Unvalidated.QueryString[k] ?? req.Unvalidated.Form[k];
                var error = Get("error");
                var handler = o.Notifications?.AuthenticationFailed;
                if (string.IsNullOrEmpty(error) || handler == null) continue;
                var desc = Get("error_description");
                var n = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context.Context, o)
                {
                    ProtocolMessage = new OpenIdConnectMessage { Error = error, ErrorDescription = desc },
                    Exception = new OpenIdConnectProtocolException(error + ": " + desc)
                };
                handler(n).Wait();
                if (n.HandledResponse)
                {
                    context.CompleteRequest();
                    return;
                }
            }
        }

        public void Dispose() { }
    }
}

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }
        public Type StartupType { get; }
    }

    public interface IOwinResponse
    {
        void Redirect(string location);
    }

    public class OwinResponse : IOwinResponse
    {
        readonly HttpResponse response;
        public OwinResponse(HttpResponse response) { this.response = response; }
        public void Redirect(string location) => response.Redirect(location, false);
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "Cookies";
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions
    {
        public string ClientId { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
        public string ResponseType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthenticationFailedNotification<TMessage, TOptions>
    {
        /// <summary>
        /// Built from an HttpContext, while Katana's notification takes an IOwinContext.
        /// </summary>
        public AuthenticationFailedNotification(HttpContext context, TOptions options)
        {
            Response = new OwinResponse(context.Response);
            Options = options;
        }

        public IOwinResponse Response { get; }
        public TOptions Options { get; }
        public Exception Exception { get; set; }
        public TMessage ProtocolMessage { get; set; }
        public bool HandledResponse { get; private set; }
        public void HandleResponse() => HandledResponse = true;
    }
}
