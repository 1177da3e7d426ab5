/*
 * Exercises the sign-in library in four areas. It checks claim lookups on a ClaimContainerService
 * built from the shipped default config, and the user name that an AuthSession derives only after
 * Init. It round-trips session info through the storage serializer. It also checks a loopback HTTP
 * listener that must hand back the raw callback query or form body and then answer the request
 * that is still waiting.
 */
using System.Net.Http;
using System.Security.Claims;
using BelviLix.Authentication.Factories;
using BelviLix.Authentication.Internal.Models;
using BelviLix.Authentication.Internal.Services;
using BelviLix.Authentication.Models;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Authentication
{
    public class AuthenticationTests
    {
        [Fact]
        public void ClaimLookupsFollowShippedClaimTypes()
        {
            var config = AuthConfigFactory.CreateFromFile<AuthConfig>(Path.Combine(AppContext.BaseDirectory, "BelviLix.Authentication.Config.Default.json"));
            var claims = new ClaimContainerService(config);
            // Two "sub" claims and an empty "idp" value probe how duplicates and empty values are
            // looked up.
            claims.SetClaims(new[] { new Claim("given_name", "Ann"), new Claim("family_name", "Lee"), new Claim("sub", "42"), new Claim("sub", "43"), new Claim("idp", "") });

            Assert.Equal("Ann", claims.FirstName);
            // With duplicate "sub" claims, the first one, 42, is expected to win.
            Assert.Equal("42", claims.Id);
            // No email claim was set, so the lookup is expected to give an empty string rather
            // than null.
            Assert.Equal(string.Empty, claims.Email);
            // An empty value counts as present for HasClaim but makes TryGetClaimValue report
            // failure.
            Assert.False(claims.TryGetClaimValue("idp", out _));
            Assert.True(claims.HasClaim("idp"));
            // Claim types are expected to match case-sensitively.
            Assert.False(claims.HasClaim("GIVEN_NAME"));

            var session = new AuthSession(claims, AuthSessionOptions.Default);
            // Name stays null until Init runs, and then it is built from the given and family
            // names joined by a space.
            Assert.Null(session.UserInfo.Name);
            session.Init(default);
            Assert.Equal("Ann Lee", session.UserInfo.Name);
        }

        [Fact]
        public void StorageSerializerRoundTrips()
        {
            var serializer = new AuthStorageSerializer();
            var info = new AuthSessionInfo("acc", "id", "ref", "openid profile", new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.FromHours(2)));

            Assert.Equal(info, serializer.Deserialize(serializer.Serialize(info)));
        }

        [Fact]
        public Task ListenerReceivesGetCallback() =>
            Callback(http => http.GetAsync("?code=a%20b&state=s"), "?code=a%20b&state=s");

        [Fact]
        public Task ListenerReceivesFormPostCallback() =>
            Callback(http => http.PostAsync("", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "c1", ["state"] = "s" })), "code=c1&state=s");

        private static async Task Callback(Func<HttpClient, Task<HttpResponseMessage>> send, string expected)
        {
            int port = new ConnectionInfo(null).Port.Value;
            using var listener = new LoopbackHttpListener(port, null, 10);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

            // The request is started but not awaited, so it stays open until the listener answers
            // it.
            var request = send(http);
            Assert.Equal(expected, await listener.WaitForCallbackAsync(CancellationToken.None));
            await listener.ResponseAsync("<p>done</p>");

            // The body passed to ResponseAsync is what the waiting client receives.
            Assert.Equal("<p>done</p>", await (await request).Content.ReadAsStringAsync());
            Assert.True(listener.ResponseSent);
        }
    }
}
