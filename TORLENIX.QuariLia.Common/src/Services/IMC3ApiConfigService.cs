/*
 * Settings needed to call the service API: its address, an access token and the project source.
 */
using TORLENIX.QuariLia.Common.Enums;

namespace TORLENIX.QuariLia.Common.Services
{
  public interface IMC3ApiConfigService
  {
    string ApiUrl { get; }
    string AccessToken { get; }
    ProjectSourceId ProjectSource { get; }
  }
}
