/*
 * Read-only view over an authentication session that reports whether it is authenticated and gives
 * its access token. A missing session counts as not authenticated and yields an empty token.
 */
using BelviLix.Authentication.Enums;
using BelviLix.Authentication.Models;

namespace TORLENIX.QuariLia.Common.Authentication
{
  public class ConnectorAuthSession
  {
    private AuthSession _session;

    public ConnectorAuthSession(AuthSession session)
    {
      _session = session;
    }

    public bool IsAuthenticated()
    {
      if (_session != null)
      {
        // Only the Authenticated status counts; every other status returns false.
        return _session.Status == AuthenticationStatus.Authenticated;
      }
      return false;
    }

    public string GetAccessToken()
    {
      var token = string.Empty;
      if (_session != null)
      {
        token = _session.SessionInfo.AccessToken;
      }
      return token;
    }
  }
}
