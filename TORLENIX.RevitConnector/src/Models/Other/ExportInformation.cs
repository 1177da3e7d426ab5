/*
 * Holds upload statistics per entity key, starting empty so callers can add entries directly.
 */
using TORLENIX.QuariLia.Common.Model;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class ExportInformation
    {
        public Dictionary<string, EntityUploadInformation> UploadInformation { get; set; } = new Dictionary<string, EntityUploadInformation>();
    }
}
