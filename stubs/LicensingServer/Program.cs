// Stand-in for Albetec's licence server, which is not to be had here. It reads the JSON that the
// licensing client sends to its three paths and always refuses: it holds no key, and never
// issues a lease or a refresh challenge.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Albetec.Licensing.StandIn;

internal static class Program
{
    /// <summary>
    /// The fields each path needs, camelCase as the client writes them, and the refusal given when
    /// they are all there. An activation also needs one of activationCode or mst.
    /// </summary>
    private static readonly Dictionary<string, (string[] Fields, string Denial)> Paths = new()
    {
        ["/api/v1/activate"] = (new[] { "machineName", "deviceFingerprintHash", "devicePublicKey", "appVersion" }, "activation_code_invalid"),
        ["/api/v1/refresh/challenge"] = (new[] { "installationId", "appVersion" }, "installation_not_found"),
        ["/api/v1/refresh"] = (new[] { "challengeId", "installationId", "nonce", "appVersion", "signature" }, "installation_not_found"),
    };

    private static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Servidor de licencias sustituto en {prefix}; rechaza toda peticion. Ctrl+C lo detiene.");
        while (true)
        {
            var context = listener.GetContext();
            var (status, body) = Answer(context.Request);
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private static (int Status, object Body) Answer(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        if (request.HttpMethod != "POST" || !Paths.TryGetValue(path, out var rule))
            return (404, new { status = "error", reason = "not_found" });

        JsonElement json;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            json = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        }
        catch (JsonException)
        {
            return (400, new { status = "error", reason = "invalid_json" });
        }

        var missing = rule.Fields.Where(field => !Present(json, field)).ToList();
        if (path == "/api/v1/activate" && !Present(json, "activationCode") && !Present(json, "mst"))
            missing.Add("activationCode");
        return missing.Count > 0
            ? (400, new { status = "error", reason = "missing_fields", fields = missing })
            : (403, new { status = "denied", reason = rule.Denial });
    }

    private static bool Present(JsonElement json, string field)
        => json.ValueKind == JsonValueKind.Object
           && json.TryGetProperty(field, out var value)
           && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
           && (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > 0);
}
