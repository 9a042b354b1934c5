/*
 * Opens a trusted census session from the service logon file. Only if it opens, every
 * ConfigurationItemManager setting is copied into GlobalVariables under its enum name, and then
 * Azure AD and Google sign-in are configured. The session is closed at the end either way, so a
 * failed logon leaves authentication unconfigured.
 */
using System;
using GSuiteAPI;
using Microsoft.Owin;
using MqCenCore;
using MqUtilsNET;
using Owin;

[assembly: OwinStartup(typeof(ServiceCensusCore.Startup))]

namespace ServiceCensusCore
{
    /// <summary>The OWIN start: settings made readable through GlobalVariables, then Azure AD and Google sign-in configured.</summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, logon.CenSessionKey))
            {
                foreach (ConfigurationItemManager.Setting setting in Enum.GetValues(typeof(ConfigurationItemManager.Setting)))
                {
                    GlobalVariables.Set(setting.ToString(), session.Settings.GetSettingValue(setting));
                }
                new MSAzureClient().ConfigureAuthentication(app, session);
                new GSuiteClient().ConfigureAuthentication(session);
            }
            session.CloseSession();
        }
    }
}

namespace ServiceCensusCore.ActionFilters
{
}
