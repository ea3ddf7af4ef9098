using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class FileCapabilityTests
{
    [Fact]
    public async Task Reads_inside_its_roots_and_refuses_paths_outside()
    {
        var inside = Path.Combine(Directory.GetCurrentDirectory(), "capability-" + Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllTextAsync(inside, "hello");
        try
        {
            var capability = new FileCapability();

            var read = await capability.ReadAsync(inside, CancellationToken.None);

            Assert.Contains("text = hello", read.ToString());
            var outside = Path.Combine(Path.GetPathRoot(inside)!, "galmezo-outside-" + Guid.NewGuid().ToString("N"));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => capability.ReadAsync(outside, CancellationToken.None));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => capability.WriteAsync(outside, "x", CancellationToken.None));
            Assert.False(File.Exists(outside));
        }
        finally
        {
            File.Delete(inside);
        }
    }
}
