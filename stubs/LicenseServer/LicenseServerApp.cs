// Stands in for the licence server that Velocity's LicenseClient (ApiConfig.BaseUrl + v1/license/*) and
// Weltalio.Drive.Client's StorageTokenSource (v1/storage/token) call. It holds no licences, offers no
// trials and has issued no tokens, so it refuses every request with the error body the client reads
// ({code, message, requestId, details}). It never licenses anything. It listens on 127.0.0.1 only.
using System.Text.Json;

namespace Velocity.Stubs.LicenseServer;

public static class LicenseServerApp
{
    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--port");
        var port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 5080;
        Build(port).Run();
    }

    /// <summary>The stand-in on http://127.0.0.1:{port}/, not yet started.</summary>
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/v1/license/activate", (JsonElement body) =>
            Missing(body, "productCode", "licenseKey", "machineHash")
            ?? Refuse(404, "license_not_found", "No licence with this key exists on this server."));

        app.MapPost("/v1/license/trial", (JsonElement body) =>
            Missing(body, "productCode", "machineHash", "email")
            ?? Refuse(403, "trial_not_offered", "This server offers no trials."));

        app.MapPost("/v1/license/request-reset", (JsonElement body) =>
            Missing(body, "productCode", "licenseKey", "machineHash")
            ?? Refuse(404, "nothing_to_release", "Nothing holds this licence key, so there is nothing to release."));

        // This server has issued no access or refresh token, so none it is shown is valid.
        app.MapPost("/v1/license/heartbeat", (HttpRequest r) => Unauthorized(r));
        app.MapPost("/v1/license/deactivate", (HttpRequest r) => Unauthorized(r));
        app.MapGet("/v1/license/policy/{product}", (HttpRequest r, string product) => Unauthorized(r));
        app.MapPost("/v1/license/token/refresh", (JsonElement body) =>
            Missing(body, "refreshToken")
            ?? Refuse(401, "unauthorized", "This refresh token was not issued by this server."));
        app.MapPost("/v1/storage/token", (HttpRequest r) => Unauthorized(r));

        return app;
    }

    private static IResult Unauthorized(HttpRequest r)
    {
        var auth = r.Headers.Authorization.ToString();
        return Refuse(401, "unauthorized", auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? "This access token was not issued by this server."
            : "No access token was sent.");
    }

    /// <summary>invalid_request naming each blank or absent field, or null when all are there.</summary>
    private static IResult? Missing(JsonElement body, params string[] fields)
    {
        var details = new Dictionary<string, string[]>();
        foreach (var f in fields)
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(f, out var v)
                || v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString()))
                details[f] = new[] { "required" };
        }
        return details.Count == 0 ? null
            : Refuse(400, "invalid_request", "Required fields are missing.", details);
    }

    private static IResult Refuse(int status, string code, string message,
        Dictionary<string, string[]>? details = null)
        => Results.Json(new { code, message, requestId = Guid.NewGuid().ToString("N"), details },
            statusCode: status);
}
