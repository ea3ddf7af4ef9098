/*
 * Checks that FileCapability reads and searches a folder under the current directory, and refuses
 * reads and writes at the drive root with UnauthorizedAccessException.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class FileCapabilityTests
{
    [Fact]
    public async Task Reads_and_searches_inside_its_roots_and_refuses_paths_outside()
    {
        var folder = Path.Combine(Directory.GetCurrentDirectory(), "capability-" + Guid.NewGuid().ToString("N"));
        var inside = Path.Combine(folder, "note.txt");
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(inside, "hello");
        // A link to a missing file sits in the searched folder, and the search still returns the
        // one match.
        File.CreateSymbolicLink(Path.Combine(folder, "broken.txt"), Path.Combine(folder, "missing.txt"));
        try
        {
            var capability = new FileCapability();

            var read = await capability.ReadAsync(inside, CancellationToken.None);

            Assert.Contains("text = hello", read.ToString());
            var found = JsonSerializer.SerializeToElement(await capability.SearchAsync(folder, "hello", "*.txt", CancellationToken.None));
            Assert.Equal(inside, Assert.Single(found.GetProperty("results").EnumerateArray()).GetProperty("path").GetString());
            // A unique name at the drive root, so no existing file is touched, and the refused
            // write leaves none behind.
            var outside = Path.Combine(Path.GetPathRoot(inside)!, "galmezo-outside-" + Guid.NewGuid().ToString("N"));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => capability.ReadAsync(outside, CancellationToken.None));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => capability.WriteAsync(outside, "x", CancellationToken.None));
            Assert.False(File.Exists(outside));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
