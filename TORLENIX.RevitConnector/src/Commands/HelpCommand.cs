/*
 * Opens the help address set for the running Revit version with the shell's default handler. If
 * that setting is missing, it shows a dialog and fails.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using TORLENIX.RevitConnector.Resources;
using System.Diagnostics;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class HelpCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            // The help address is read from the same per-machine key as ConfigApiUrl.
            string src = "HKEY_LOCAL_MACHINE\\Software\\BelviLix Group\\MC3RevitConnector\\" + RevitConnector.RevitVersion;
            // GetValue returns null when the key or value is absent, and the cast also turns a
            // value that is not a string into null.
            var helpUrl = Registry.GetValue(src, "HelpUrl", null) as string;
            if (string.IsNullOrEmpty(helpUrl))
            {
                TaskDialog.Show(Localizations.AppName, Localizations.Error_RegistryMissing);
                return Result.Failed;
            }

            // UseShellExecute hands the address to the shell to open, instead of starting it as a
            // program.
            Process.Start(new ProcessStartInfo(helpUrl) { UseShellExecute = true });

            return Result.Succeeded;
        }
    }
}
