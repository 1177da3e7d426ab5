/*
 * Signs in to and out of the service through a session service kept in a static field, so every
 * manager instance shares one, built lazily by whichever instance needs it first. Sign-in first
 * tries to restore a stored session and falls back to interactive sign-in only when none comes
 * back. A failed sign-in or a successful sign-out clears both the session and the shared service,
 * so the next call builds a new one.
 */
using System;
using System.Threading.Tasks;
using BelviLix.Authentication.Enums;
using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Models;
using BelviLix.Authentication.Services;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.QuariLia.Common.Authentication
{
  public class ConnectorAuthManager
  {
    /// <summary>
    /// Shared by all instances; once built, it keeps the URL and client of the instance that built
    /// it until it is cleared.
    /// </summary>
    private static IAuthSessionService _sessionService;
    private string _authUrl;
    private IClient _client;
    private AuthSession _session;

    public ConnectorAuthManager(string authUrl, IClient client)
    {
      _authUrl = authUrl;
      _client = client;
    }

    /// <summary>
    /// Returns a new wrapper on each call, or null before a sign-in or after a sign-out.
    /// </summary>
    public ConnectorAuthSession GetSession()
    {
      if (_session == null)
      {
        return null;
      }
      return new(_session);
    }

    public bool Login(Func<bool> cancelFunc, out ConnectorAuthSession session, out bool isCanceled)
    {
      session = null;
      // Success also requires a stored session, so a successful sign-out path can never report a
      // login.
      if (HandleLogin(true, cancelFunc, out isCanceled) && _session != null)
      {
        session = new(_session);
        return true;
      }
      return false;
    }

    public bool Login(out ConnectorAuthSession session)
    {
      session = null;
      if (HandleLogin(true) && _session != null)
      {
        session = new(_session);
        return true;
      }
      return false;
    }

    public bool Logout(Func<bool> cancelFunc, out bool isCanceled)
    {
      return HandleLogin(false, cancelFunc, out isCanceled);
    }

    public bool Logout()
    {
      return HandleLogin(false);
    }

    private bool InitSessionService()
    {
      if (string.IsNullOrEmpty(_authUrl) || _client == null)
      {
        return false;
      }

      try
      {
        var authConfig = AuthConfig.Default;
        // Replaces only the authority URL in the default connection settings; any exception while
        // building the service turns into false.
        authConfig.AuthConnection = authConfig.AuthConnection with { AuthorityURL = _authUrl };
        _sessionService = new AuthSessionService(_client, authConfig);
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Forces the next login or logout to build a new service.
    /// </summary>
    public static void ResetSessionService()
    {
      _sessionService = null;
    }

    private bool HandleLogin(bool isLogin, Func<bool> cancelFunc, out bool isCanceled)
    {
      isCanceled = false;
      if (_sessionService == null && !InitSessionService())
      {
        return false;
      }

      bool waitCompleted = false;
      bool result = false;
      // TaskScheduler.FromCurrentSynchronizationContext throws when the calling thread has no
      // synchronization context, so this overload must be called from one.
      HandleLoginAsync(isLogin).ContinueWith(task =>
      {
        waitCompleted = true;
        result = task.Result;
      }, TaskScheduler.FromCurrentSynchronizationContext());

      // Polls cancelFunc until the continuation sets the flag; on cancel the method returns the
      // result so far, which is false unless the task has already finished.
      while (!waitCompleted)
      {
        if (cancelFunc())
        {
          isCanceled = true;
          break;
        }
      }

      return result;
    }

    private bool HandleLogin(bool isLogin)
    {
      if (_sessionService == null && !InitSessionService())
      {
        return false;
      }

      // Blocks until the async work completes, with no way to cancel.
      return AsyncHelpers.RunSync(() => HandleLoginAsync(isLogin));
    }

    private async Task<bool> HandleLoginAsync(bool isLogin)
    {
      if (isLogin)
      {
        var opt = new AuthSessionOptions(SessionRefreshMethod.RestoreSession, false);
        AuthSession session = null;
        try
        {
          // A restore that throws returns false but keeps the shared service, unlike a failed
          // sign-in.
          session = await _sessionService.RestoreSessionAsync(opt);
        }
        catch (Exception)
        {
          return false;
        }

        if (session != null)
        {
          _session = session;
        }
        else
        {
          try
          {
            _session = await _sessionService.SignInAsync(opt);
            // A null session or one that is not signed in counts as failure, and clears the
            // service so the next attempt starts afresh.
            if (_session == null || !_session.SignedIn)
            {
              _session = null;
              _sessionService = null;
              return false;
            }
          }
          catch (Exception)
          {
            _session = null;
            _sessionService = null;
            return false;
          }
        }
      }
      else
      {
        try
        {
          await _sessionService.SignOutAsync();
        }
        catch (Exception)
        {
          // When sign-out throws, the current session and service are kept.
          return false;
        }
        _session = null;
        _sessionService = null;
      }

      return true;
    }
  }
}
