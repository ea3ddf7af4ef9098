using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Windows on the desktop as scripts and callers see them: list, find, focus, capture and text.
/// Every OS call goes through DesktopHost, so this class holds only the rules.
/// </summary>
public sealed class DesktopCapability
{
    private readonly DesktopHost host;

    public DesktopCapability(DesktopHost host)
    {
        this.host = host;
    }

    public IReadOnlyList<DesktopWindowRecord> List(string? query) =>
        host.ListWindows()
            .Where(window => string.IsNullOrWhiteSpace(query)
                || window.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || window.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>
    /// All given criteria must match. A "param." value is taken from the script's parameters, and
    /// a blank one is ignored, as the engine's entity selectors do. No match gives null.
    /// </summary>
    public DesktopWindowRecord? Find(JsonElement criteria, IReadOnlyDictionary<string, object?> parameters)
    {
        var id = Criterion(criteria, "id", parameters);
        var title = Criterion(criteria, "titleIncludes", parameters);
        var processName = Criterion(criteria, "processName", parameters);
        return host.ListWindows().FirstOrDefault(window =>
            (id is null || string.Equals(window.Id, id, StringComparison.OrdinalIgnoreCase))
            && (title is null || window.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
            && (processName is null || string.Equals(window.ProcessName, processName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Throws when the window is gone; the engine relies on that to find a window again.
    /// </summary>
    public DesktopWindowRecord Get(string id) =>
        host.ListWindows().FirstOrDefault(window => string.Equals(window.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Window was not found: " + id);

    public DesktopWindowRecord Focus(string id)
    {
        var window = Get(id);
        if (!host.Focus(window.Id))
        {
            throw new InvalidOperationException("Window could not be focused: " + id);
        }

        return Get(window.Id);
    }

    public object GetGeometry(string id)
    {
        var window = Get(id);
        return new { window.Id, window.IsMinimized, window.Bounds, window.ClientBounds };
    }

    public byte[] CaptureScreen() => host.CapturePng(host.ScreenBounds());

    public byte[] CaptureWindow(string id) => host.CapturePng(Get(id).Bounds);

    /// <summary>
    /// Searches the asked rectangle, else the window's bounds, else the whole screen, and keeps the
    /// items whose text contains the asked text at or above the minimum confidence.
    /// </summary>
    public Task<IReadOnlyList<DesktopTextMatch>> FindTextAsync(string? windowId, DesktopRect? rect, string text, double minConfidence, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var area = rect ?? (string.IsNullOrWhiteSpace(windowId) ? host.ScreenBounds() : Get(windowId).Bounds);
        IReadOnlyList<DesktopTextMatch> matches = host.RecognizeText(area)
            .Where(item => item.Text.Contains(text, StringComparison.OrdinalIgnoreCase) && item.Confidence >= minConfidence)
            .Select(item => new DesktopTextMatch(
                item.Text,
                item.Confidence,
                item.Bounds,
                new DesktopPoint(item.Bounds.Left + item.Bounds.Width / 2, item.Bounds.Top + item.Bounds.Height / 2)))
            .ToArray();
        return Task.FromResult(matches);
    }

    private static string? Criterion(JsonElement criteria, string property, IReadOnlyDictionary<string, object?> parameters)
    {
        var text = BehaviorEngine.ReadString(criteria, property) is null ? null : BehaviorEngine.ResolveString(criteria.GetProperty(property), parameters);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
