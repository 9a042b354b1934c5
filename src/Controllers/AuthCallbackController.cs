/*
 * Completes an OAuth authorization-code redirect for an integration chosen by the route id. If the
 * callback has no code, it reports the token error. Otherwise it looks up that integration's flow,
 * exchanges the code for a token using the callback URL, and redirects to the address stored with
 * the state. All failures end as plain-text "Error:" content.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Mvc.Filters;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Logging;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    [AuthorizationCodeActionFilter]
    public class AuthCallbackController : Controller
    {

        protected static readonly ILogger Logger = Google.ApplicationContext.Logger.ForType<AuthCallbackController>();

        /// <summary>
        /// The three error fields are joined, logged, and HTML-encoded before being echoed. Null is
        /// returned only if building the message throws.
        /// </summary>
        protected ActionResult OnTokenError(TokenErrorResponse errorResponse)
        {
            try
            {
                var details = errorResponse.Error + ", " + errorResponse.ErrorDescription + "," + errorResponse.ErrorUri;
                MqEventLog.LogError(details);
                return Content("Error: " + HttpUtility.HtmlEncode(details));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return null;
        }



        [AsyncTimeout(10000)]
        public async Task<ActionResult> IndexAsync(string id, AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            try
            {

                // An id that yields 0 falls back to integration 15.
                var integrationRecID = id.IfNullL();
                if (integrationRecID == 0) integrationRecID = 15;

                MqEventLog.LogInformation("For the VZ integration id:" + integrationRecID);

                if (string.IsNullOrEmpty(authorizationCode.Code))
                {
                    var errorResponse = new TokenErrorResponse(authorizationCode);
                    Logger.Info("Received an error. The response is: {0}", errorResponse);
                    return OnTokenError(errorResponse);
                }

                Logger.Debug("Received \"{0}\" code", authorizationCode.Code);

                var url = Request.Url.ToString();
                // The query string is cut off so the redirect URI matches the one used in the
                // authorization request. If there is no "?", IndexOf returns -1, Substring throws,
                // and the catch below handles it.
                url = url.Substring(0, url.IndexOf("?"));

                // A null result means no flow is set up for this integration, and that case is
                // answered with an error message.
                var flowData = AuthResources.GetFlowData(integrationRecID);
                if (flowData != null)
                {
                    var flow = flowData.Flow;
                    var userId = flowData.GetUserId(this);
                    var token = await flow.ExchangeCodeForTokenAsync(
                        userId, authorizationCode.Code, url, CancellationToken.None).ConfigureAwait(false);

                    // The redirect target is recovered from the state value through the flow's
                    // data store for this user.
                    var returnString = await AuthWebUtility.ExtracRedirectFromState(flow.DataStore, userId, authorizationCode.State).ConfigureAwait(false);
                    return new RedirectResult(returnString);
                }
                else
                {
                    MqEventLog.LogError("Could not get the flow data for client id:" + integrationRecID, MqEventLog.EventLogLevel.Minor);
                    return Content("Error: Could not get the flow data for client id:" + integrationRecID);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // The full exception text is returned to the caller, not only logged.
                return Content("Error: " + ex);
            }
        }

    }
}
