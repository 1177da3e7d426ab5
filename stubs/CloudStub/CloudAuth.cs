// Stands in for the TORLENIX cloud's sign-in (OpenID Connect provider under /auth), beside the configuration service
// and the MC3 API. No real accounts and no login page: authorize signs in the first seed user and redirects straight
// back with a code; tokens come only from the token endpoint (PKCE S256), id tokens are RS256 JWTs signed with a key
// made at start, access and refresh tokens are random strings kept in memory.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStub
{
    /// <summary>
    /// Keeps three in-memory grant tables under one lock: authorization codes (five minutes),
    /// access tokens (one hour) and refresh tokens (thirty days). Authorize stores a code grant
    /// with its redirect URI, PKCE challenge and nonce. The token endpoint removes the code or
    /// refresh token it is given, so each works once, and issues a fresh access and refresh pair
    /// plus an id token. UserOf resolves a bearer token for userinfo and for other routes.
    /// Endsession checks id_token_hint against the same startup key, so hints from an earlier run
    /// are ignored, then drops that user's refresh tokens for that client.
    /// </summary>
    public sealed class CloudAuth
    {
        sealed record Grant(string UserId, string ClientId, string Scope, DateTime Expires,
            string RedirectUri = null, string Challenge = null, string Nonce = null);

        const int AccessTokenSeconds = 3600;
        readonly CloudStore store;
        readonly RSA rsa = RSA.Create(2048);
        readonly string kid = Guid.NewGuid().ToString("N");
        readonly object sync = new();
        readonly Dictionary<string, Grant> codes = new(), access = new(), refresh = new();

        public CloudAuth(CloudStore store) { this.store = store; }

        static string B64(byte[] b) => WebEncoders.Base64UrlEncode(b);
        static string NewToken() => B64(RandomNumberGenerator.GetBytes(32));
        public static string Issuer(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/auth";

        static bool IsLoopback(string uri) =>
            Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;

        JObject Client(string id) => store.Clients.FirstOrDefault(c => (string)c["clientId"] == id);

        /// <summary>The seed user a bearer access token was issued for, or null.</summary>
        public JObject UserOf(HttpContext c)
        {
            string h = c.Request.Headers.Authorization;
            if (h == null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            lock (sync)
                return access.TryGetValue(h.Substring(7).Trim(), out var g) && g.Expires > DateTime.UtcNow ? store.UserById(g.UserId) : null;
        }

        static JObject Claims(JObject user) => new()
        {
            ["sub"] = user["id"], ["email"] = user["email"], ["name"] = user["name"],
            ["given_name"] = user["givenName"], ["family_name"] = user["familyName"]
        };

        string IdToken(string issuer, JObject user, string clientId, string nonce, string accessToken)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = Claims(user);
            payload["iss"] = issuer; payload["aud"] = clientId;
            payload["iat"] = now; payload["nbf"] = now; payload["auth_time"] = now; payload["exp"] = now + AccessTokenSeconds;
            payload["at_hash"] = B64(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken)).Take(16).ToArray());
            if (nonce != null) payload["nonce"] = nonce;
            string Part(JObject j) => B64(Encoding.UTF8.GetBytes(j.ToString(Formatting.None)));
            var input = Part(new JObject { ["alg"] = "RS256", ["kid"] = kid, ["typ"] = "JWT" }) + "." + Part(payload);
            return input + "." + B64(rsa.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        JObject ReadIdToken(string jwt)
        {
            var parts = jwt?.Split('.');
            if (parts?.Length != 3) return null;
            try
            {
                return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), WebEncoders.Base64UrlDecode(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    ? JObject.Parse(Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(parts[1]))) : null;
            }
            catch (FormatException) { return null; }
        }

        static Task Json(HttpContext c, JToken body, int status = 200)
        {
            c.Response.StatusCode = status;
            c.Response.Headers.CacheControl = "no-store";
            c.Response.ContentType = "application/json";
            return c.Response.WriteAsync(body.ToString(Formatting.None));
        }

        static Task Error(HttpContext c, string error, int status = 400) => Json(c, new JObject { ["error"] = error }, status);

        public void Map(WebApplication app)
        {
            app.MapGet("/auth/.well-known/openid-configuration", c =>
            {
                var iss = Issuer(c);
                return Json(c, new JObject
                {
                    ["issuer"] = iss,
                    ["authorization_endpoint"] = iss + "/connect/authorize",
                    ["token_endpoint"] = iss + "/connect/token",
                    ["userinfo_endpoint"] = iss + "/connect/userinfo",
                    ["end_session_endpoint"] = iss + "/connect/endsession",
                    ["jwks_uri"] = iss + "/.well-known/jwks",
                    ["scopes_supported"] = new JArray(store.Clients.SelectMany(x => x["scopes"].Values<string>()).Distinct()),
                    ["claims_supported"] = new JArray("sub", "email", "name", "given_name", "family_name"),
                    ["response_types_supported"] = new JArray("code"),
                    ["response_modes_supported"] = new JArray("query"),
                    ["grant_types_supported"] = new JArray("authorization_code", "refresh_token"),
                    ["subject_types_supported"] = new JArray("public"),
                    ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                    ["code_challenge_methods_supported"] = new JArray("S256"),
                    ["token_endpoint_auth_methods_supported"] = new JArray("client_secret_post", "client_secret_basic")
                });
            });

            app.MapGet("/auth/.well-known/jwks", c =>
            {
                var p = rsa.ExportParameters(false);
                return Json(c, new JObject { ["keys"] = new JArray(new JObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = kid, ["n"] = B64(p.Modulus), ["e"] = B64(p.Exponent)
                }) });
            });

            app.MapGet("/auth/connect/authorize", c =>
            {
                var q = c.Request.Query;
                string redirect = q["redirect_uri"], state = q["state"], scope = q["scope"], challenge = q["code_challenge"];
                if (!IsLoopback(redirect))
                {
                    c.Response.StatusCode = 400;
                    return c.Response.WriteAsync("invalid_request: redirect_uri must be a loopback http address");
                }
                var client = Client(q["client_id"]);
                var allowed = client?["scopes"].Values<string>().ToHashSet();
                string error = client == null ? "unauthorized_client"
                    : q["response_type"] != "code" ? "unsupported_response_type"
                    : string.IsNullOrEmpty(scope) || scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(s => !allowed.Contains(s)) ? "invalid_scope"
                    : string.IsNullOrEmpty(challenge) || q["code_challenge_method"] != "S256" ? "invalid_request"
                    : null;
                string target;
                if (error != null)
                    target = QueryHelpers.AddQueryString(redirect, new Dictionary<string, string> { ["error"] = error, ["state"] = state });
                else
                {
                    var code = NewToken();
                    lock (sync)
                        codes[code] = new Grant((string)store.Users.First()["id"], (string)client["clientId"], scope, DateTime.UtcNow.AddMinutes(5),
                            redirect, challenge, q["nonce"]);
                    target = QueryHelpers.AddQueryString(redirect, new Dictionary<string, string> { ["code"] = code, ["state"] = state });
                }
                c.Response.Redirect(target);
                return Task.CompletedTask;
            });

            app.MapPost("/auth/connect/token", async c =>
            {
                var f = await c.Request.ReadFormAsync();
                string clientId = f["client_id"];
                string basic = c.Request.Headers.Authorization;
                // Only a client id is taken from the form or the Basic header and no client_secret
                // is read or compared, whereas a provider advertising client_secret_post and
                // client_secret_basic authenticates the client with its secret.
                if (string.IsNullOrEmpty(clientId) && basic?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
                    clientId = Uri.UnescapeDataString(Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6).Trim())).Split(':')[0]);
                if (Client(clientId) == null) { await Error(c, "invalid_client", 401); return; }
                string grantType = f["grant_type"];
                if (grantType != "authorization_code" && grantType != "refresh_token") { await Error(c, "unsupported_grant_type"); return; }
                bool byCode = grantType == "authorization_code";
                Grant g;
                lock (sync)
                    (byCode ? codes : refresh).Remove((string)(byCode ? f["code"] : f["refresh_token"]) ?? "", out g);
                if (g == null || g.Expires < DateTime.UtcNow || g.ClientId != clientId || (byCode && (g.RedirectUri != f["redirect_uri"]
                        || B64(SHA256.HashData(Encoding.ASCII.GetBytes((string)f["code_verifier"] ?? ""))) != g.Challenge)))
                {
                    await Error(c, "invalid_grant");
                    return;
                }
                var user = store.UserById(g.UserId);
                string accessToken = NewToken(), refreshToken = NewToken();
                lock (sync)
                {
                    access[accessToken] = new Grant(g.UserId, clientId, g.Scope, DateTime.UtcNow.AddSeconds(AccessTokenSeconds));
                    refresh[refreshToken] = new Grant(g.UserId, clientId, g.Scope, DateTime.UtcNow.AddDays(30));
                }
                await Json(c, new JObject
                {
                    ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = AccessTokenSeconds,
                    ["refresh_token"] = refreshToken, ["scope"] = g.Scope,
                    ["id_token"] = IdToken(Issuer(c), user, clientId, g.Nonce, accessToken)
                });
            });

            app.MapMethods("/auth/connect/userinfo", new[] { "GET", "POST" }, c =>
            {
                var user = UserOf(c);
                if (user == null)
                {
                    c.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                    return Error(c, "invalid_token", 401);
                }
                return Json(c, Claims(user));
            });

            // Ends the user's session with that client: its refresh tokens stop working.
            app.MapGet("/auth/connect/endsession", c =>
            {
                var q = c.Request.Query;
                var hint = ReadIdToken(q["id_token_hint"]);
                if (hint != null)
                    lock (sync)
                        foreach (var (token, g) in refresh.Where(kv => kv.Value.UserId == (string)hint["sub"] && kv.Value.ClientId == (string)hint["aud"]).ToList())
                            refresh.Remove(token);
                string post = q["post_logout_redirect_uri"];
                if (IsLoopback(post))
                {
                    c.Response.Redirect(QueryHelpers.AddQueryString(post, new Dictionary<string, string> { ["state"] = q["state"] }));
                    return Task.CompletedTask;
                }
                return c.Response.WriteAsync("signed out");
            });
        }
    }
}
