/*
 * Exercises sign-in, token refresh and sign-out of the connector against a local cloud app that
 * each test starts on a free port and stops on dispose. Each test gets a fresh ConfigManager: the
 * constructor clears the singleton by reflection, resets the session service, then initializes the
 * new instance with the app's URL. The Login helper runs in two pumped contexts, first fetching
 * configuration and building the manager, then logging in. The tests then check the outcomes: user
 * data, token refresh, refresh-token refusal after logout, and no state left after a refused
 * client.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Models;
using CloudStub;
using Microsoft.AspNetCore.Builder;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Authentication;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.SignIn
{
    // ConfigManager is one per process and keeps what it fetched: classes using it run one at a time.
    [CollectionDefinition("ConfigManager")]
    public class ConfigManagerCollection { }

    // A single-thread synchronization context, pumped by the cancel callback the way Revit's progress bar pumps the UI thread.
    public sealed class Pump : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden, so work posted to this context queues here until Run drains it
        /// on the calling thread.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));
        /// <summary>
        /// Runs queued callbacks on the current thread and returns once the queue has stayed empty
        /// for 10 ms; work posted later waits for the next call. It always returns false.
        /// </summary>
        public bool Run()
        {
            while (queue.TryTake(out var work, 10)) work.Item1(work.Item2);
            return false;
        }

        /// <summary>
        /// Installs a fresh Pump as the current context, hands its Run to the action as the
        /// callback, and restores the previous context in finally, even when the action throws.
        /// </summary>
        public static T On<T>(Func<Func<bool>, T> action)
        {
            var old = Current;
            var pump = new Pump();
            SetSynchronizationContext(pump);
            try { return action(pump.Run); }
            finally { SetSynchronizationContext(old); }
        }
    }

    [Collection("ConfigManager")]
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the output directory, the build output folders, is where the stubs
        /// directory sits.
        /// </summary>
        private static readonly string Browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/browser"));
        private readonly WebApplication app;
        private readonly string url;
        private readonly ConfigManager config;

        public SignInTests()
        {
            // The constructor runs once per test, so the check keeps the directory from being
            // prepended again each time; ':' is the Unix path-list separator.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Browser))
                Environment.SetEnvironmentVariable("PATH", Browser + ":" + Environment.GetEnvironmentVariable("PATH"));
            (app, url) = CloudApp.Start("http://127.0.0.1:0");
            // Clearing the static field first means reading Instance below cannot return the
            // object a previous test configured.
            ResetConfigManager();
            ConnectorAuthManager.ResetSessionService();
            config = ConfigManager.Instance;
            config.Initialize(url, "revit", "2027");
        }

        public void Dispose()
        {
            // Cleared again so a later class in the same collection does not see this test's URL.
            ResetConfigManager();
            CloudApp.StopAsync(app).GetAwaiter().GetResult();
        }

        /// <summary>
        /// GetField returns null when no such field exists, and SetValue then throws, so a renamed
        /// field fails every test at construction.
        /// </summary>
        private static void ResetConfigManager() =>
            typeof(ConfigManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>
        /// Looks the field up on the runtime type of o, instance or static, and casts to T; a wrong
        /// T throws InvalidCastException.
        /// </summary>
        private static T Private<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);

        // The calls LogInOutCommand.Login makes, up to the session.
        private ConnectorAuthManager Login(string clientId, out ConnectorAuthSession session, out bool ok)
        {
            var scopes = new[] { "openid", "profile", "email", "belvilix.projectonline", "belvilix.torlenix.revitconnector" };
            // C# forbids assigning an out parameter inside a lambda, so the session goes through
            // this local and is copied out afterwards.
            ConnectorAuthSession s = null;
            var manager = Pump.On(pump =>
            {
                Assert.True(config.FetchConfiguration(pump, out _));
                return new ConnectorAuthManager(config.AuthUrl, new ConnectorAuthClient(clientId, scopes));
            });
            // ok is the value Login returns, independent of whether s was set.
            ok = Pump.On(pump => manager.Login(pump, out s, out _));
            session = s;
            return manager;
        }

        private bool Logout(ConnectorAuthManager manager) => Pump.On(pump => manager.Logout(pump, out _));

        private User Mc3User(string token)
        {
            // GetMC3User must succeed for the token, otherwise the test fails here rather than
            // returning a null user.
            Assert.True(new MC3ApiService(config.MC3ApiUrl, token, ProjectSourceId.Early).GetMC3User(out var user, new OperationResult()));
            return user;
        }

        [Fact]
        public async Task SignInFetchesUserDataAndSignOutEndsTheSession()
        {
            var manager = Login("YOUR_CLIENT_ID", out var session, out var ok);
            Assert.True(ok && session.IsAuthenticated());
            Assert.True(Pump.On(pump => config.FetchUserData(session.GetAccessToken(), pump, out _)));
            Assert.True(config.IsEarlyAllowed && config.IsLcaAllowed);
            Assert.Equal("aino.designer@example.com", Mc3User(session.GetAccessToken()).Email);

            // Read before logout, because afterwards GetSession returns null and the token is no
            // longer reachable from the manager.
            string refreshToken = Private<AuthSession>(session, "_session").SessionInfo.RefreshToken;
            Assert.True(Logout(manager));
            Assert.Null(manager.GetSession());
            // The browser stand-in calls end-session in the background; then the session's refresh token is refused.
            using var http = new HttpClient();
            // Posts a refresh_token grant with the saved token straight to the token endpoint,
            // bypassing the manager.
            Task<HttpResponseMessage> Refresh() => http.PostAsync(config.AuthUrl + "/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "refresh_token", ["client_id"] = "YOUR_CLIENT_ID", ["refresh_token"] = refreshToken }));
            // Polls up to 100 times, 100 ms apart, about ten seconds, until a refresh fails; if
            // none does, the final request below still succeeds and the assertion fails.
            for (int i = 0; i < 100 && (await Refresh()).IsSuccessStatusCode; i++)
                await Task.Delay(100);
            var refused = await Refresh();
            Assert.Contains("invalid_grant", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RefreshGivesNewTokens()
        {
            var manager = Login("YOUR_CLIENT_ID", out var session, out var ok);
            Assert.True(ok);
            string before = session.GetAccessToken();

            // Refreshes through the manager's private session service; the assertions then read
            // the same session object, so it must see the new tokens.
            await Private<IAuthSessionService>(manager, "_sessionService").RefreshSessionAsync();

            Assert.True(session.IsAuthenticated());
            Assert.NotEqual(before, session.GetAccessToken());
            Assert.Equal("aino.designer@example.com", Mc3User(session.GetAccessToken()).Email);
            Assert.True(Logout(manager));
        }

        [Fact]
        public void SignInWithoutSynchronizationContextSucceeds()
        {
            var manager = Pump.On(pump =>
            {
                // Configuration is still fetched under a pump; only the Login and Logout calls
                // below run without one.
                Assert.True(config.FetchConfiguration(pump, out _));
                return new ConnectorAuthManager(config.AuthUrl, new ConnectorAuthClient("YOUR_CLIENT_ID", new[] { "openid", "profile", "email" }));
            });
            // The overload without a cancel callback signs in on the thread pool, where no synchronization context is set.
            Assert.True(manager.Login(out var session) && session.IsAuthenticated());
            Assert.True(manager.Logout());
        }

        [Fact]
        public void RefusedSignInLeavesNoSession()
        {
            var manager = Login("UNKNOWN_CLIENT", out var session, out var ok);
            Assert.False(ok);
            Assert.Null(session);
            Assert.Null(manager.GetSession());
            // A refused login must also leave the private session service unset, not just the
            // public session.
            Assert.Null(Private<IAuthSessionService>(manager, "_sessionService"));
        }
    }
}
