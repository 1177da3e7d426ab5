/*
 * Collects terminal family instances from a Revit document and turns each one into an export model
 * for either the duct or the pipe side. Each public method gets a collector from the injected
 * factory, narrows it by category, passes every instance through a private builder, and drops the
 * instances whose builder returned null. A builder needs a storey, an MEP system reached through
 * an end connector of the matching domain, and a service function id. When any of these is
 * missing, it reports an error for that element and skips it. The pipe path also screens
 * mechanical equipment by a type parameter and picks the concrete model class from the service
 * function id.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;

namespace TORLENIX.RevitConnector.Services.Extract.MEP
{
    /// <summary>Extracts the Vent Terminals</summary>
    public class TerminalExtractorService : ITerminalExtractorService
    {
        /// <summary>
        /// Injected collaborators, assigned once in the constructor: the collector factory serves
        /// both public methods, and the other services supply storey, product data, geometry, ports
        /// and error reporting to the builders.
        /// </summary>
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly ILevelService _levelService;
        private readonly IProductDataService _productDataService;
        private readonly IProductGeometryService _productGeometryService;
        private readonly IConnectionPortService _connectionPortService;
        private readonly IReportService _reportService;

        /// <summary>Constructor</summary>
        /// <param name="filteredElementCollectorFactory"></param>
        /// <param name="levelService"></param>
        /// <param name="productDataService"></param>
        /// <param name="productGeometryService"></param>
        /// <param name="connectionPortService"></param>
        /// <param name="reportService"></param>
        public TerminalExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory, ILevelService levelService,
                                            IProductDataService productDataService, IProductGeometryService productGeometryService,
                                            IConnectionPortService connectionPortService, IReportService reportService)
        {
            _filteredElementCollectorFactory = filteredElementCollectorFactory;
            _levelService = levelService;
            _productDataService = productDataService;
            _productGeometryService = productGeometryService;
            _connectionPortService = connectionPortService;
            _reportService = reportService;
        }

        /// <summary>Extracts the Ventilation Terminals from the given Revit document</summary>
        /// <param name="document">Revit document to extract the terminals from</param>
        /// <returns>Extracted terminals</returns>
        public List<McVentTerminal> ExtractDuctTerminals(Document document)
        {
            // The collector is disposed when the using block ends, but ToList has already
            // materialised both lists inside the block, so the returned list does not depend on
            // the collector.
            using (FilteredElementCollector collector = _filteredElementCollectorFactory.CreateElementCollector(document))
            {
                // OfClass(FamilyInstance) leaves out the family types in this category, so every
                // element reaching Cast is a FamilyInstance.
                List<FamilyInstance> allTerminals =
                    collector.OfCategory(BuiltInCategory.OST_DuctTerminal).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

                // GetDuctTerminal returns null for each element it rejects after reporting why, so
                // the result holds only fully built terminals and can be shorter than the
                // collected list, or empty.
                List<McVentTerminal> ventTerminals =
                    allTerminals.Select(terminal => GetDuctTerminal(terminal)).Where(x => x != null).OfType<McVentTerminal>().ToList();

                return ventTerminals;
            }
        }

        /// <summary>Extracts the Pipe Terminals from the given Revit document</summary>
        /// <param name="document">Revit document to extract the pipe terminals from</param>
        /// <returns>Extracted terminals</returns>
        public List<McTerminalBase> ExtractPipeTerminals(Document document)
        {
            using (FilteredElementCollector collector = _filteredElementCollectorFactory.CreateElementCollector(document))
            {
                // An element passes the OR filter if it is in any one of the three categories.
                // Mechanical equipment also includes items that are not pipe terminals, so
                // IsPipeTerminal screens further below.
                LogicalOrFilter terminalFilter = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_MechanicalEquipment),
                    new ElementCategoryFilter(BuiltInCategory.OST_PlumbingFixtures),
                    new ElementCategoryFilter(BuiltInCategory.OST_Sprinklers)
                });

                // The category and class filters run inside Revit, while IsPipeTerminal runs
                // afterwards in LINQ on each FamilyInstance, because it reads a type parameter.
                List<FamilyInstance> allTerminals =
                    collector.WherePasses(terminalFilter).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => IsPipeTerminal(x)).ToList();

                // Each rejected element becomes null here and is removed, after its error has
                // already been reported in GetPipeTerminal.
                List<McTerminalBase> ventTerminals =
                    allTerminals.Select(terminal => GetPipeTerminal(terminal))
                                .Where(x => x != null).OfType<McTerminalBase>().ToList();

                return ventTerminals;
            }
        }

        /// <summary>Extracts a single Ventilation Terminal from the given Revit element</summary>
        /// <param name="terminal">Revit element of type Terminal to exract the data from</param>
        /// <returns>Extracted terminal</returns>
        private McVentTerminal GetDuctTerminal(FamilyInstance terminal)
        {
            //Level is required
            if (_levelService.GetDesignModelStoreyOfElement(terminal) is not BuildingStoreyData storeyData)
            {
                // The checks run in a fixed order: storey, then system, then service function. An
                // element that lacks both a storey and a system gets only this storey message.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, terminal);
                return null;
            }

            //System is required
            if (terminal.MEPModel?.ConnectorManager is not ConnectorManager connectorManager ||
                connectorManager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End &&
                                                c.Domain == Domain.DomainHvac).FirstOrDefault()?.MEPSystem is not MEPSystem system)
            {
                // Reached when the element has no MEP model or connector manager, has no end
                // connector in the HVAC domain, or the first such connector in enumeration order
                // belongs to no system.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, terminal);
                return null;
            }

            //Room needed only for terminals with flow
            Room room = terminal.Space?.Room;

            //Service function needed
            if (_productDataService.GetServiceFunctionId(terminal) is not string serviceFuction)
            {
                // A missing service function blocks export, but a missing room does not. SpaceId
                // simply stays null when the terminal has no space or the space has no room.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, terminal);
                return null;
            }

            //Build terminal instance
            McVentTerminal ventTerminal = new McVentTerminal()
            {
                EntityId = terminal.GetElementExportId(),
                StoreyId = storeyData.BuildingStorey.EntityId,
                NetworkId = system.GetElementExportId(),
                ServiceFuctionId = serviceFuction,
                Position = _productGeometryService.GetInstancePosition(terminal, storeyData),
                SpaceId = room != null ? room.GetElementExportId() : null,
                ProductData = _productDataService.GetProductData(terminal),
                Geometry = _productGeometryService.GetBoundingBoxGeometry(terminal),
                Ports = _connectionPortService.GetConnectionPortsOfTerminal(terminal),
                UniqueId = terminal.UniqueId,
                FamilyUniqueId = terminal.Symbol.Family.UniqueId
            };

            // The duct path takes bounding-box geometry from the placed instance itself.
            return ventTerminal;
        }

        /// <summary>Extracts a single Pipe Terminal from the given Revit element</summary>
        /// <param name="terminal">Revit element of type Terminal to exract the data from</param>
        /// <returns>Extracted pipe terminal</returns>
        private McTerminalBase GetPipeTerminal(FamilyInstance terminal)
        {
            //Level is required
            if (_levelService.GetDesignModelStoreyOfElement(terminal) is not BuildingStoreyData storeyData)
            {
                // Same storey rule as the duct path: report the element and return null, so the
                // caller filters it out.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, terminal);
                return null;
            }

            //System is required
            if (terminal.MEPModel?.ConnectorManager is not ConnectorManager connectorManager ||
                connectorManager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End &&
                                                c.Domain == Domain.DomainPiping).OrderBy(c => c.Id).FirstOrDefault()?.MEPSystem is not MEPSystem system)
            {
                // Unlike the duct path, piping end connectors are ordered by Id before the first
                // is taken. For example, with end connectors of Id 2 and Id 1, connector 1 decides
                // the network.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, terminal);
                return null;
            }

            //Room needed only for terminals with flow
            Room room = terminal.Space?.Room;

            //Service function needed
            if (_productDataService.GetServiceFunctionId(terminal) is not string serviceFuction)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, terminal);
                return null;
            }

            //Build terminal instance. Different types for different type of elements ot supply correct service
            McTerminalBase pipeTerminal = null;
            // string.Equals here is an exact, case-sensitive comparison, so only the literal ids
            // select a special class. For example, "PNP_SHS" gives McPipeShunt, "DNP_OD" gives
            // McDrainageTerminal, and any other id, including a lowercase variant, falls through
            // to McPipeTerminal.
            if (serviceFuction.Equals("PNP_SHS"))
            {
                pipeTerminal = new McPipeShunt();
            }
            else if (serviceFuction.Equals("PNP_HCU"))
            {
                pipeTerminal = new McPipeHCU();
            }
            else if (serviceFuction.Equals("DNP_DP") || serviceFuction.Equals("DNP_OD"))
            {
                pipeTerminal = new McDrainageTerminal();
            }
            else
            {
                pipeTerminal = new McPipeTerminal();
            }
            // Every subclass gets the same base fields through the McTerminalBase reference.
            // Nothing specific to a subclass is set here.
            pipeTerminal.EntityId = terminal.GetElementExportId();
            pipeTerminal.StoreyId = storeyData.BuildingStorey.EntityId;
            pipeTerminal.NetworkId = system.GetElementExportId();
            pipeTerminal.ServiceFuctionId = serviceFuction;
            pipeTerminal.Position = _productGeometryService.GetInstancePosition(terminal, storeyData);
            pipeTerminal.SpaceId = room != null ? room.GetElementExportId() : null;
            pipeTerminal.ProductData = _productDataService.GetProductData(terminal);
            // The pipe path takes bounding-box geometry from the family type (Symbol), not from
            // the placed instance as the duct path does.
            pipeTerminal.Geometry = _productGeometryService.GetBoundingBoxGeometry(terminal.Symbol);
            pipeTerminal.Ports = _connectionPortService.GetConnectionPortsOfTerminal(terminal);
            pipeTerminal.UniqueId = terminal.UniqueId;
            // Symbol.Family links the terminal to the family it was placed from, recorded by that
            // family's UniqueId.
            pipeTerminal.FamilyUniqueId = terminal.Symbol.Family.UniqueId;

            return pipeTerminal;
        }

        /// <summary>Test if a given terminal is a pipe terminal</summary>
        /// <param name="terminal"></param>
        /// <returns></returns>
        private bool IsPipeTerminal(FamilyInstance terminal)
        {
            //Category determines all
            if (terminal.Category.BuiltInCategory == BuiltInCategory.OST_PlumbingFixtures || 
                terminal.Category.BuiltInCategory == BuiltInCategory.OST_Sprinklers)
            {
                // Plumbing fixtures and sprinklers are accepted on category alone, without reading
                // any parameter.
                return true;
            }
            //Mechanical equipment has to be checked from part type
            else if (terminal.Category.BuiltInCategory == BuiltInCategory.OST_MechanicalEquipment)
            {
                // The integer is read from the type (Symbol), not the instance, so every instance
                // of one type gets the same answer. The element is accepted only when the value is
                // one of the seven listed.
                int partType = RevitParameterUtils.GetIntegerParameter(terminal.Symbol, "magiPartTypeId");
                if (partType == 301 || partType == 302 ||
                    partType == 308 || partType == 316 ||
                    partType == 421 || partType == 330 ||
                    partType == 317)
                {
                    return true;
                }
            }

            // Reached by mechanical equipment whose part type is not listed. Given the OR filter
            // upstream, no element of another category reaches this method.
            return false;
        }
    }
}
