// Stand-in for the Google.Apis.Auth.Mvc library (not served on NuGet): only the members this program calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    public abstract class FlowMetadata
    {
        public abstract IAuthorizationCodeFlow Flow { get; }
        public virtual string AuthCallback => "/AuthCallback/IndexAsync";
        public abstract string GetUserId(Controller controller);
    }

    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        readonly string userId;

        public AuthorizationCodeMvcApp(Controller controller, FlowMetadata flowData)
            : base(flowData.Flow, controller.Request.Url.GetLeftPart(UriPartial.Authority) + flowData.AuthCallback, controller.Request.Url.ToString())
            => userId = flowData.GetUserId(controller);

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken) => AuthorizeAsync(userId, taskCancellationToken);
    }
}

namespace Google.Apis.Auth.OAuth2.Mvc.Filters
{
    // Fills AuthorizationCodeResponseUrl action parameters from the OAuth callback's query string.
    public class AuthorizationCodeActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var q = filterContext.HttpContext.Request.QueryString;
            var url = new AuthorizationCodeResponseUrl { Code = q["code"], State = q["state"], Error = q["error"], ErrorDescription = q["error_description"], ErrorUri = q["error_uri"] };
            foreach (var p in filterContext.ActionDescriptor.GetParameters())
                if (p.ParameterType == typeof(AuthorizationCodeResponseUrl)) filterContext.ActionParameters[p.ParameterName] = url;
            base.OnActionExecuting(filterContext);
        }
    }
}
