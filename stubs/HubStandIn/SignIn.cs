// Stand-in for the Hugging Face Hub's sign-in service: a plain one-user OAuth server (browser
// sign-in with PKCE, device code, refresh), whoami, and the terms of gated repositories. It
// checks only what the downloader's calls need.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace HubStandIn;

public static class SignIn
{
    private sealed record AuthorizationCode(string ClientId, string RedirectUri, string Challenge, string Scope);

    private sealed class DeviceCode(string userCode, string scope, DateTimeOffset expires)
    {
        public string UserCode { get; } = userCode;
        public string Scope { get; } = scope;
        public DateTimeOffset Expires { get; } = expires;
        public string Status { get; set; } = "pending";
    }

    public static string RepoKey(string kind, string owner, string repo) => $"{kind}/{owner}/{repo}";

    public static void Map(WebApplication app, HubState hub)
    {
        var codes = new ConcurrentDictionary<string, AuthorizationCode>();
        // Refresh tokens, with the scope that their new tokens get.
        var refreshTokens = new ConcurrentDictionary<string, string>();
        var deviceCodes = new ConcurrentDictionary<string, DeviceCode>();

        // The user is signed in already: the code goes straight back to the redirect URI.
        app.MapGet("/oauth/authorize", (string client_id, string redirect_uri, string state, string code_challenge, string? code_challenge_method, string? scope) =>
        {
            if (code_challenge_method != "S256")
                return Results.BadRequest();
            var code = NewSecret("code");
            codes[code] = new AuthorizationCode(client_id, redirect_uri, code_challenge, scope ?? "");
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/oauth/device", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var deviceCode = NewSecret("device");
            var userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            deviceCodes[deviceCode] = new DeviceCode(userCode, form["scope"].ToString(), DateTimeOffset.UtcNow.AddSeconds(hub.CodeLifetime));
            var page = $"{ctx.Request.Scheme}://{ctx.Request.Host}/device";
            return Results.Json(new
            {
                device_code = deviceCode,
                user_code = userCode,
                verification_uri = page,
                verification_uri_complete = $"{page}?user_code={userCode}",
                expires_in = hub.CodeLifetime,
                interval = 1,
            });
        });

        // The verification page: opening it approves the code, deny=true denies it.
        app.MapGet("/device", (string user_code, bool? deny) =>
        {
            // On the Hub the user must be signed in and confirm the code; here any request with a
            // pending user code decides it.
            var entry = deviceCodes.Values.FirstOrDefault(d => d.UserCode == user_code && d.Status == "pending");
            if (entry == null)
                return Results.NotFound();
            entry.Status = deny == true ? "denied" : "approved";
            return Results.Text(entry.Status);
        });

        app.MapPost("/oauth/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (codes.TryRemove(form["code"].ToString(), out var code)
                        && code.ClientId == form["client_id"]
                        && code.RedirectUri == form["redirect_uri"]
                        && code.Challenge == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                        return IssueTokens(code.Scope);
                    return Error("invalid_grant");

                case "refresh_token":
                    return refreshTokens.TryRemove(form["refresh_token"].ToString(), out var scope) ? IssueTokens(scope) : Error("invalid_grant");

                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!deviceCodes.TryGetValue(form["device_code"].ToString(), out var device))
                        return Error("invalid_grant");
                    if (device.Expires <= DateTimeOffset.UtcNow)
                        return Error("expired_token");
                    switch (device.Status)
                    {
                        case "approved":
                            device.Status = "used";
                            return IssueTokens(device.Scope);
                        case "denied":
                            return Error("access_denied");
                        case "pending":
                            return Error("authorization_pending");
                        default:
                            return Error("invalid_grant");
                    }

                default:
                    return Error("unsupported_grant_type");
            }
        });

        // Answers only name and type, while the Hub's whoami-v2 returns more about the account,
        // such as its organizations.
        app.MapGet("/api/whoami-v2", (HttpContext ctx) =>
            hub.IsSignedIn(ctx.Request) ? Results.Json(new { name = hub.User, type = "user" }) : Results.Unauthorized());

        // The repository page: a plain visit stands for the user accepting a gated repo's terms.
        app.MapGet("/{owner}/{repo}", (string owner, string repo) => AcceptTerms(hub, "models", owner, repo));
        app.MapGet("/datasets/{owner}/{repo}", (string owner, string repo) => AcceptTerms(hub, "datasets", owner, repo));

        IResult IssueTokens(string scope)
        {
            var access = NewSecret("hf_standin");
            var refresh = NewSecret("refresh");
            hub.AccessTokens[access] = (DateTimeOffset.UtcNow.AddSeconds(hub.TokenLifetime), scope);
            refreshTokens[refresh] = scope;
            return Results.Json(new { access_token = access, refresh_token = refresh, token_type = "bearer", expires_in = hub.TokenLifetime });
        }
    }

    private static IResult AcceptTerms(HubState hub, string kind, string owner, string repo)
    {
        if (hub.RepoDir(kind, owner, repo) == null)
            return Results.NotFound();
        // On the Hub only a signed-in user accepting on the repository page records this; here any
        // GET does, with no sign-in checked.
        hub.AcceptedTerms[RepoKey(kind, owner, repo)] = true;
        return Results.Text($"{owner}/{repo}: terms accepted");
    }

    private static IResult Error(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);

    private static string NewSecret(string prefix) => $"{prefix}_{Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()}";

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
