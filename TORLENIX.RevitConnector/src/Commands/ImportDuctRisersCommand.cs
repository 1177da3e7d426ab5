/*
 * Concrete riser import command that passes the ventilation discipline to the shared import logic
 * in ImportRisersCommand.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ImportDuctRisersCommand : ImportRisersCommand
    {
        protected override DisciplineId DisciplineId => 
            DisciplineId.Ventilation;
    }
}
