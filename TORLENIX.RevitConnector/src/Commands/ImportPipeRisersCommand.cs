/*
 * Concrete riser import command that passes the piping discipline to ImportRisersCommand, which
 * runs the import and the report for it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Interfaces.Common;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ImportPipeRisersCommand : ImportRisersCommand
    {
        protected override DisciplineId DisciplineId => 
            DisciplineId.Piping;
    }
}
