/*
 * Exposes the inherited export command from this loader assembly with manual transaction, manual
 * regeneration and no-command-data journaling attributes.
 */
using Autodesk.Revit.Attributes;
using TORLENIX.RevitConnector.Diagnostics;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class ExportMEPCommand_Loader : ExportMEPCommand
    {
        public ExportMEPCommand_Loader() { }
    }
}
