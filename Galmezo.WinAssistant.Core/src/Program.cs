using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// AssistantCore.exe: serves the core pipe over the user's data folder until Ctrl+C or until the
/// shell stops it. GALMEZO_ASSISTANT_DATA moves the data folder, e.g. for a second profile.
/// </summary>
internal static class Program
{
    private static async Task Main()
    {
        var dataRoot = Environment.GetEnvironmentVariable("GALMEZO_ASSISTANT_DATA") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galmezo", "WinAssistant");
        Directory.CreateDirectory(dataRoot);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };

        using var core = new AssistantCoreHost(dataRoot);
        Console.WriteLine($"AssistantCore serves pipe {AssistantPipes.Core}; data in {dataRoot}");
        await core.RunAsync(stop.Token);
    }
}
