using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// One row of ProductClassMap: a part class and its service function and entity type codes.
    /// </summary>
    public class ProductClassItem
    {
        public ProductClassItem(PartClassId partClassId, string serviceFunctionId, string entityTypeId)
        {
            PartClassId = partClassId;
            EntityTypeId = entityTypeId;
            ServiceFunctionId = serviceFunctionId;
        }

        public PartClassId PartClassId { get; }
        public string EntityTypeId { get; }
        public string ServiceFunctionId { get; }
    }
}
