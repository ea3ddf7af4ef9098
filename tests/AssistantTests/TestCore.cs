using System.IO.Pipes;
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;
using Galmezo.WinAssistant.Core;
using Galmezo.WinAssistant.Overlay;

namespace Galmezo.WinAssistant.Tests;

/// <summary>
/// A core served in-process on a pipe and data folder of its own, called as a client would.
/// </summary>
internal sealed class TestCore : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly AssistantCoreHost host;

    public TestCore(TempFolder data)
    {
        Data = data;
        PipeName = "galmezo-test-" + Guid.NewGuid().ToString("N");
        OverlayPipeName = PipeName + "-overlay";
        host = new AssistantCoreHost(data.Root, PipeName, OverlayPipeName);
        _ = host.RunAsync(stop.Token);
        Client = new JsonRpcPipeClient(PipeName);
    }

    public TempFolder Data { get; }

    /// <summary>
    /// Runs the overlay stand-in on this core's overlay pipe until the core is disposed.
    /// </summary>
    public void StartOverlay() => _ = new OverlayStandIn().RunAsync(OverlayPipeName, stop.Token);

    public string PipeName { get; }

    public string OverlayPipeName { get; }

    public JsonRpcPipeClient Client { get; }

    public async Task<JsonElement> CallAsync(string method, object? parameters = null) =>
        (await Client.CallAsync(method, parameters)).GetValueOrDefault();

    /// <summary>
    /// Polls until the condition holds, for things the tick loop does in its own time.
    /// </summary>
    public async Task<JsonElement> WaitForAsync(string method, object? parameters, Func<JsonElement, bool> condition)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var result = await CallAsync(method, parameters);
            if (condition(result))
            {
                return result;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException($"{method} never met the condition.");
    }

    /// <summary>
    /// The raw reply line, for the error code that JsonRpcPipeClient does not surface.
    /// </summary>
    public async Task<JsonElement> CallRawAsync(string request)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(3000);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(request);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        return JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone();
    }

    public void Dispose()
    {
        stop.Cancel();
        host.Dispose();
    }
}
