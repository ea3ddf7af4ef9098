// Stand-in for the Windows desktop on non-Windows builds. DesktopCapability reaches the OS only
// through DesktopHost; here the windows and the text on screen come from the JSON file that the
// GALMEZO_DESKTOP_FILE environment variable names (no file: no windows). Focus moves the
// foreground flag, capture gives a blank PNG of the asked size, and text recognition returns the
// file's text items inside the asked rectangle.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// The desktop as a JSON file: { "windows": [...DesktopWindowRecord fields...], "text": [{ text,
/// confidence, bounds }] }. The file is read on every call, so a test may rewrite it.
/// </summary>
public sealed class DesktopHost
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(n => Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1))
        .ToArray();

    private string? focusedId;

    public IReadOnlyList<DesktopWindowRecord> ListWindows() =>
        (ReadFile().Windows ?? [])
            .Select(window => new DesktopWindowRecord(
                window.Id,
                window.Title ?? string.Empty,
                window.ProcessName ?? string.Empty,
                window.ProcessId,
                focusedId is null ? window.IsForeground : string.Equals(window.Id, focusedId, StringComparison.OrdinalIgnoreCase),
                window.IsMinimized,
                window.Monitor,
                window.Bounds,
                window.ClientBounds ?? window.Bounds))
            .ToArray();

    public bool Focus(string id)
    {
        focusedId = id;
        return true;
    }

    /// <summary>
    /// The same 1920x1080 screen that the engine assumes when no display is reported.
    /// </summary>
    public DesktopRect ScreenBounds() => new(0, 0, 1920, 1080, 1920, 1080);

    public IReadOnlyList<(string Text, double Confidence, DesktopRect Bounds)> RecognizeText(DesktopRect area) =>
        (ReadFile().Text ?? [])
            .Where(item => item.Bounds.Left >= area.Left && item.Bounds.Top >= area.Top
                && item.Bounds.Right <= area.Right && item.Bounds.Bottom <= area.Bottom)
            .Select(item => (item.Text, item.Confidence, item.Bounds))
            .ToArray();

    /// <summary>
    /// A black 8-bit greyscale PNG: one IHDR, one zlib-compressed IDAT of zero rows, one IEND.
    /// </summary>
    public byte[] CapturePng(DesktopRect area)
    {
        var width = Math.Max(1, area.Width);
        var height = Math.Max(1, area.Height);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[width + 1];
            for (var y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        stream.Write(buffer);
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(typeAndData);
        var crc = typeAndData.Aggregate(0xFFFFFFFFu, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8)) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(buffer, crc);
        stream.Write(buffer);
    }

    private static DesktopFile ReadFile()
    {
        var path = Environment.GetEnvironmentVariable("GALMEZO_DESKTOP_FILE");
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? new DesktopFile(null, null)
            : JsonSerializer.Deserialize<DesktopFile>(File.ReadAllText(path), JsonDefaults.Options) ?? new DesktopFile(null, null);
    }

    private sealed record DesktopFile(IReadOnlyList<WindowItem>? Windows, IReadOnlyList<TextItem>? Text);

    private sealed record WindowItem(
        string Id,
        string? Title,
        string? ProcessName,
        int? ProcessId,
        bool IsForeground,
        bool IsMinimized,
        string? Monitor,
        DesktopRect Bounds,
        DesktopRect? ClientBounds);

    private sealed record TextItem(string Text, double Confidence, DesktopRect Bounds);
}
