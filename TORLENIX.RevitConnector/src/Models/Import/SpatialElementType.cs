namespace TORLENIX.RevitConnector.Models.Import
{
    /// <summary>
    /// Which kind of spatial element a space service call works on.
    /// </summary>
    public enum SpatialElementType
    {
        Room,
        Space
    }
}
