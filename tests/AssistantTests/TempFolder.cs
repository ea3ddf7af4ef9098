/*
 * Gives each test its own folder under the system temp path and deletes it, with its contents, on
 * dispose.
 */
namespace Galmezo.WinAssistant.Tests;

/// <summary>
/// A fresh folder per test, so tests never share data files.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "galmezo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        // Missing parent folders are created, so nested relative paths can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        try
        {
            // An IOException during deletion is swallowed, so cleanup does not fail the test.
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
