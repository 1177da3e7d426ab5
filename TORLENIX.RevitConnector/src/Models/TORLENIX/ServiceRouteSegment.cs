/*
 * Turns a received network part into a straight segment in model coordinates, with points and
 * sizes converted from millimetres, and lets segments be compared by size and stretched at the end
 * that meets a given node.
 */
using System;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Models.TORLENIX;

public class ServiceRouteSegment
{
    public ServiceRouteSegment(ServiceNetworkPart part)
    {
        Id = part.Id;
        StartPoint = MC3GeometryUtils.CreateTransformedXYZ(part.StartPoint, UnitTypeId.Millimeters);
        EndPoint = MC3GeometryUtils.CreateTransformedXYZ(part.EndPoint, UnitTypeId.Millimeters);
        // Direction is fixed here from the original points and is not recomputed when
        // AdjustEndPoint moves an end.
        Direction = EndPoint.Subtract(StartPoint).Normalize();
        // The normal is copied as given, without unit conversion; a missing normal defaults to the
        // Z axis.
        Normal = part.Normal != null ? new XYZ(part.Normal.X, part.Normal.Y, part.Normal.Z) : new XYZ(0, 0, 1);
        Width = part.Size?.Width is not null ? RevitUnitUtils.ConvertToInternalUnits((double)part.Size.Width,UnitTypeId.Millimeters) : 0;
        Height = part.Size?.Height is not null ? RevitUnitUtils.ConvertToInternalUnits((double)part.Size.Height, UnitTypeId.Millimeters) : 0;
        StartNeighbourId = part.StartNeighbourId;
        EndNeighbourId = part.EndNeighbourId;
    }

    public int Id { get; set; }

    public XYZ StartPoint { get; set; }

    public XYZ EndPoint { get; set; }

    public XYZ Direction { get; set; }

    public XYZ Normal { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public double Length => StartPoint.DistanceTo(EndPoint);

    public int? StartNeighbourId { get; set; }
    public int? EndNeighbourId { get; set; }

    public bool IsBiggerThan(ServiceRouteSegment other)
    {
        // Width decides first and height only breaks a tie: 300×100 beats 200×400, and 300×200
        // beats 300×100.
        if (Width > other.Width)
        {
            return true;
        }

        if (Width == other.Width && Height > other.Height)
        {
            return true;
        }

        return false;
    }

    public void AdjustEndPoint(int nodeId, double adjustment)
    {
        // A positive adjustment lengthens the segment at the end linked to the node and a negative
        // one shortens it; the start is checked first, and if neither neighbour matches nothing
        // moves.
        if (StartNeighbourId.HasValue && StartNeighbourId == nodeId)
        {
            StartPoint = StartPoint.Add(Direction.Negate().Multiply(adjustment));
        }
        else if (EndNeighbourId.HasValue && EndNeighbourId == nodeId)
        {
            EndPoint = EndPoint.Add(Direction.Multiply(adjustment));
        }

    }
}
