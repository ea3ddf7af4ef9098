using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Shell;

/// <summary>
/// Serves the web shell on the loopback address: the page, the runtime's status, and calls
/// forwarded to the core, so a browser can drive the assistant without a pipe of its own. The
/// runtime is started first, because the page is of no use without it.
/// </summary>
public sealed class WShellGateway : IDisposable
{
    private readonly RuntimeSupervisor runtime;
    private readonly AssistantReleaseInfo releaseInfo;
    private readonly JsonRpcPipeClient coreClient = new(AssistantPipes.Core);
    private readonly SemaphoreSlim gate = new(1, 1);
    private HttpListener? listener;
    private int? port;
    private string? lastError;

    public WShellGateway(RuntimeSupervisor runtime, AssistantReleaseInfo releaseInfo)
    {
        this.runtime = runtime;
        this.releaseInfo = releaseInfo;
    }

    public WShellGatewaySnapshot Current => new(
        listener is null ? "stopped" : "running",
        releaseInfo.Version,
        port,
        Url,
        LoadConfig().WShellDevUrl,
        lastError ?? string.Empty);

    /// <summary>
    /// "localhost" rather than 127.0.0.1 in the prefix: Windows lets a user without admin rights
    /// listen on a localhost prefix only.
    /// </summary>
    private string Url => port is null ? string.Empty : $"http://localhost:{port}/";

    /// <summary>
    /// A configured wshellDevUrl (a page served by a development server) wins over the built-in page,
    /// and is told the gateway's URL as Cozy Admin is.
    /// </summary>
    public async Task<Uri> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        var url = await StartAsync(cancellationToken);
        var devUrl = LoadConfig().WShellDevUrl;
        return new Uri(string.IsNullOrWhiteSpace(devUrl) ? url : WithGateway(devUrl, url));
    }

    public async Task<Uri> EnsureStartedCozyAdminAsync(CancellationToken cancellationToken)
    {
        var url = await StartAsync(cancellationToken);
        var cozyAdminUrl = LoadConfig().CozyAdminUrl;
        if (string.IsNullOrWhiteSpace(cozyAdminUrl))
        {
            throw new InvalidOperationException("cozyAdminUrl is not set in wshell-launch.json.");
        }

        return new Uri(WithGateway(cozyAdminUrl, url));
    }

    public void Dispose()
    {
        listener?.Close();
        listener = null;
        gate.Dispose();
    }

    private async Task<string> StartAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            await runtime.EnsureStartedAsync(cancellationToken);
            if (listener is null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var started = new HttpListener();
                started.Prefixes.Add(Url);
                started.Start();
                listener = started;
                _ = ServeAsync(started);
            }

            lastError = null;
            return Url;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ServeAsync(HttpListener server)
    {
        try
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                _ = HandleAsync(context);
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // Dispose closed the listener.
        }
    }

    /// <summary>
    /// The pages opened at the configured origins may call the API from the browser, preflight
    /// included; any other origin gets no CORS header. Whatever fails still answers, with 500.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            (int, string, string) reply;
            try
            {
                var path = request.Url!.AbsolutePath;
                var origin = request.Headers["Origin"];
                var shared = path is "/api/status" or "/api/rpc" && origin is not null && ConfiguredOrigins().Contains(origin, StringComparer.OrdinalIgnoreCase);
                if (shared)
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin!);
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    response.AddHeader("Vary", "Origin");
                }

                reply = (request.HttpMethod, path) switch
                {
                    ("OPTIONS", _) when shared => (204, "text/plain", string.Empty),
                    ("GET", "/") => (200, "text/html; charset=utf-8", Page()),
                    ("GET", "/api/status") => (200, "application/json", Json(new { gateway = Current, runtime = runtime.Current })),
                    ("POST", "/api/rpc") => await CallCoreAsync(request),
                    _ => (404, "application/json", Json(new { error = "Not found." })),
                };
            }
            catch (Exception ex)
            {
                reply = (500, "application/json", Json(new { error = ex.Message }));
            }

            var (status, contentType, body) = reply;
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// A core error comes back as 502 with its message, so the page can show why a call failed.
    /// </summary>
    private async Task<(int, string, string)> CallCoreAsync(HttpListenerRequest request)
    {
        string? method;
        JsonElement? parameters;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(await reader.ReadToEndAsync());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (400, "application/json", Json(new { error = "Request body must be a JSON object." }));
            }

            method = document.RootElement.TryGetProperty("method", out var methodElement) && methodElement.ValueKind == JsonValueKind.String ? methodElement.GetString() : null;
            parameters = document.RootElement.TryGetProperty("params", out var paramsElement) ? paramsElement.Clone() : null;
        }
        catch (JsonException ex)
        {
            return (400, "application/json", Json(new { error = "Request body is not JSON: " + ex.Message }));
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            return (400, "application/json", Json(new { error = "method is required, as a string." }));
        }

        try
        {
            return (200, "application/json", Json(new { result = await coreClient.CallAsync(method, parameters) }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            return (502, "application/json", Json(new { error = ex.Message }));
        }
    }

    /// <summary>
    /// The page's method list is filled from AssistantMethods here, so it never drifts from the
    /// names the core serves.
    /// </summary>
    private static string Page()
    {
        var options = typeof(AssistantMethods).GetFields()
            .Select(field => $"<option value=\"{field.GetValue(null)}\"></option>");
        return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wshell", "index.html"))
            .Replace("<!-- methods -->", string.Join(Environment.NewLine, options), StringComparison.Ordinal);
    }

    private static WShellLaunchConfig LoadConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "wshell-launch.json");
        return (File.Exists(path) ? JsonSerializer.Deserialize<WShellLaunchConfig>(File.ReadAllText(path)) : null)
            ?? new WShellLaunchConfig(string.Empty, string.Empty);
    }

    private static IEnumerable<string> ConfiguredOrigins()
    {
        var config = LoadConfig();
        return new[] { config.WShellDevUrl, config.CozyAdminUrl }
            .Where(url => Uri.TryCreate(url, UriKind.Absolute, out _))
            .Select(url => new Uri(url).GetLeftPart(UriPartial.Authority));
    }

    private static string WithGateway(string page, string gatewayUrl) =>
        page + (page.Contains('?') ? "&" : "?") + "gateway=" + Uri.EscapeDataString(gatewayUrl);

    private static string Json(object value) => JsonSerializer.Serialize(value, JsonDefaults.Options);
}
