/*
 * Runs the desktop assistant as a system tray app: it reads the release version from a build
 * manifest beside the executable, shows it in the tray tooltip and menu, and sends menu actions to
 * a web shell gateway, a runtime supervisor, or JSON-RPC calls over a named pipe to the core. The
 * gateway is given the same supervisor and release info as the app. Each async action catches
 * every exception and shows a warning box, so none escapes its event handler. The two records at
 * the end describe runtime status per component and overall.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Shell;

public sealed record AssistantReleaseInfo(string Version)
{
    private const string DisplayName = "Galmezo Desktop Assistant";

    /// <summary>
    /// A version of 1.2.3 gives "Galmezo Desktop Assistant v1.2.3".
    /// </summary>
    public string TrayText => $"{DisplayName} v{Version}";

    public string MenuVersionText => $"Version {Version}";

    /// <summary>
    /// Reads build-manifest.json from the app base directory. A missing file or malformed JSON
    /// throws from the library calls. A missing, null or blank "version" throws
    /// InvalidOperationException.
    /// </summary>
    public static AssistantReleaseInfo Load()
    {
        var manifestPath = Path.Combine(AppContext.BaseDirectory, "build-manifest.json");
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));

        if (!document.RootElement.TryGetProperty("version", out var versionElement))
            throw new InvalidOperationException("build-manifest.json must define version.");

        // A JSON null gives null here and is rejected by the next check. A non-string value makes
        // GetString throw.
        var version = versionElement.GetString();
        if (string.IsNullOrWhiteSpace(version))
            throw new InvalidOperationException("build-manifest.json version must be a non-empty string.");

        return new AssistantReleaseInfo(version);
    }
}

/// <summary>
/// Tray-oriented WPF shell for the desktop assistant.
/// Talks to the assistant core over named pipes.
/// </summary>
public partial class App : System.Windows.Application
{
    private NotifyIcon? tray;
    private readonly JsonRpcPipeClient client = new(AssistantPipes.Core);
    private readonly RuntimeSupervisor runtime = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this value is set when the gateway is
    /// built. A manifest error surfaces during App construction, before OnStartup.
    /// </summary>
    private readonly AssistantReleaseInfo releaseInfo = AssistantReleaseInfo.Load();
    private readonly WShellGateway gateway;

    public App()
    {
        // Built in the constructor because it needs two instance fields, which a field initializer
        // cannot reference.
        gateway = new WShellGateway(runtime, releaseInfo);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = releaseInfo.TrayText,
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };

        // Double-clicking the tray icon does the same as the "Open Web Shell" menu item.
        tray.DoubleClick += async (_, _) => await OpenWebShellInBrowserAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // tray is null if OnStartup never ran. Disposing it removes the icon from the tray.
        tray?.Dispose();
        gateway.Dispose();
        runtime.Dispose();
        base.OnExit(e);
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // Add(string) returns the created item, and disabling it makes the version line an
        // unclickable label.
        menu.Items.Add(releaseInfo.MenuVersionText).Enabled = false;
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("Open Web Shell", null, async (_, _) => await OpenWebShellInBrowserAsync());
        menu.Items.Add("Open Web Shell in Cozy Admin", null, async (_, _) => await OpenWebShellInCozyAdminAsync());
        menu.Items.Add("Show overlay", null, async (_, _) => await CallCoreAsync(AssistantMethods.OverlayShow));
        menu.Items.Add("Hide overlay", null, async (_, _) => await CallCoreAsync(AssistantMethods.OverlayHide));
        menu.Items.Add("Restart runtime", null, async (_, _) => await RestartRuntimeAsync());
        menu.Items.Add("Quit", null, (_, _) => Shutdown());

        return menu;
    }

    private async Task OpenWebShellInBrowserAsync()
    {
        try
        {
            // The default token means the wait is never cancelled. With UseShellExecute, the URI
            // opens in the system's default handler, such as the browser.
            var uri = await gateway.EnsureStartedAsync(default);
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Web Shell gateway is not ready. " + ex.Message,
                "AssistantShell",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task OpenWebShellInCozyAdminAsync()
    {
        try
        {
            var uri = await gateway.EnsureStartedCozyAdminAsync(default);
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Cozy Admin Web Shell is not ready. " + ex.Message,
                "AssistantShell",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task CallCoreAsync(string method)
    {
        try
        {
            // Starts the runtime if needed before the pipe call, so the core can answer. The
            // payload names the caller as "shell".
            await runtime.EnsureStartedAsync();
            await client.CallAsync(method, new { component = "shell" });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Runtime is not ready. " + ex.Message,
                "AssistantShell",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task RestartRuntimeAsync()
    {
        try
        {
            await runtime.RestartAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Runtime restart failed. " + ex.Message,
                "AssistantShell",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}

/// <summary>
/// ProcessId, ExecutablePath and LastError are nullable, so a component with no process, path or
/// error can still be represented.
/// </summary>
public sealed record RuntimeComponentSnapshot(
    string Name,
    string State,
    bool Owned,
    int? ProcessId,
    string? ExecutablePath,
    string? LastError);

public sealed record RuntimeStatusSnapshot(
    RuntimeComponentSnapshot Core,
    RuntimeComponentSnapshot Overlay,
    bool Ready,
    string? LastError);
