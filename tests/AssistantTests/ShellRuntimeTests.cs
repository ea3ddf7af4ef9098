/*
 * Runs the shell runtime end to end: RuntimeSupervisor launches the core and overlay executables,
 * and WShellGateway serves a page, a status and an RPC endpoint in front of them. Every test
 * shares one ShellRuntime fixture through the xUnit collection and creates and disposes its own
 * supervisor. The tests then reach the processes over their pipes with JsonRpcPipeClient. Two
 * tests rewrite files shipped in the output folder and restore them in finally blocks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;
using Galmezo.WinAssistant.Shell;

namespace Galmezo.WinAssistant.Tests;

/// <summary>
/// The supervisor starts the real AssistantCore.exe and AssistantOverlay.exe from the test's output
/// folder on the product's own pipe names, so these tests run one at a time, over a data folder of
/// their own.
/// </summary>
public sealed class ShellRuntime : IDisposable
{
    /// <summary>
    /// The collection name is shared by the definition and the test class attributes.
    /// </summary>
    public const string Name = "shell runtime";

    private readonly TempFolder data = new();

    /// <summary>
    /// The variable is set in the test process before any supervisor starts, and processes started
    /// afterward inherit the environment by default.
    /// </summary>
    public ShellRuntime()
    {
        Environment.SetEnvironmentVariable("GALMEZO_ASSISTANT_DATA", data.Root);
    }

    public void Dispose()
    {
        // Cleared before the folder is deleted, so nothing started later points at a removed
        // folder.
        Environment.SetEnvironmentVariable("GALMEZO_ASSISTANT_DATA", null);
        data.Dispose();
    }
}

/// <summary>
/// xUnit creates one ShellRuntime for every test in this collection and disposes it after the last
/// test.
/// </summary>
[CollectionDefinition(ShellRuntime.Name)]
public sealed class ShellRuntimeCollection : ICollectionFixture<ShellRuntime>
{
}

[Collection(ShellRuntime.Name)]
public sealed class ShellRuntimeTests
{
    [Fact]
    public async Task EnsureStarted_runs_both_launchers_and_the_overlay_shows_the_synced_scene()
    {
        using var supervisor = new RuntimeSupervisor();

        await supervisor.EnsureStartedAsync();

        var status = supervisor.Current;
        Assert.True(status.Ready);
        // Both processes were launched by this supervisor, hence "running owned"; the core runs
        // from the exe beside the test assembly.
        Assert.Equal(("running owned", "running owned"), (status.Core.State, status.Overlay.State));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "AssistantCore.exe"), status.Core.ExecutablePath);
        // A direct pipe call to the overlay shows it was both made visible and given the core's
        // scene.
        var overlay = (await new JsonRpcPipeClient(AssistantPipes.Overlay).CallAsync(AssistantMethods.OverlayGetStatus))!.Value;
        Assert.True(overlay.GetProperty("visible").GetBoolean());
        Assert.Equal("assistant-1", overlay.GetProperty("scene").GetProperty("activeEntityId").GetString());
    }

    [Fact]
    public async Task An_overlay_that_exits_unwatched_is_relaunched_and_shown_by_the_next_EnsureStarted()
    {
        using var supervisor = new RuntimeSupervisor();
        // After a stop, exits are no longer restarted, as with a process the shell only attached to.
        supervisor.StopOwnedProcesses();
        await supervisor.EnsureStartedAsync();
        using (var process = Process.GetProcessById(supervisor.Current.Overlay.ProcessId!.Value))
        {
            process.Kill();
            // Waiting for the exit makes sure the next EnsureStarted finds the overlay gone rather
            // than still closing.
            await process.WaitForExitAsync();
        }

        await supervisor.EnsureStartedAsync();

        var overlay = (await new JsonRpcPipeClient(AssistantPipes.Overlay).CallAsync(AssistantMethods.OverlayGetStatus))!.Value;
        Assert.True(overlay.GetProperty("visible").GetBoolean());
    }

    [Fact]
    public async Task Restart_gives_new_processes()
    {
        using var supervisor = new RuntimeSupervisor();
        await supervisor.EnsureStartedAsync();
        var before = supervisor.Current;

        await supervisor.RestartAsync();

        var after = supervisor.Current;
        Assert.True(after.Ready);
        // Both ids differ, so a restart replaces each process instead of reusing one.
        Assert.NotEqual(before.Core.ProcessId, after.Core.ProcessId);
        Assert.NotEqual(before.Overlay.ProcessId, after.Overlay.ProcessId);
    }

    [Fact]
    public async Task A_killed_core_is_restarted()
    {
        using var supervisor = new RuntimeSupervisor();
        await supervisor.EnsureStartedAsync();
        var killed = supervisor.Current.Core.ProcessId!.Value;

        using (var process = Process.GetProcessById(killed))
        {
            process.Kill();
        }

        // Polls up to 200 times at 100 ms intervals, about 20 seconds, until the supervisor is
        // ready with a core whose id differs from the killed one.
        for (var attempt = 0; attempt < 200 && !(supervisor.Current.Ready && supervisor.Current.Core.ProcessId is { } pid && pid != killed); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(supervisor.Current.Ready);
        Assert.NotEqual(killed, supervisor.Current.Core.ProcessId);
        // A non-null answer over the client's default pipe shows RPC is served again.
        Assert.NotNull(await new JsonRpcPipeClient().CallAsync(AssistantMethods.PermissionPending));
    }

    [Fact]
    public async Task The_gateway_serves_the_page_its_status_and_rpc_to_the_core()
    {
        using var supervisor = new RuntimeSupervisor();
        // The gateway reports the version from the AssistantReleaseInfo it is given, 9.9.9 here.
        using var gateway = new WShellGateway(supervisor, new AssistantReleaseInfo("9.9.9"));

        // Returns the base URL the gateway listens on.
        var url = await gateway.EnsureStartedAsync(CancellationToken.None);

        using var http = new HttpClient { BaseAddress = url };
        // The page lists RPC method names as option elements.
        Assert.Contains("<option value=\"avatar.scene.getStatus\"></option>", await http.GetStringAsync("/"));
        var status = await http.GetFromJsonAsync<JsonElement>("/api/status");
        Assert.Equal("9.9.9", status.GetProperty("gateway").GetProperty("appVersion").GetString());
        Assert.True(status.GetProperty("runtime").GetProperty("ready").GetBoolean());
        var listed = await http.PostAsJsonAsync("/api/rpc", new { method = AssistantMethods.AvatarEntitiesList });
        Assert.Equal("assistant-1", (await listed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result")[0].GetProperty("id").GetString());
        // A core-side error, here a file read without a path, comes back as 502 with the core's
        // message under error.
        var refused = await http.PostAsJsonAsync("/api/rpc", new { method = AssistantMethods.FileRead, @params = new { } });
        Assert.Equal(HttpStatusCode.BadGateway, refused.StatusCode);
        Assert.Equal("Missing parameter: path", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // A body that is not a JSON object is refused with 400 before any call reaches the core.
        var notAnObject = await http.PostAsync("/api/rpc", new StringContent("[1]"));
        Assert.Equal(HttpStatusCode.BadRequest, notAnObject.StatusCode);
    }

    [Fact]
    public async Task The_Cozy_Admin_url_carries_the_gateway_and_an_unset_one_throws()
    {
        // The launch config is rewritten mid-test, and the second call sees the change, so the
        // file is read again on each call; finally puts the shipped copy back.
        var configPath = Path.Combine(AppContext.BaseDirectory, "wshell-launch.json");
        var shipped = File.ReadAllText(configPath);
        using var supervisor = new RuntimeSupervisor();
        using var gateway = new WShellGateway(supervisor, new AssistantReleaseInfo("1.0"));
        try
        {
            // The shipped file leaves cozyAdminUrl unset, so the first call must throw with that
            // key in its message.
            var unset = await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.EnsureStartedCozyAdminAsync(CancellationToken.None));
            Assert.Contains("cozyAdminUrl", unset.Message);

            File.WriteAllText(configPath, """{ "cozyAdminUrl": "https://admin.example/shell?tab=1", "wshellDevUrl": "" }""");
            var url = await gateway.EnsureStartedCozyAdminAsync(CancellationToken.None);

            var own = await gateway.EnsureStartedAsync(CancellationToken.None);
            // The gateway's own URL is escaped and appended as a gateway parameter after the
            // existing query, joined with &.
            Assert.Equal("https://admin.example/shell?tab=1&gateway=" + Uri.EscapeDataString(own.ToString()), url.ToString());
            using var http = new HttpClient { BaseAddress = own };
            // CORS preflight: only the configured URL's origin is echoed in
            // Access-Control-Allow-Origin, and any other origin gets no matching header.
            foreach (var (origin, allowed) in new[] { ("https://admin.example", true), ("https://other.example", false) })
            {
                using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/rpc") { Headers = { { "Origin", origin } } };
                var answer = await http.SendAsync(preflight);
                Assert.Equal(allowed, answer.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowedOrigin) && allowedOrigin.Single() == origin);
            }
        }
        finally
        {
            File.WriteAllText(configPath, shipped);
        }
    }

    [Fact]
    public void Release_info_refuses_a_manifest_without_a_version()
    {
        var manifestPath = Path.Combine(AppContext.BaseDirectory, "build-manifest.json");
        var shipped = File.ReadAllText(manifestPath);
        try
        {
            // The shipped manifest carries 0.1.0, and a missing or whitespace-only version must
            // make Load throw.
            Assert.Equal("0.1.0", AssistantReleaseInfo.Load().Version);
            File.WriteAllText(manifestPath, """{ "name": "shell" }""");
            Assert.Throws<InvalidOperationException>(AssistantReleaseInfo.Load);
            File.WriteAllText(manifestPath, """{ "version": " " }""");
            Assert.Throws<InvalidOperationException>(AssistantReleaseInfo.Load);
        }
        finally
        {
            File.WriteAllText(manifestPath, shipped);
        }
    }
}
