// Stand-in for the cloud sign-in service, written for this client: a small OpenID Connect provider on localhost
// with discovery, authorize (code flow with PKCE) and token. Usage: SignIn <port> [user]
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace SignIn
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var authority = "http://localhost:" + args[0];
            var defaultUser = args.Length > 1 ? args[1] : null;
            var grants = new ConcurrentDictionary<string, (string User, string Challenge, string Nonce)>();
            using var listener = new HttpListener();
            listener.Prefixes.Add(authority + "/");
            listener.Start();
            Console.WriteLine($"Sign-in stand-in on {authority}, user: {defaultUser ?? "none"}");
            while (true)
            {
                var context = await listener.GetContextAsync();
                var query = context.Request.QueryString;
                var answer = context.Request.Url.AbsolutePath switch
                {
                    "/.well-known/openid-configuration" => new Json
                    {
                        ["issuer"] = authority, ["authorization_endpoint"] = authority + "/authorize",
                        ["token_endpoint"] = authority + "/token", ["jwks_uri"] = authority + "/jwks"
                    },
                    "/jwks" => new Json { ["keys"] = Array.Empty<object>() },
                    "/token" => Token(HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync())),
                    _ => null
                };
                if (context.Request.Url.AbsolutePath == "/authorize")
                {
                    // Signs in the user that the client hints, else the one given on the command line.
                    var user = query["login_hint"] ?? defaultUser;
                    var code = Guid.NewGuid().ToString("N");
                    grants[code] = (user, query["code_challenge"], query["nonce"]);
                    context.Response.Redirect(query["redirect_uri"] + (user == null ? "?error=access_denied" : "?code=" + code)
                        + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
                    Console.WriteLine("authorize: " + (user ?? "no user"));
                }
                else if (answer == null || answer.ContainsKey("error"))
                {
                    context.Response.StatusCode = answer == null ? 404 : 400;
                }
                if (answer != null)
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
                }
                context.Response.Close();

                Json Token(System.Collections.Specialized.NameValueCollection form)
                {
                    // code_challenge_method is never read, so the verifier is always checked as
                    // S256. The code is removed before that check, so an attempt with a wrong
                    // verifier also uses it up.
                    if (!grants.TryRemove(form["code"] ?? "", out var grant) || grant.User == null
                        || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) != grant.Challenge)
                    {
                        return new Json { ["error"] = "invalid_grant" };
                    }
                    var claims = new Json
                    {
                        ["iss"] = authority, ["sub"] = grant.User, ["name"] = grant.User, ["nonce"] = grant.Nonce
                    };
                    // The ID token has alg none and an empty signature part, and /jwks lists no
                    // keys, so no signature is checked here.
                    return new Json
                    {
                        ["access_token"] = Guid.NewGuid().ToString("N"), ["refresh_token"] = Guid.NewGuid().ToString("N"),
                        ["token_type"] = "Bearer", ["expires_in"] = 3600,
                        ["id_token"] = Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)) + "."
                    };
                }
            }
        }
    }
}
