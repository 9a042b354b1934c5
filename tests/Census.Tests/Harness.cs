/*
 * Gives tests a way to run controller actions the way MVC does, on in-memory HTTP objects and a
 * census database that is reset before each test. The static constructor runs once. It registers
 * the application's routes and replaces ConfigurationManager's configuration system so that
 * appSettings come from an in-memory collection, with the Google endpoints pointed at a local
 * port. NewCensus resets the server folder, and Open opens a trusted session on it. Call wires a
 * FakeContext into the controller, runs its async action invoker to completion and returns the
 * FakeResponse that captured the output. Parallel test runs are switched off because tests share
 * the route table, the configuration system and one database file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Async;
using System.Web.Routing;
using MqCenCore;
using MqUtilsNET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Census.Tests
{
    /// <summary>Runs controller actions as MVC does (selection, binding, filters, result), on fake HTTP objects and a new census database.</summary>
    public static class Harness
    {
        /// <summary>
        /// Runs once, before the first use of Harness, so every test sees the same routes and
        /// settings.
        /// </summary>
        static Harness()
        {
            ServiceCensusCore.RouteConfig.RegisterRoutes(RouteTable.Routes);
            // Once started, Mono's System.Web serves the configuration (from no web.config here), so the app settings are served from here.
            NameValueCollection settings = new NameValueCollection { ["ServerFolder"] = "server", ["WebTemplatesFolder"] = "../../../src/Templates", ["PublicURL"] = "http://127.0.0.1:8080" };
            foreach (string name in new[] { "GoogleAuthUri=o/oauth2/auth", "GoogleTokenUri=token", "GoogleRevokeUri=revoke", "GoogleDirectoryBaseUri=admin/directory/v1/" })
            {
                settings[name.Split('=')[0]] = "http://127.0.0.1:18089/" + name.Split('=')[1];
            }
            // ChangeConfigurationSystem and ConfigurationSystem are non-public, so both are
            // reached by reflection. The current system is wrapped, so sections other than
            // appSettings are still served by it.
            MethodInfo change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static);
            change.Invoke(null, new object[] { new AppSettingsSystem(settings, (IInternalConfigSystem)typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) });
        }

        public static string Folder => BRAVOVIOInstallationPaths.ServerFolder();

        /// <summary>
        /// File.Delete does not throw when the file is absent, so this also works for the first
        /// test. The ini file names the user "svc" and census.db as the session file.
        /// </summary>
        public static void NewCensus()
        {
            Directory.CreateDirectory(Folder);
            File.Delete(Path.Combine(Folder, "census.db"));
            File.WriteAllText(Path.Combine(Folder, "ServiceLogon.ini"), "User=svc\nCenSessionFile=census.db\n");
        }

        /// <summary>
        /// A refused open fails the test here instead of handing back an unusable session. Each
        /// call returns a new session.
        /// </summary>
        public static MqCensusSessionCore Open()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            Assert.True(session.OpenTrustedSession("svc", Path.Combine(Folder, "census.db"), ""));
            return session;
        }

        /// <summary>Invokes the action; the response, whose Text is what was written.</summary>
        public static FakeResponse Call(Controller controller, string action, string query = "", string method = "GET", string json = null, string user = null, object route = null, byte[] body = null, FakeSession session = null)
        {
            // JSON text takes precedence over body, is sent as UTF-8 and marks the request as
            // JSON; with neither, the body is empty. A null user produces an unauthenticated
            // request.
            FakeContext context = new FakeContext(method, query, json != null ? Encoding.UTF8.GetBytes(json) : body ?? new byte[0], json != null, user, session ?? new FakeSession());
            RouteData data = new RouteData();
            data.Values["action"] = action;
            // The anonymous route object's properties become route values, for example { project =
            // "Assets" }. A null route adds nothing, and a property named "action" would overwrite
            // the action set above.
            foreach (KeyValuePair<string, object> v in new RouteValueDictionary(route)) data.Values[v.Key] = v.Value;
            controller.ControllerContext = new ControllerContext(new RequestContext(context, data), controller);
            // Actions that build links resolve them against the routes registered in the static
            // constructor.
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext, RouteTable.Routes);
            IAsyncActionInvoker invoker = (IAsyncActionInvoker)controller.ActionInvoker;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback signals the event, so WaitOne returns only after selection, binding,
            // filters and the result have run. EndInvokeAction returns false when no action
            // matches the name.
            IAsyncResult result = invoker.BeginInvokeAction(controller.ControllerContext, action, ar => done.Set(), null);
            done.WaitOne();
            Assert.True(invoker.EndInvokeAction(result), "no action " + action);
            return context.FakeResponse;
        }
    }

    /// <summary>
    /// Answers the "appSettings" section from the given collection and passes every other section
    /// and refresh to the wrapped system.
    /// </summary>
    class AppSettingsSystem : IInternalConfigSystem
    {
        readonly NameValueCollection _settings;
        readonly IInternalConfigSystem _inner;
        public AppSettingsSystem(NameValueCollection settings, IInternalConfigSystem inner) { _settings = settings; _inner = inner; }
        public object GetSection(string name) => name == "appSettings" ? _settings : _inner.GetSection(name);
        public void RefreshConfig(string name) => _inner.RefreshConfig(name);
        public bool SupportsUserConfig => false;
    }

    /// <summary>
    /// A missing key reads as null rather than throwing. Passing the same instance to several Call
    /// invocations carries values from one call to the next.
    /// </summary>
    public class FakeSession : HttpSessionStateBase
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public override object this[string name] { get => _values.TryGetValue(name, out object v) ? v : null; set => _values[name] = value; }
    }

    /// <summary>
    /// The identity name is the given user, or "" when none is given. Items is a fresh Hashtable
    /// for each context, and GetService supplies nothing.
    /// </summary>
    public class FakeContext : HttpContextBase
    {
        readonly FakeRequest _request;
        readonly HttpSessionStateBase _session;
        public FakeResponse FakeResponse { get; } = new FakeResponse();

        public FakeContext(string method, string query, byte[] body, bool isJson, string user, HttpSessionStateBase session)
        {
            _request = new FakeRequest(this, method, query, body, isJson, user != null);
            _session = session;
            User = new GenericPrincipal(new GenericIdentity(user ?? ""), new string[0]);
        }

        public override HttpRequestBase Request => _request;
        public override HttpResponseBase Response => FakeResponse;
        public override HttpSessionStateBase Session => _session;
        public override IPrincipal User { get; set; }
        public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
        public override object GetService(Type serviceType) => null;
    }

    public class FakeRequest : HttpRequestBase
    {
        readonly string _method;
        readonly byte[] _body;
        readonly bool _isJson;
        readonly bool _isAuthenticated;
        readonly FakeContext _context;

        public FakeRequest(FakeContext context, string method, string query, byte[] body, bool isJson, bool isAuthenticated)
        {
            _context = context;
            _method = method;
            _body = body;
            _isJson = isJson;
            _isAuthenticated = isAuthenticated;
            QueryString = HttpUtility.ParseQueryString(query);
        }

        public override void ValidateInput() { }
        public override string HttpMethod => _method;
        public override NameValueCollection QueryString { get; }
        public override NameValueCollection Form { get; } = new NameValueCollection();
        public override NameValueCollection Headers { get; } = new NameValueCollection();
        public override NameValueCollection ServerVariables { get; } = new NameValueCollection();
        public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
        public override string this[string key] => QueryString[key];
        public override UnvalidatedRequestValuesBase Unvalidated => new FakeUnvalidated(this);
        public override string ContentType => _isJson ? "application/json" : "application/octet-stream";
        public override Stream InputStream => new MemoryStream(_body);
        public override HttpFileCollectionBase Files => new FakeFiles();
        public override bool IsAuthenticated => _isAuthenticated;
        public override Uri Url => new Uri("http://127.0.0.1:8080/" + (QueryString.Count > 0 ? "x?" + QueryString : ""));
        public override string ApplicationPath => "/";
        public override string AppRelativeCurrentExecutionFilePath => "~/";
        public override string PathInfo => "";
        /// <summary>
        /// Returns a new context with empty route data on each read, and assignments are ignored.
        /// </summary>
        public override RequestContext RequestContext { get => new RequestContext(_context, new RouteData()); set { } }
    }

    public class FakeUnvalidated : UnvalidatedRequestValuesBase
    {
        readonly HttpRequestBase _request;
        public FakeUnvalidated(HttpRequestBase request) { _request = request; }
        public override NameValueCollection Form => _request.Form;
        public override NameValueCollection QueryString => _request.QueryString;
    }

    public class FakeFiles : HttpFileCollectionBase
    {
        public override int Count => 0;
        public override string[] AllKeys => new string[0];
    }

    /// <summary>What [Authorize] sets on the cache policy of an authorized request.</summary>
    public class FakeCache : HttpCachePolicyBase
    {
        /// <summary>
        /// Both calls are accepted and do nothing.
        /// </summary>
        public override void SetProxyMaxAge(TimeSpan delta) { }
        public override void AddValidationCallback(HttpCacheValidateHandler handler, object data) { }
    }

    /// <summary>
    /// Write encodes strings as UTF-8 into the same stream that OutputStream exposes, so Text
    /// covers both kinds of output. Redirect records the location and sets 302 without ending
    /// anything. Headers are discarded, and StatusCode starts at 200.
    /// </summary>
    public class FakeResponse : HttpResponseBase
    {
        readonly MemoryStream _output = new MemoryStream();
        public string Text => Encoding.UTF8.GetString(_output.ToArray());
        public override string RedirectLocation { get; set; }
        public override int StatusCode { get; set; } = 200;
        public override string ContentType { get; set; }
        public override Encoding ContentEncoding { get; set; } = Encoding.UTF8;
        public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
        public override Stream OutputStream => _output;
        public override HttpCachePolicyBase Cache { get; } = new FakeCache();
        public override void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); _output.Write(b, 0, b.Length); }
        public override void Redirect(string url, bool endResponse) { RedirectLocation = url; StatusCode = 302; }
        public override void AppendHeader(string name, string value) { }
        public override void AddHeader(string name, string value) { }
        public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
    }
}
