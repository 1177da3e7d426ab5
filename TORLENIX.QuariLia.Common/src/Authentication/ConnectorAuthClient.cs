/*
 * Client identity passed to the authentication library: a fixed id and scopes, with an empty
 * client secret.
 */
using BelviLix.Authentication.Interfaces;

namespace TORLENIX.QuariLia.Common.Authentication
{
  public class ConnectorAuthClient : IClient
  {
    private string _id;
    private string[] _scopes;
    public ConnectorAuthClient(string id, string[] scopes)
    {
      _id = id;
      _scopes = scopes;
    }

    public string Id { get => _id; }
    public string ClientSecret { get => string.Empty; }
    /// <summary>
    /// Returns the array passed to the constructor as it is.
    /// </summary>
    public string[] Scopes { get => _scopes; }
  }
}
