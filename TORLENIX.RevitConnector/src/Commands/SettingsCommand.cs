/*
 * Shows a settings dialog that starts with the current UI language, and stores a newly chosen
 * language in the per-user registry key for this Revit version. Cancelling writes nothing. An
 * unchanged or empty choice also writes nothing and shows no message, but still counts as success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.Views;
using System.Windows;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class SettingsCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var currentLanguage = RevitConnector.CurrentCultureInfo.Name;
            var settingsWindow = new SettingsWindow(currentLanguage);
            // ShowDialog returns false or null when the dialog is closed without confirming, and
            // GetValueOrDefault turns null into false, so both lead to Cancelled.
            if (!settingsWindow.ShowDialog().GetValueOrDefault())
                return Result.Cancelled;

            // The language is written where OnStartup reads it, so it applies after a restart.
            var selectedLanguage = settingsWindow.SelectedLanguage;
            // Skips the write when nothing was chosen or the choice equals the running culture
            // name, so the restart message appears only for a real change.
            if (!string.IsNullOrEmpty(selectedLanguage) && selectedLanguage != currentLanguage)
            {
                // This key is per user, unlike the local-machine key that HelpCommand reads.
                string src = "HKEY_CURRENT_USER\\Software\\BelviLix Group\\MC3RevitConnector\\" + RevitConnector.RevitVersion;
                // SetValue creates the key path if it does not exist yet and stores the language
                // name as a string.
                Registry.SetValue(src, "Language", selectedLanguage);
                MessageBox.Show(Localizations.Settings_RestartRevit, Localizations.AppName);
            }

            return Result.Succeeded;
        }
    }
}
