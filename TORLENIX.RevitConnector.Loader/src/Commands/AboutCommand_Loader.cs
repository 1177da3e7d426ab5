/*
 * Exposes the inherited about command from this loader assembly under the same manual transaction,
 * regeneration and journaling attributes.
 */
using Autodesk.Revit.Attributes;
using TORLENIX.RevitConnector.Diagnostics;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class AboutCommand_Loader : AboutCommand
    {
        public AboutCommand_Loader() { }
    }
}
