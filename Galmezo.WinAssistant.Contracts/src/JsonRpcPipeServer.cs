using System.IO.Pipes;
using System.Text.Json;

namespace Galmezo.WinAssistant.Contracts;

/// <summary>
/// The server side of JsonRpcPipeClient: one request line and one reply line per connection.
/// Handlers signal bad params by throwing ArgumentException or JsonException; anything else they
/// throw becomes a server error, so the client's exception carries the handler's message.
/// </summary>
public sealed class JsonRpcPipeServer
{
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int ServerError = -32000;

    private static readonly JsonElement EmptyParams = JsonDocument.Parse("{}").RootElement.Clone();
    private readonly string _pipeName;
    private readonly IReadOnlyDictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> _methods;

    public JsonRpcPipeServer(string pipeName, IReadOnlyDictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> methods)
    {
        _pipeName = pipeName;
        _methods = methods;
    }

    /// <summary>
    /// Accepts connections until cancelled; each one is served on its own task, so a slow handler
    /// never holds up the next caller. The next instance exists before a connection is served: on
    /// Unix the last instance to close takes the listening socket with it, and with it any caller
    /// already queued to connect.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var pipe = CreateInstance();
        try
        {
            while (true)
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
                var connected = pipe;
                pipe = CreateInstance();
                _ = ServeAsync(connected, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped by the caller.
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }

    private NamedPipeServerStream CreateInstance() =>
        new(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                var line = await reader.ReadLineAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                var reply = await ReplyAsync(line, cancellationToken);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                await writer.WriteLineAsync(reply.AsMemory(), cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The caller went away; there is nobody left to answer.
            }
        }
    }

    private async Task<string> ReplyAsync(string line, CancellationToken cancellationToken)
    {
        object? id = null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            id = root.TryGetProperty("id", out var idElement) ? idElement.Clone() : null;
            var method = root.TryGetProperty("method", out var methodElement) ? methodElement.GetString() : null;
            if (method is null || !_methods.TryGetValue(method, out var handler))
            {
                return Error(id, MethodNotFound, "Method not found: " + method);
            }

            var parameters = root.TryGetProperty("params", out var paramsElement) && paramsElement.ValueKind == JsonValueKind.Object
                ? paramsElement.Clone()
                : EmptyParams;
            var result = await handler(parameters, cancellationToken);
            return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, JsonDefaults.Options);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException)
        {
            return Error(id, InvalidParams, ex.Message);
        }
        catch (Exception ex)
        {
            return Error(id, ServerError, ex.Message);
        }
    }

    private static string Error(object? id, int code, string message) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }, JsonDefaults.Options);
}
