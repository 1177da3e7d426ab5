/*
 * Subclasses ExportToLocalFileCommand with an empty body; Revit opens no transaction and journals
 * no command data.
 */
using Autodesk.Revit.Attributes;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class ExportToLocalFileCommand_Loader : ExportToLocalFileCommand { }
}
