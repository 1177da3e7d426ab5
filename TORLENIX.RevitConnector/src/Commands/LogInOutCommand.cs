/*
 * Toggles sign-in to the cloud service: it logs in when no session exists and logs out otherwise,
 * both under a cancellable progress bar, after fetching configuration from the configured API URL.
 * Login does the network work and returns true only when the toggle and, for a login, the
 * user-data and access checks succeed. ExecuteCommand then reads IsLoggedIn to learn which way the
 * toggle went. After a login it checks whether the document's project application id is allowed
 * before notifying the connector. Failures show a message unless the user cancelled, and the
 * command always returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Authentication;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ProgressBar;
using TORLENIX.RevitConnector.Utils;
using BelviLix.Authentication;
using System;
using System.Windows;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class LogInOutCommand : BaseCommand
    {
        private IRevitProject revitProjectService;

        public override Result ExecuteCommand()
        {
            // Once Login returns true, IsLoggedIn holds the new state: true means a session was
            // just stored, and false means a logout just cleared it.
            if (Login())
            {
                // Must be set before InitApplicationInfo, which reads this field.
                revitProjectService = GetService<IRevitProject>();

                if (RevitConnector.Instance.IsLoggedIn)
                {
                    if (InitApplicationInfo())
                    {
                        // If the project's application cannot be initialised, the session stays
                        // stored but LoggedIn is not called.
                        RevitConnector.Instance.LoggedIn(ActiveDocument);
                    }
                }
                else
                {
                    RevitConnector.Instance.LoggedOut(ActiveDocument);
                }
            }

            return Result.Succeeded;
        }

        private bool InitApplicationInfo()
        {
            // Stays None unless project info exists, its id is nonzero and the configuration
            // allows it; for example, an id of 0 or a disallowed id leaves None.
            MCApplicationId appId = MCApplicationId.None;
            var projectInfo = revitProjectService.GetProjectInfo(ActiveDocument);
            if (projectInfo != null 
                && projectInfo.ApplicationId != 0
                && ConfigManager.Instance.IsApplicationAllowed((MCApplicationId)projectInfo.ApplicationId))
            {
                appId = (MCApplicationId)projectInfo.ApplicationId;
            }

            if (appId == MCApplicationId.None)
            {
                // With no application to set up, the login counts as successful.
                return true;
            }
            else 
            {
                var result = RevitConnector.Instance.InitApplicationInfo(appId, out var operationResult);
                // A false result shows the no-access message, and ExecuteCommand then skips
                // LoggedIn.
                if (!result)
                {
                    MessageBox.Show(Localizations.Error_NoAccessToProject,
                        Localizations.AppName);
                }

                return result;
            }
        }

        private ConnectorAuthClient GetAuthClient()
        {
            var clientId = "YOUR_CLIENT_ID";
            // The standard OpenID Connect scopes openid, profile and email are requested along
            // with two service-specific scopes.
            var scopeList = new string[] { "openid", "profile", "email", "belvilix.projectonline", "belvilix.torlenix.revitconnector" };
            return new(clientId, scopeList);
        }

        private bool Login()
        {
            var configApiUrl = RevitConnector.Instance.ConfigApiUrl;
            // Without the config API URL nothing else can run, so the method stops before any
            // progress bar appears.
            if (string.IsNullOrEmpty(configApiUrl))
            {
                MessageBox.Show(Localizations.Error_RegistryMissing, Localizations.AppName);
                return false;
            }

            var configManager = ConfigManager.Instance;
            // Initialize must run before FetchConfiguration and before AuthUrl is read below.
            configManager.Initialize(configApiUrl, 
                "revit", RevitConnector.RevitPlatformVersion);

            using var progressBar = new IndeterminateProgressBar();
            progressBar.setOwner(new Win32Handle(RevitUtils.GetRevitMainWindowHandle()));

            var userCanceled = false;
            // The message is chosen from the state before the toggle.
            var progressMessage = RevitConnector.Instance.IsLoggedIn ?
                Localizations.Message_LoggingOut :
                Localizations.Message_LoggingIn;

            progressBar.start(Localizations.AppName, progressMessage, true);
            // Each network step passes checkIsCanceled so the user can abort from the progress
            // bar. userCanceled separates a cancel from a failure, so an error message appears
            // only for a real failure. The bar is stopped before any message box is shown.
            if (!configManager.FetchConfiguration(progressBar.checkIsCanceled, 
                    out userCanceled))
            {
                progressBar.stop();
                if (!userCanceled)
                {
                    MessageBox.Show(Localizations.Error_ConfigMissing, 
                        Localizations.AppName);
                }
                return false;
            }
            var authManager = new ConnectorAuthManager(configManager.AuthUrl,
                GetAuthClient());

            if (!RevitConnector.Instance.IsLoggedIn)
            {
                // A true return with a null session also counts as a failed login.
                if (!authManager.Login(progressBar.checkIsCanceled,
                        out ConnectorAuthSession authSession, out userCanceled)
                        || authSession == null)
                {
                    progressBar.stop();
                    if (!userCanceled)
                    {
                        MessageBox.Show(Localizations.Error_LoginFailed,
                            Localizations.AppName);
                    }
                    return false;
                }

                // Stored before FetchUserData, which reads RevitConnector.Instance.AccessToken.
                RevitConnector.Instance.SetAuthSession(authSession);
            }
            else
            {
                if (!authManager.Logout(progressBar.checkIsCanceled, out userCanceled))
                {
                    progressBar.stop();
                    if (!userCanceled)
                    {
                        MessageBox.Show(Localizations.Error_LogoutFailed,
                            Localizations.AppName);
                    }
                    return false;
                }
                RevitConnector.Instance.SetAuthSession(null);
                // A logout returns here, so the user-data and access checks apply only to a login.
                return true;
            }

            if (!configManager.FetchUserData(RevitConnector.Instance.AccessToken,
                    progressBar.checkIsCanceled, out userCanceled))
            {
                authManager.Logout(progressBar.checkIsCanceled, out _);
                progressBar.stop();
                RevitConnector.Instance.SetAuthSession(null);
                if (!userCanceled)
                {
                    MessageBox.Show(Localizations.Error_UserInfoMissing, 
                        Localizations.AppName);
                }
                return false;
            }

            // When neither flag is set, the session is signed out and cleared and Login returns
            // false, so ExecuteCommand does not call LoggedIn.
            if (!configManager.IsEarlyAllowed && !configManager.IsLcaAllowed)
            {
                authManager.Logout(progressBar.checkIsCanceled, out _);
                progressBar.stop();
                RevitConnector.Instance.SetAuthSession(null);
                MessageBox.Show(Localizations.Error_AppAccess,
                    Localizations.AppName);
                return false;
            }

            return true;
        }
    }
}
