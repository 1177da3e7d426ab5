/*
 * Supplies the API client's base URL, access token and project source, reading each from shared
 * singletons on every access, so later changes there are seen at once.
 */
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;

namespace TORLENIX.RevitConnector.Services.Common;

public class MC3ApiConfigService : IMC3ApiConfigService
{
    /// <summary>
    /// Base URL for the TORLENIX Integration Services.
    /// </summary>
    public string ApiUrl => ConfigManager.Instance.MC3ApiUrl;
    
    public string AccessToken => RevitConnector.Instance.AccessToken;
    
    public ProjectSourceId ProjectSource => RevitConnector.Instance.CurrentProjectSource;
}
