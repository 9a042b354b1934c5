/*
 * Holds the types used when a user signs in through an external service. ExternalLogon.SignIn
 * opens a service census session and finds the user by user name or email, creating a MemberStaff
 * user when none matches. It then issues a forms authentication cookie. AssetBase and
 * RequestSetDevicesOU carry data for the G Suite jobs.
 */
using System;
using System.Web;
using System.Web.Security;
using MqUtilsNET;

namespace MqCenCore
{
    public class AuthenticationMethodology
    {
        public enum AuthenticationMethodType { GSUITE = 1 }
    }

    public class UserGroup
    {
        public static class BuiltinGroups
        {
            public static readonly UserGroup Employees = new UserGroup { Name = "Employees" };
        }

        public string Name { get; private set; }
    }

    /// <summary>The user an external sign-in service vouches for.</summary>
    public class ExternalUserAccount
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureURL { get; set; }
        public string ExternalID { get; set; }
        public int AuthenticationID { get; set; }
        public string[] Groups { get; set; }
    }

    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
        /// <summary>
        /// Always present, so callers fill its properties without creating it.
        /// </summary>
        public ExternalUserAccount UserAccount { get; } = new ExternalUserAccount();
    }

    public class MSAzureAuthInfo
    {
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
    }

    /// <summary>Signs an externally authenticated user on to the portal with a forms ticket.</summary>
    public class ExternalLogon
    {
        readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The same URL is returned whatever the request.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request) => "/connect/logon.asp";

        /// <summary>Matches the census user by user name or email, creating it when absent. False when signed in; true with the query to add to the logon URL when not.</summary>
        public bool SignIn(ExternalLogonInfo info, out string url)
        {
            // The error is cleared only after the service session opens. An empty user name or a
            // failed open keeps it.
            string error = "The sign-in could not be verified.";
            if (!string.IsNullOrEmpty(info.UserName))
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // The search runs under the service account named in the logon file, not as the
                // signing-in user.
                if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, logon.CenSessionKey))
                {
                    VNProject users = session.Projects.GetUsersProject();
                    // The name is matched against either UserName or Email_1.
                    DtsRecord user = users.Records.FindFirstWithAnyKey(info.UserName, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.Email_1.ID);
                    string userName = user?.GetFieldValueS(UserAccount.DtsFields.UserName) ?? info.UserName;
                    if (user == null)
                    {
                        FieldValueCollection values = new FieldValueCollection(users);
                        values.Add(UserAccount.DtsFields.UserName, info.UserName);
                        values.Add(UserAccount.DtsFields.Email_1, info.UserAccount.Email);
                        values.Add(UserAccount.DtsFields.First_Name, info.UserAccount.FirstName);
                        values.Add(UserAccount.DtsFields.Last_Name, info.UserAccount.LastName);
                        // Trim keeps a missing last name from leaving a trailing space, e.g.
                        // "Ann".
                        values.Add(UserAccount.DtsFields.Full_Name, (info.UserAccount.FirstName + " " + info.UserAccount.LastName).Trim());
                        values.Add(UserAccount.DtsFields.DisplayPic, info.UserAccount.PictureURL);
                        values.Add(UserAccount.DtsFields.ExternalID, info.UserAccount.ExternalID);
                        values.Add(UserAccount.DtsFields.Category, (int)UserAccount.Category.MemberStaff);
                        MqEventLog.LogInformation("ExternalLogon: created user " + users.Records.Create(values) + " " + info.UserName);
                    }
                    session.CloseSession();
                    // The false argument makes the cookie non-persistent.
                    _request.RequestContext.HttpContext.Response.Cookies.Add(FormsAuthentication.GetAuthCookie(userName, false));
                    error = "";
                }
            }
            // On failure the query is "?errormessage=" followed by the escaped message; on success
            // it is "".
            url = error == "" ? "" : "?errormessage=" + Uri.EscapeDataString(error);
            // True means the sign-in failed and url holds the error query.
            return error != "";
        }
    }

    /// <summary>An asset as the G Suite jobs use it; Location and AllocatedToPerson are -5555 when absent.</summary>
    public class AssetBase
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string AssetTag { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// -5555 marks a missing location or person.
        /// </summary>
        public int Location { get; set; } = -5555;
        public int AllocatedToPerson { get; set; } = -5555;
    }
}

namespace MqCenCore.WebRequestEntity
{
    public class RequestSetDevicesOU
    {
        public string[] Devices { get; set; }
        public string OU { get; set; }
    }
}
