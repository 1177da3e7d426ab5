/*
 * Result of a local export, holding a JSON file path that is empty by default.
 */
namespace TORLENIX.RevitConnector.Models.Other
{
    public record ExportLocalCommandResult
    {
        public string JsonPath { get; set; } = string.Empty;
    }
}
