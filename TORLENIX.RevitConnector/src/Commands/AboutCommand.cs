/*
 * Shows the connector's version after the application name in a Revit dialog and always returns
 * Succeeded; it only reads, so it runs with a read-only transaction mode.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class AboutCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            TaskDialog.Show(Localizations.AppName,
                Localizations.Message_AboutVersion + " " + RevitConnector.ApplicationVersion);

            return Result.Succeeded;
        }
    }
}
