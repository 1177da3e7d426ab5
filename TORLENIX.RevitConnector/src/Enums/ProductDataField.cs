namespace TORLENIX.RevitConnector.Enums;

/// <summary>
/// Members have implicit values 0 to 7, so inserting or reordering members renumbers every member
/// after the change.
/// </summary>
public enum ProductDataField
{
    MagiAdditionalSymbolId,
    MagiFlags,
    MagiProductFamilyId,
    MagiQpd,
    Magi2DSymbolFile,
    MagiSymbolId,
    MagiXML,
    MagiLinkedSizesXML
}
