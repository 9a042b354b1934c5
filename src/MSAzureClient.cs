/*
 * Adds Azure AD sign-in to an OWIN pipeline when the EnableForIdentityAuth setting equals 1. The
 * client ID, tenant and authority come from the first user import rule whose source is Microsoft
 * Azure Active Directory. The redirect URI is built from the session's public URL. InitMSAuth then
 * registers cookie authentication followed by OpenID Connect. Any authentication failure is sent
 * to OnAuthenticationFailed, which redirects to the logon page. Exceptions in each step are logged
 * and not rethrown, so the application keeps starting without Azure sign-in.
 */
using System;
using System.Linq;
using System.Web;
using MqCenCore;
using System.Globalization;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.Threading.Tasks;
using MqUtilsNET;
using Microsoft.IdentityModel.Logging;
using Microsoft.Owin.Security;
using System.Web.Mvc;
using Owin;

namespace ServiceCensusCore
{
    public class MSAzureClient
    {
        /// <summary>
        /// Holds the redirect URI last passed to InitMSAuth.
        /// </summary>
        string _redirectURL = "";
        /// <summary>
        /// Appended to session.PublicURL() to form both the redirect URI and the post-logout
        /// redirect URI.
        /// </summary>
        const string MSAUTH_IDENTITY_PATH = "/MSAuth/GetIdentity";

        public void ConfigureAuthentication(Owin.IAppBuilder app, MqCensusSessionCore session)
        {
            try
            {
                int enableForIdentityAuth = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EnableForIdentityAuth));

                MqEventLog.LogInformation("MSAzureClient.Startup Initializing Azure Authentication. Should enabled?:" + enableForIdentityAuth, MqEventLog.EventLogLevel.VerboseDebug1);
                // The value is published under the enum member's name whether or not it is 1. This
                // happens before any of the rule lookups below can fail.
                GlobalVariables.Set(ConfigurationItemManager.Setting.EnableForIdentityAuth.ToString(), enableForIdentityAuth);

                if (enableForIdentityAuth == 1)
                {
                    // Only the first matching rule is used. With no such rule, no middleware is
                    // registered.
                    ImportRule rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.MicrosoftAzureActiveDirectory, session);
                    if (rule != null)
                    {
                        // rule.ServiceURL is used as a composite format string with TenantID as
                        // argument {0}. For example, a ServiceURL of "prefix/{0}/suffix" with
                        // tenant "abc" gives "prefix/abc/suffix". The invariant culture keeps the
                        // result the same on every server culture.
                        var authInfo = new MSAzureAuthInfo
                        {
                            ClientId = rule.ClientID,
                            TenantId = rule.TenantID,
                            Authority = String.Format(CultureInfo.InvariantCulture, rule.ServiceURL, rule.TenantID),
                            RedirectUri = URI.Combine(session.PublicURL(), MSAUTH_IDENTITY_PATH)
                        };

                        MqEventLog.LogInformation("ServiceCensusCore.Startup Initializing Azure Auth with params clientId:" + authInfo.ClientId + ", tenantId:" + authInfo.TenantId + ", redirectURL:" + authInfo.RedirectUri, MqEventLog.EventLogLevel.VerboseDebug1);

                        // Middleware is registered only when both values differ from the empty
                        // string.
                        if (authInfo.ClientId != "" && authInfo.RedirectUri != "")
                        {
                            InitMSAuth(app, authInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures in reading settings, finding the rule or building the URL. All
                // of them leave the pipeline without Azure authentication.
                MqEventLog.LogError(ex);
            }
        }

        private void InitMSAuth(Owin.IAppBuilder app, MSAzureAuthInfo authInfo)
        {
            try
            {
                // Keeps personally identifiable information out of IdentityModel log and exception
                // messages.
                IdentityModelEventSource.ShowPII = false;

                // The cookie middleware must be registered before OpenID Connect and be the
                // default sign-in type. Otherwise the identity validated from the id_token would
                // not be kept across requests.
                app.SetDefaultSignInAsAuthenticationType("Cookies");
                app.UseCookieAuthentication(new CookieAuthenticationOptions());
                _redirectURL = authInfo.RedirectUri;

                // Only an id_token is requested, with the "openid profile" scopes. The token's
                // issuer is validated against the authority's metadata.
                app.UseOpenIdConnectAuthentication(
                    new OpenIdConnectAuthenticationOptions
                    {
                        // Sets the ClientId, authority, RedirectUri as obtained from the import rule
                        ClientId = authInfo.ClientId,
                        Authority = authInfo.Authority,
                        RedirectUri = authInfo.RedirectUri,
                        PostLogoutRedirectUri = authInfo.RedirectUri,

                        Scope = "openid profile",
                        
                        ResponseType = "id_token", // set to id_token as we don't need to get Access Tokens

                        TokenValidationParameters = new TokenValidationParameters
                        {
                            ValidateIssuer = true
                        },

                        // OpenIdConnectAuthenticationNotifications configures OWIN to send notification of failed authentications to OnAuthenticationFailed method
                        Notifications = new OpenIdConnectAuthenticationNotifications
                        {
                            AuthenticationFailed = OnAuthenticationFailed
                        }
                    }
                );
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
        }

        /// <summary>
        /// Handle failed authentication requests by redirecting the user to the logon page with
        /// an error in the query string 
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private Task OnAuthenticationFailed(AuthenticationFailedNotification<OpenIdConnectMessage,
            OpenIdConnectAuthenticationOptions> context)
        {
            try
            {
                // HandleResponse stops the middleware's default failure processing, so the
                // redirect below becomes the response.
                context.HandleResponse();
                string redirectURL = "/connect/logon.asp";

                // The exception message is escaped for the query string. For example, "bad token"
                // becomes "bad%20token".
                context.Response.Redirect(redirectURL + "?errormessage=" + Uri.EscapeDataString(context.Exception.Message));

                MqEventLog.LogError(context.Exception);
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }

            // The work above is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }
    }
   

}
