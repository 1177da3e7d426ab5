/*
 * Export setting keys; the values are powers of two, but the enum has no Flags attribute.
 */
namespace TORLENIX.RevitConnector.Enums;

public enum ExportSetting
{
    TriangulateAccuracy = 1,
    ExportOnlyInView = 2,
    ExportedPhase = 4
}
