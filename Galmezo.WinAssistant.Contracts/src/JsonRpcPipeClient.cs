/*
 * Sends one JSON-RPC 2.0 call per connection over a named pipe on the local machine. Each
 * CallAsync opens a new client stream, writes a single newline-terminated JSON request, reads one
 * reply line and disposes the stream. Request ids come from a shared counter that is incremented
 * atomically, so concurrent calls on one instance get distinct ids.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galmezo.WinAssistant.Contracts;

public sealed class JsonRpcPipeClient
{
    private readonly string _pipeName;
    private readonly TimeSpan _connectTimeout;
    private long _nextId;

    public JsonRpcPipeClient(string pipeName = AssistantPipes.Core, TimeSpan? connectTimeout = null)
    {
        _pipeName = pipeName;
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(3);
    }

    public async Task<JsonElement?> CallAsync(string method, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // The counter is incremented before use, so the first id is 1.
        var requestId = Interlocked.Increment(ref _nextId);
        await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // ConnectAsync throws TimeoutException if no server accepts within the timeout, which is 3
        // seconds unless the constructor was given another.
        await client.ConnectAsync(_connectTimeout, cancellationToken);

        await using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        var request = new { jsonrpc = "2.0", id = requestId, method, @params = parameters };
        var payload = JsonSerializer.Serialize(request, JsonDefaults.Options);
        await writer.WriteLineAsync(payload.AsMemory(), cancellationToken);

        using var reader = new StreamReader(client, leaveOpen: true);
        var line = await reader.ReadLineAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(line))
        {
            throw new IOException("Core pipe closed without a JSON-RPC response.");
        }

        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        // An error member counts only when it is not JSON null, and its message, if present,
        // becomes the exception text.
        if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
        {
            var message = error.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : "JSON-RPC error";
            throw new InvalidOperationException(message ?? "JSON-RPC error");
        }

        // Clone detaches the result from the document, which is disposed on return. A reply with
        // no result member yields null.
        return root.TryGetProperty("result", out var result)
            ? result.Clone()
            : null;
    }
}
