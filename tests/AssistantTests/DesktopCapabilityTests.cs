/*
 * Checks window lookup, focus and on-screen text search in DesktopCapability against a fake
 * desktop read from the JSON file that DesktopFile writes and names through a process-wide
 * environment variable. Because each test changes that one variable, the class joins a shared
 * xUnit collection so its tests don't run in parallel with others in it.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

/// <summary>
/// Runs through the desktop stand-in, which reads the file that GALMEZO_DESKTOP_FILE names.
/// </summary>
[Collection(DesktopFile.Collection)]
public sealed class DesktopCapabilityTests
{
    /// <summary>
    /// Built before the test body sets the variable, so the host must find the file when a method
    /// is called, not when it is built.
    /// </summary>
    private readonly DesktopCapability desktop = new(new DesktopHost());

    [Fact]
    public void Finds_a_window_by_criteria_with_a_param_value_and_refuses_an_absent_id()
    {
        using var file = new DesktopFile();
        // titleIncludes names a parameter instead of literal text, and NOTEPAD differs in case
        // from the file's notepad.
        var criteria = JsonDocument.Parse("""{ "titleIncludes": "param.title", "processName": "NOTEPAD" }""").RootElement;

        var found = desktop.Find(criteria, new Dictionary<string, object?> { ["title"] = "notes" });
        // Without a title parameter the title filter excludes nothing here, and the first matching
        // window, w1, comes back.
        var unbound = desktop.Find(criteria, new Dictionary<string, object?>());

        Assert.Equal("w2", found!.Id);
        Assert.Equal("w1", unbound!.Id);
        // Find answers null for an absent id, while Get throws for it.
        Assert.Null(desktop.Find(JsonDocument.Parse("""{ "id": "w9" }""").RootElement, new Dictionary<string, object?>()));
        Assert.Throws<InvalidOperationException>(() => desktop.Get("w9"));
        // NOTES matches the title Notes - Notepad without regard to case.
        Assert.Equal(["w2"], desktop.List("NOTES").Select(window => window.Id));
    }

    [Fact]
    public void Focus_moves_the_foreground()
    {
        using var file = new DesktopFile();

        var focused = desktop.Focus("w2");

        Assert.True(focused.IsForeground);
        // Focusing w2 clears the flag on w1, which the file marks as foreground.
        Assert.False(desktop.Get("w1").IsForeground);
    }

    [Fact]
    public async Task Find_text_filters_by_text_confidence_and_rectangle_and_centres_the_match()
    {
        using var file = new DesktopFile();

        // Within w1's bounds at confidence 0.5 or more, Save (0.2) drops out and Save as lies
        // outside; Save all centres at ((100+160)/2, (100+130)/2) = (130, 115).
        var inWindow = await desktop.FindTextAsync("w1", null, "save", 0.5, CancellationToken.None);
        // The rectangle, not w1's bounds, limits this search: only Save as, at left 600, lies
        // between 500 and 900.
        var inRect = await desktop.FindTextAsync("w1", new DesktopRect(500, 0, 900, 300, 400, 300), "save", 0, CancellationToken.None);

        var match = Assert.Single(inWindow);
        Assert.Equal(("Save all", new DesktopPoint(130, 115)), (match.Text, match.Center));
        Assert.Equal("Save as", Assert.Single(inRect).Text);
    }
}

/// <summary>
/// Writes a desktop of two windows and three text items, and points the stand-in at it.
/// </summary>
internal sealed class DesktopFile : IDisposable
{
    public const string Collection = "desktop file";

    private readonly TempFolder folder = new();

    public DesktopFile()
    {
        var path = folder.Write("desktop.json", """
            {
              "windows": [
                { "id": "w1", "title": "Editor", "processName": "notepad", "processId": 11, "isForeground": true,
                  "bounds": { "left": 0, "top": 0, "right": 400, "bottom": 300, "width": 400, "height": 300 } },
                { "id": "w2", "title": "Notes - Notepad", "processName": "notepad", "processId": 12,
                  "bounds": { "left": 500, "top": 0, "right": 900, "bottom": 300, "width": 400, "height": 300 } }
              ],
              "text": [
                { "text": "Save all", "confidence": 0.9, "bounds": { "left": 100, "top": 100, "right": 160, "bottom": 130, "width": 60, "height": 30 } },
                { "text": "Save", "confidence": 0.2, "bounds": { "left": 200, "top": 100, "right": 240, "bottom": 130, "width": 40, "height": 30 } },
                { "text": "Save as", "confidence": 0.9, "bounds": { "left": 600, "top": 100, "right": 660, "bottom": 130, "width": 60, "height": 30 } }
              ]
            }
            """);
        Environment.SetEnvironmentVariable("GALMEZO_DESKTOP_FILE", path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GALMEZO_DESKTOP_FILE", null);
        folder.Dispose();
    }
}
