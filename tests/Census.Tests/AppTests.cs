/*
 * Exercises the web app's startup, app controller and helpers against a fresh census that the
 * constructor creates for every test, since xUnit builds a new instance of the class per test.
 * Setting and Rule write settings rows and configuration item records straight into the census
 * store. Start then runs Startup.Configuration on a new stub AppBuilder, so a test that changes a
 * setting calls Start again before checking the effect. Controller actions are driven through
 * Harness.Call, while the Azure sign-in failure, session end, icon cache and multi-choice HTML are
 * called directly with hand-built HTTP and session objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using MqCenCore;
using MqUtilsNET;
using Owin;
using ServiceCensusCore;
using ServiceCensusCore.Controllers;
using ServiceCensusCore.RequestEntities;
using Xunit;

namespace Census.Tests
{
    public class AppTests
    {
        public AppTests()
        {
            Harness.NewCensus();
        }

        /// <summary>
        /// INSERT OR REPLACE lets a test write the same setting name twice; the culture test relies
        /// on the second value taking over.
        /// </summary>
        static void Setting(string name, string value) => Harness.Open().Store.Command("INSERT OR REPLACE INTO tblSettings VALUES (@p0, @p1)", name, value).ExecuteNonQuery();

        static void Rule(int source, int entity, string clientID, string tenantID = "", string serviceURL = "")
        {
            VNProject items = Harness.Open().Projects.Get(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems);
            FieldValueCollection values = new FieldValueCollection(items);
            // Values passed in must not contain ';', since Load splits the text on it into
            // Name=Value pairs.
            values.Load($"Type=1;SourceType={source};EntityType={entity};ClientID={clientID};TenantID={tenantID};ServiceURL={serviceURL};Enabled=1", ';');
            items.Records.Create(values);
        }

        /// <summary>
        /// The stub AppBuilder only records each options object it is given in Middleware, and the
        /// tests inspect that list instead of a running pipeline.
        /// </summary>
        static AppBuilder Start()
        {
            AppBuilder app = new AppBuilder();
            new Startup().Configuration(app);
            return app;
        }

        /// <summary>
        /// Index sends the visitor to the portal's own logon page rather than rendering anything.
        /// </summary>
        [Fact]
        public void IndexRedirectsToThePortalLogon() => Assert.Equal("/connect/logon.asp", Harness.Call(new AppController(), "Index").RedirectLocation);

        [Fact]
        public void CultureIsTheSettingElseEnglish()
        {
            Setting("DEF_UI_Language", "fr-FR");
            Start();
            Assert.Equal("fr-FR", Harness.Call(new AppController(), "GetCulture").Text);
            // An empty setting counts as unset, so GetCulture falls back to en-US.
            Setting("DEF_UI_Language", "");
            Start();
            Assert.Equal("en-US", Harness.Call(new AppController(), "GetCulture").Text);
        }

        [Fact]
        public void StartPublishesTheGoogleClientAndRegistersAzureSignInOnlyWhenEnabled()
        {
            // All three switches are on and one Google and one Azure rule exist, so Start should
            // publish the Google client ID to the logon page and register both cookie and OpenID
            // Connect sign-in.
            Setting("Allow_access_GSuite_IntegrationAPI", "1");
            Setting("EnableForIdentityAuth", "1");
            Setting("AZRE_Enabled", "1");
            Rule(2, 4, "google-client");
            Rule(1, 1, "azure-client", "t1", "https://login.example/{0}/v2.0");
            AppBuilder app = Start();
            Assert.Equal("{\"GoogleClientID\":\"google-client\",\"MSAzureAuthEnabled\":\"1\"}", Harness.Call(new AppController(), "LogonPageInfo").Text);
            OpenIdConnectAuthenticationOptions oidc = app.Middleware.OfType<OpenIdConnectAuthenticationOptions>().Single();
            Assert.Single(app.Middleware.OfType<CookieAuthenticationOptions>());
            Assert.Equal(new[] { "azure-client", "https://login.example/t1/v2.0", "http://127.0.0.1:8080/MSAuth/GetIdentity" }, new[] { oidc.ClientId, oidc.Authority, oidc.RedirectUri });
            // Startup must leave personally identifiable information out of identity model logs.
            Assert.False(Microsoft.IdentityModel.Logging.IdentityModelEventSource.ShowPII);
            Setting("EnableForIdentityAuth", "0");
            // Turning EnableForIdentityAuth off, with AZRE_Enabled still 1, leaves Start
            // registering neither the cookie nor the OpenID Connect options.
            Assert.Empty(Start().Middleware);
        }

        [Fact]
        public void AzureSignInFailureRedirectsToTheLogonPageWithTheError()
        {
            Setting("EnableForIdentityAuth", "1");
            Rule(1, 1, "azure-client", "t1", "https://login.example/{0}");
            OpenIdConnectAuthenticationOptions oidc = Start().Middleware.OfType<OpenIdConnectAuthenticationOptions>().Single();
            // The request targets the OpenID Connect redirect URI with an error in its query, the
            // way a refused sign-in comes back; the handler is then called directly, without the
            // OWIN host module.
            HttpContext context = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/MSAuth/GetIdentity", "error=access_denied"), new HttpResponse(TextWriter.Null));
            var failure = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, oidc) { Exception = new Exception("access denied") };
            oidc.Notifications.AuthenticationFailed(failure).Wait();
            Assert.True(failure.HandledResponse);
            // The logon page gets the exception message, URL-escaped, not the query's error value:
            // access denied becomes access%20denied.
            Assert.Equal("/connect/logon.asp?errormessage=access%20denied", context.Response.RedirectLocation);
        }

        [Fact]
        public void AgentFileIsUploadedIntoTheAgentFolderOnly()
        {
            // The agent folder is expected at Harness.Folder/C:/Vector Data/Client
            // Data/{HTTPID}/{ID}; setting the current directory is what places that tree under the
            // test folder.
            Environment.CurrentDirectory = Harness.Folder;
            string folder = Path.Combine(Harness.Folder, "C:", "Vector Data", "Client Data", "h1", "a1");
            // Mode=1 uploads: the request body is written to FN in the agent folder, and the
            // answer is empty on success.
            Assert.Equal("", Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=h1&ID=a1&FN=out.txt&Mode=1", "POST", body: Encoding.UTF8.GetBytes("data")).Text);
            Assert.Equal("data", File.ReadAllText(Path.Combine(folder, "out.txt")));
            // A subfolder SF that climbs out of the agent folder is refused with Invalid request.
            Assert.Equal("Invalid request", Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=h1&ID=a1&FN=x.txt&Mode=1&SF=../b1", "POST", body: new byte[1]).Text);
            // The answer to an HTTPID of .. is not checked; the next line only requires that
            // out.txt stays the one file under Client Data.
            Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=..&ID=a1&FN=x.txt&Mode=1", "POST", body: new byte[1]);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "..", ".."), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void AgentFileIsDownloadedAndDeletedUnlessKept()
        {
            Environment.CurrentDirectory = Harness.Folder;
            string file = Path.Combine(Harness.Folder, "C:", "Vector Data", "Client Data", "h1", "a1", "in.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "agent output");
            // Mode=2 returns the file's text; KF=1 keeps the file, a call without it deletes the
            // file after sending it, and a third call then finds nothing and answers Invalid
            // request.
            Assert.Equal("agent output", Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=h1&ID=a1&FN=in.txt&Mode=2&KF=1").Text);
            Assert.True(File.Exists(file));
            Assert.Equal("agent output", Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=h1&ID=a1&FN=in.txt&Mode=2").Text);
            Assert.False(File.Exists(file));
            Assert.Equal("Invalid request", Harness.Call(new AppController(), "SyncAgentFile", "HTTPID=h1&ID=a1&FN=in.txt&Mode=2").Text);
        }

        [Fact]
        public void SessionEndClosesTheCensusSession()
        {
            HttpContext context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
            // A hand-built InProc session (ID s, 20-minute timeout) gives WebSessionProxy a real
            // HttpSessionState to work on.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(), null, 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            MqCensusSessionCore census = Harness.Open();
            context.Session["CensusSession"] = census;
            // CloseAll must both close the stored census session, which empties its Store, and
            // remove it from the session.
            WebSessionProxy.CloseAll(context.Session);
            Assert.Null(census.Store);
            Assert.Null(context.Session["CensusSession"]);
        }

        [Fact]
        public void ViewIconsArePreloadedFromViewIconAttachmentsAndUpdated()
        {
            MqCensusSessionCore census = Harness.Open();
            // Two image rows share the fourth value 5 and the pdf row has 1; only the two images
            // should become view icons.
            census.Store.Command("INSERT INTO tblAttachments VALUES (1, 1, 10, 5, 'a.png'), (2, 2, 20, 5, 'b.png'), (3, 1, 10, 1, 'doc.pdf')").ExecuteNonQuery();
            List<ViewDisplayPic> icons = new List<ViewDisplayPic>();
            // The cache fills the icons list it is given, so the test reads that same list
            // afterwards.
            ViewIconCache cache = new ViewIconCache(new List<ViewDisplayPic>(), icons);
            cache.PreloadAllIcons();
            Assert.Equal(new[] { "1.1 Attachments/a.png", "2.2 Attachments/b.png" }, icons.Select(i => i.ProjectID + "." + i.RecordID + " " + i.Path));
            census.Store.Command("UPDATE tblAttachments SET FileName = 'c.png' WHERE ID = 1").ExecuteNonQuery();
            // Update(1, 1) reloads the entry shown as 1.1: the old a.png entry is removed and the
            // renamed c.png appended, which moves it behind b.png.
            cache.Update(1, 1);
            Assert.Equal(new[] { "2.2 Attachments/b.png", "1.1 Attachments/c.png" }, icons.Select(i => i.ProjectID + "." + i.RecordID + " " + i.Path));
        }

        [Fact]
        public void SlidersAreRenderedOnePerValueWithTheSelectedOnesChecked()
        {
            // Three values with ID 2 selected should give three inputs, only Green checked, and
            // every caption HTML-encoded, as Blue & <b>Navy</b> shows.
            string html = new MultiChoiceUI().GetHTML(new List<FieldSimple> { new FieldSimple { ID = 1, Caption = "Red" }, new FieldSimple { ID = 2, Caption = "Green" }, new FieldSimple { ID = 3, Caption = "Blue & <b>Navy</b>" } }, new List<string> { "2" }, "color");
            Assert.Equal(3, html.Split(new[] { "<input" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("name=\"color\" value=\"2\" checked /><span>Green</span>", html);
            Assert.Contains("<span>Blue &amp; &lt;b&gt;Navy&lt;/b&gt;</span>", html);
            // Splitting on checked and skipping the first piece counts the occurrences, which must
            // be exactly one.
            Assert.Single(html.Split(new[] { "checked" }, StringSplitOptions.None).Skip(1));
        }
    }
}
