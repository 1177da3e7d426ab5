/*
 * Lets the user pick a discipline, then writes that discipline's model data to a local file
 * through the export service resolved from the container. A structural export first shows an
 * options dialog listing the document's phase names, where the user picks the types to export,
 * whether only objects in view are exported and whether rooms are included. Any other discipline
 * goes straight to the MEP export. Cancelling either dialog ends the command as Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Interfaces.Extract;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ExportToLocalFileCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var disciplineDlg = new SelectDisciplineWindow();
            var result = disciplineDlg.ShowDialog();
            // ShowDialog returns a nullable bool, and GetValueOrDefault turns null into false, so
            // only an explicit confirmation lets the export go on.
            if (!result.GetValueOrDefault())
                return Result.Cancelled;

            var disciplineId = (DisciplineId)disciplineDlg.SelectedDiscipline;

            using var serviceScope = RevitConnector.ServiceProvider.CreateScope();

            ExportLocalCommandResult exportResult = null;
            // Only Structural takes the options path; every other discipline value falls to the
            // MEP branch.
            if (disciplineId == DisciplineId.Structural)
            {
                var phases = RevitUtils.GetPhases(ActiveDocument);

                var optionsDlg = new LocalExportOptionsWindow(
                    phases.Select(phase => phase.Name).ToList());
                var optionsResult = optionsDlg.ShowDialog();
                // Uses the same null-as-false rule as the discipline dialog, so closing the
                // options window cancels the whole command.
                if (!optionsResult.GetValueOrDefault())
                    return Result.Cancelled;

                var phaseId = phases.FirstOrDefault(phase =>
                    phase.Name == optionsDlg.ExportedPhases)?.Id;

                exportResult = GetService<IExportToLocalFileService>().ExportStructuresToLocalFile(ActiveDocument, 
                    ActiveDocument, optionsDlg.ExportedTypes, optionsDlg.ExportOnlyObjectsInView, optionsDlg.ExportRooms);
            }
            else // MEP
            {
                exportResult = GetService<IExportToLocalFileService>().ExportMEPToLocalFile(ActiveDocument, disciplineId);
            }

            return Result.Succeeded;
        }
    }
}
