// Stand-in for the portal's own logon page /connect/logon.asp (another program): signs on any ?user=NAME with a forms ticket.
using System.Web;
using System.Web.Security;

namespace ConnectStub
{
    public class LogonHandler : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            var q = context.Request.Unvalidated.QueryString;
            var r = context.Response;
            string user = q["user"], back = q["ReturnUrl"];
            if (string.IsNullOrEmpty(user))
            {
                var error = q["errormessage"];
                r.ContentType = "text/html";
                r.Write("<p>" + (string.IsNullOrEmpty(error) ? "" : "Error: " + HttpUtility.HtmlEncode(error) + "</p><p>")
                    + "Logon stand-in: pass ?user=NAME (and optionally ReturnUrl=/path) to sign on.</p>"
                    + "<form>User <input name=\"user\"><input type=\"hidden\" name=\"ReturnUrl\" value=\"" + HttpUtility.HtmlAttributeEncode(back) + "\"><button>Sign on</button></form>");
                return;
            }
            FormsAuthentication.SetAuthCookie(user, false);
            if (!string.IsNullOrEmpty(back) && back.StartsWith("/") && !back.StartsWith("//"))
                r.Redirect(back, false);
            else
            {
                r.ContentType = "text/plain";
                r.Write("Signed on as " + user);
            }
        }
    }
}
