/*
 * Stand-in for the cloud API, HTTPS on localhost:
 *   --port 8443 --cert localhost.crt --key localhost.key --data DIR [--contentRoot DIR]
 * The licence endpoints always refuse. Policy and schedule come from policy.json and schedule.json
 * in the content root, and collector releases from collectors/{type}/{version}.sql there, signed
 * at request time with the development private key. Heartbeats, database lists and telemetry are
 * kept as files under the data folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

CloudApiStandIn.Build(args).Run();

public static class CloudApiStandIn
{
    public const string LicenceRefusal = "Licence refused: the licence service stand-in accepts no licence";
    private const string SigningKeyId = "dev-key-1";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var settings = builder.Configuration;
        var certificate = X509Certificate2.CreateFromPemFile(settings["cert"]!, settings["key"]);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ListenLocalhost(settings.GetValue("port", 8443), listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        var files = app.Environment.ContentRootPath;
        var data = settings["data"] ?? Path.Combine(files, "received");

        app.MapPost("/api/v1/license/activate", RefuseLicence);
        app.MapPost("/api/v1/license/verify", RefuseLicence);
        app.MapGet("/api/v1/agent/policy", () => Results.Text(File.ReadAllText(Path.Combine(files, "policy.json")), "application/json"));
        app.MapGet("/api/v1/agent/schedule", () => Results.Text(File.ReadAllText(Path.Combine(files, "schedule.json")), "application/json"));
        app.MapGet("/api/v1/agent/collector-manifest", () => new
        {
            checksum_algorithm = "sha256",
            collectors = Directory.GetDirectories(Path.Combine(files, "collectors")).Select(folder =>
            {
                var newest = Directory.GetFiles(folder, "*.sql").Select(Path.GetFileNameWithoutExtension).MaxBy(version => Version.Parse(version!))!;
                var release = Release(files, Path.GetFileName(folder), newest);
                return new
                {
                    release.collector_type,
                    release.version,
                    release.checksum,
                    release.signature,
                    release.signing_key_id,
                    release.signature_algorithm,
                    download_url = $"/api/v1/agent/collector/{release.collector_type}/{release.version}",
                    is_enabled = true
                };
            })
        });
        app.MapGet("/api/v1/agent/collector/{type}/{version}", (string type, string version) =>
            File.Exists(Path.Combine(files, "collectors", type, version + ".sql"))
                ? Results.Json(Release(files, type, version))
                : Results.Json(new { detail = "No such collector release" }, statusCode: 404));
        app.MapPost("/api/v1/agent/heartbeat", (JsonElement body) => Keep(data, "heartbeat", body));
        app.MapPost("/api/v1/agent/databases", (JsonElement body) => Keep(data, "databases", body));
        app.MapPost("/api/v1/telemetry/{type}", (string type, JsonElement body) =>
            body.GetProperty("payload_checksum").GetString() == Sha256Hex(body.GetProperty("payload_xml").GetString()!)
                ? Keep(data, "telemetry-" + type, body)
                : Results.Json(new { detail = "payload_checksum does not match payload_xml" }, statusCode: 400));
        return app;
    }

    /// <summary>
    /// The refusal goes in the reason phrase too, so a client that only reports the status line
    /// still shows it.
    /// </summary>
    private static IResult RefuseLicence(HttpContext context)
    {
        context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = LicenceRefusal;
        return Results.Json(new { detail = LicenceRefusal }, statusCode: 403);
    }

    private static IResult Keep(string data, string kind, JsonElement body)
    {
        var folder = Path.Combine(data, kind);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}.json"), body.GetRawText());
        return Results.Ok(new { status = "ok" });
    }

    private static CollectorRelease Release(string files, string type, string version)
    {
        var sql = File.ReadAllText(Path.Combine(files, "collectors", type, version + ".sql")).Replace("\r\n", "\n");
        var (checksum, signature) = Sign(type, version, sql, File.ReadAllText(Path.Combine(files, "collector_signing_private.pem")));
        return new CollectorRelease(type, version, checksum, signature, SigningKeyId, "RSA-PSS-SHA256", sql);
    }

    /// <summary>
    /// Signs RSA-PSS-SHA256 over the label line, type, version, lowercase hex checksum and the
    /// script, which must already have LF line endings, joined by LF: the payload the agent verifies.
    /// </summary>
    public static (string Checksum, string Signature) Sign(string type, string version, string sql, string privateKeyPem)
    {
        var checksum = Sha256Hex(sql);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var payload = Encoding.UTF8.GetBytes($"BelmeRen-Collector-v1\n{type}\n{version}\n{checksum}\n{sql}");
        return (checksum, Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    private static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Replace("\r\n", "\n")))).ToLowerInvariant();

    private sealed record CollectorRelease(
        string collector_type,
        string version,
        string checksum,
        string signature,
        string signing_key_id,
        string signature_algorithm,
        string sql);
}
