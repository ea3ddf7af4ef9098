/*
 * Launches, watches and restarts two sibling executables that sit next to the application: a core
 * runtime and an overlay runtime. A component counts as ready once its health method answers over
 * that component's JSON-RPC pipe; after that, core is asked to show the overlay scene. The public
 * start and restart paths and every crash restart each run one at a time behind the `gate`
 * semaphore. Short state changes happen under the `sync` lock, and each change is raised as a
 * fresh snapshot through StatusChanged. A process found already running is attached with Owned
 * false, and only processes this class launched are ever closed or killed; crash restarts are
 * limited per component to three within a sliding 60-second window.
 */
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Shell;

/// <summary>
/// Owns the shell's sibling runtime processes. If AssistantCore or
/// AssistantOverlay is already alive, the shell attaches without taking
/// ownership so a crash does not kill a process it did not create.
/// </summary>
public sealed class RuntimeSupervisor : IDisposable
{
    /// <summary>
    /// Used by TryRegisterCrashRestart. Crashes at t=0s, 10s and 20s are each restarted, but a
    /// fourth at t=30s finds three timestamps inside the window and is refused.
    /// </summary>
    private const int MaxCrashRestarts = 3;
    private static readonly TimeSpan CrashRestartWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Applies only to processes this class owns or launches. An attached external process gets
    /// just 2 seconds to answer.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(8);
    private readonly string baseDirectory = AppContext.BaseDirectory;
    private readonly RuntimeComponent core;
    private readonly RuntimeComponent overlay;
    /// <summary>
    /// Each component has its own pipe client; WaitForRpcReadyAsync picks one by comparing the
    /// component reference with `core`.
    /// </summary>
    private readonly JsonRpcPipeClient coreClient = new(AssistantPipes.Core, TimeSpan.FromSeconds(2));
    private readonly JsonRpcPipeClient overlayClient = new(AssistantPipes.Overlay, TimeSpan.FromSeconds(2));
    /// <summary>
    /// Keeps whole start, restart and crash-restart sequences from overlapping. `sync` cannot stand
    /// in for it because those sequences await while it is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object sync = new();
    /// <summary>
    /// Set while processes are being stopped on purpose, so that OnOwnedProcessExited does not
    /// treat those exits as crashes.
    /// </summary>
    private bool suppressRestarts;
    private bool disposed;
    /// <summary>
    /// Becomes true only after core accepts OverlayShow, and is cleared by every launch, stop,
    /// crash or failure.
    /// </summary>
    private bool sceneSynced;
    /// <summary>
    /// A non-null value makes IsRuntimeReadyLocked false even when both components report running.
    /// </summary>
    private string? lastError;

    public RuntimeSupervisor()
    {
        // Any successful reply to the health method counts as ready; the content of the reply is
        // never inspected.
        core = new RuntimeComponent("Core", "AssistantCore.exe", AssistantMethods.PermissionPending);
        overlay = new RuntimeComponent("Overlay", "AssistantOverlay.exe", AssistantMethods.OverlayGetStatus);
    }

    public event EventHandler<RuntimeStatusSnapshot>? StatusChanged;

    /// <summary>
    /// Builds a new snapshot on every read, taken under the lock so both components are seen in the
    /// same state.
    /// </summary>
    public RuntimeStatusSnapshot Current
    {
        get
        {
            lock (sync)
            {
                return BuildSnapshotLocked();
            }
        }
    }

    public async Task EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (sync)
            {
                // Reuse also requires both processes to be alive. An external process that has
                // died since it was attached still reads "running external", so it fails the
                // liveness check here and the slow path runs.
                if (RuntimeCanBeReusedLocked())
                {
                    return;
                }
            }

            bool shouldSync;
            lock (sync)
            {
                // Captured before the components are touched, so a runtime that was fully ready and
                // synced is not re-synced just because of a liveness recheck. A component started
                // during this call clears sceneSynced, and that still syncs below.
                shouldSync = !IsRuntimeReadyLocked() || !sceneSynced;
            }

            // Core is started before the overlay because the scene sync below is sent through
            // core.
            await EnsureComponentStartedAsync(core, cancellationToken).ConfigureAwait(false);
            await EnsureComponentStartedAsync(overlay, cancellationToken).ConfigureAwait(false);

            if (shouldSync || !sceneSynced)
            {
                await SyncOverlayThroughCoreAsync(cancellationToken).ConfigureAwait(false);
            }

            lock (sync)
            {
                // Clearing this is what lets IsRuntimeReadyLocked report ready again. Any
                // exception earlier in the method skips this and keeps the recorded error.
                lastError = null;
            }
            Publish();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Raised before the stops so the Exited events from these processes are ignored, and
            // lowered again before launching so the new processes are supervised. The finally
            // block lowers it again if a start throws.
            suppressRestarts = true;
            lock (sync)
            {
                sceneSynced = false;
            }
            // The overlay is stopped before core. External processes are not touched and are
            // reattached by the start calls below.
            StopOwnedComponent(overlay);
            StopOwnedComponent(core);
            suppressRestarts = false;

            await EnsureComponentStartedAsync(core, cancellationToken).ConfigureAwait(false);
            await EnsureComponentStartedAsync(overlay, cancellationToken).ConfigureAwait(false);
            await SyncOverlayThroughCoreAsync(cancellationToken).ConfigureAwait(false);

            lock (sync)
            {
                lastError = null;
            }
            Publish();
        }
        finally
        {
            suppressRestarts = false;
            gate.Release();
        }
    }

    /// <summary>
    /// Does not take `gate`, and leaves `suppressRestarts` true. Processes started later by
    /// EnsureStartedAsync are therefore not restarted after a crash until RestartAsync resets the
    /// flag.
    /// </summary>
    public void StopOwnedProcesses()
    {
        suppressRestarts = true;
        lock (sync)
        {
            sceneSynced = false;
        }
        StopOwnedComponent(overlay);
        StopOwnedComponent(core);
        Publish();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before stopping so that exit handlers and any pending crash restart return early.
        disposed = true;
        StopOwnedProcesses();
        gate.Dispose();
    }

    /// <summary>
    /// Three cases, checked in order: a live process owned here is only health-checked; otherwise a
    /// same-named running process is attached as external; otherwise a new process is launched and
    /// then polled.
    /// </summary>
    private async Task EnsureComponentStartedAsync(RuntimeComponent component, CancellationToken cancellationToken)
    {
        if (component.OwnedProcess is { HasExited: false })
        {
            MarkStarting(component, component.OwnedProcess.Id);
            await WaitForRpcReadyAsync(component, StartupTimeout, cancellationToken).ConfigureAwait(false);
            MarkRunning(component, owned: true, component.OwnedProcess.Id);
            return;
        }

        // Returns null when no process with that name runs, which leads to a launch.
        var externalProcessId = FindProcessId(component.ExecutableName, component.ExecutablePath);
        if (externalProcessId is not null)
        {
            MarkStarting(component, externalProcessId);
            await WaitForRpcReadyAsync(component, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            MarkRunning(component, owned: false, externalProcessId);
            return;
        }

        StartOwnedComponent(component);
        await WaitForRpcReadyAsync(component, StartupTimeout, cancellationToken).ConfigureAwait(false);
        MarkRunning(component, owned: true, component.OwnedProcess?.Id);
    }

    private void StartOwnedComponent(RuntimeComponent component)
    {
        var path = component.ExecutablePath;
        // The component is marked failed before throwing so subscribers can see why the start
        // stopped.
        if (!File.Exists(path))
        {
            var message = $"Executable not found: {path}";
            MarkFailed(component, message);
            throw new FileNotFoundException(message, path);
        }

        var startInfo = new ProcessStartInfo(path)
        {
            WorkingDirectory = baseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // EnableRaisingEvents is needed for the Exited event below to fire.
        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        // The handler is attached before Start so that an immediate exit is not missed, and it
        // captures this exact Process so that a late exit of a replaced process can be told apart.
        process.Exited += (_, _) => OnOwnedProcessExited(component, process);

        if (!process.Start())
        {
            var message = $"Failed to start {component.ExecutableName}.";
            MarkFailed(component, message);
            throw new InvalidOperationException(message);
        }

        lock (sync)
        {
            component.OwnedProcess = process;
            component.Owned = true;
            component.ProcessId = process.Id;
            component.State = "starting";
            component.LastError = null;
            // A newly launched process has no scene yet, so a sync is due.
            sceneSynced = false;
        }
        Publish();
    }

    /// <summary>
    /// Repeats the health call with 200 ms pauses until the deadline. With an 8-second timeout, at
    /// most about 40 attempts fit, fewer when calls are slow. Caller cancellation surfaces from
    /// ThrowIfCancellationRequested or Task.Delay, not from the catch below.
    /// </summary>
    private async Task WaitForRpcReadyAsync(RuntimeComponent component, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var client = ReferenceEquals(component, core) ? coreClient : overlayClient;
        var deadline = DateTimeOffset.UtcNow + timeout;
        Exception? lastFailure = null;

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await client.CallAsync(
                    component.HealthMethod,
                    new { Source = "shell-supervisor" },
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or InvalidOperationException)
            {
                // Only the listed exception types lead to a retry; any other type leaves at once
                // without marking the component failed.
                lastFailure = ex;
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }
        }

        // Gives, for example, "Core did not become ready in 8s." followed by the last failure's
        // message.
        var message = $"{component.Name} did not become ready in {timeout.TotalSeconds:0}s.";
        if (lastFailure is not null)
        {
            message += $" {lastFailure.Message}";
        }
        MarkFailed(component, message);
        throw new TimeoutException(message, lastFailure);
    }

    /// <summary>
    /// A failure leaves both components marked running but sets `lastError`, so the runtime reads
    /// as not ready and RuntimeCanBeReusedLocked forces a new attempt next time.
    /// </summary>
    private async Task SyncOverlayThroughCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            await coreClient.CallAsync(
                AssistantMethods.OverlayShow,
                new { Source = "shell-supervisor" },
                cancellationToken).ConfigureAwait(false);
            lock (sync)
            {
                sceneSynced = true;
            }
        }
        catch (Exception ex)
        {
            var message = $"Runtime started, but overlay scene sync failed. {ex.Message}";
            lock (sync)
            {
                lastError = message;
            }
            Publish();
            throw new InvalidOperationException(message, ex);
        }
    }

    private void OnOwnedProcessExited(RuntimeComponent component, Process process)
    {
        // Process raises this event on a thread-pool thread; exits caused by intentional stops or
        // by disposal end here.
        if (disposed || suppressRestarts)
        {
            return;
        }

        lock (sync)
        {
            // StopOwnedComponent and a relaunch both replace OwnedProcess, so an exit of a process
            // that is no longer current is ignored.
            if (!ReferenceEquals(component.OwnedProcess, process))
            {
                return;
            }

            component.OwnedProcess = null;
            component.Owned = false;
            component.ProcessId = null;
            component.State = "stopped";
            component.LastError = $"{component.Name} exited.";
            sceneSynced = false;
            lastError = component.LastError;
        }
        Publish();

        // Runs separately so the event handler returns at once; the restart then waits on `gate`
        // behind any start or restart already in progress.
        _ = Task.Run(async () => await RestartCrashedComponentAsync(component).ConfigureAwait(false));
    }

    private async Task RestartCrashedComponentAsync(RuntimeComponent component)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Once refused, the component stays "failed" until EnsureStartedAsync or RestartAsync
            // starts it again.
            if (!TryRegisterCrashRestart(component))
            {
                var message = $"{component.Name} crashed too often; automatic restart stopped.";
                MarkFailed(component, message);
                lock (sync)
                {
                    lastError = message;
                }
                Publish();
                return;
            }

            lock (sync)
            {
                component.State = "restarting";
                component.LastError = null;
            }
            Publish();

            await Task.Delay(1000).ConfigureAwait(false);
            // A stop or dispose during the pause stands, so nothing is launched that no one stops.
            if (disposed || suppressRestarts)
            {
                return;
            }

            // If a same-named process appeared during the pause, this attaches to it as external
            // instead of launching a new one.
            await EnsureComponentStartedAsync(component, CancellationToken.None).ConfigureAwait(false);
            // The component is always either core or overlay, so every successful crash restart is
            // followed by a scene sync.
            if (ReferenceEquals(component, overlay) || ReferenceEquals(component, core))
            {
                await SyncOverlayThroughCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }

            lock (sync)
            {
                lastError = null;
            }
            Publish();
        }
        catch (Exception ex)
        {
            // Timeouts, launch failures and sync failures all end here and are only recorded,
            // since nothing awaits this task.
            MarkFailed(component, ex.Message);
            lock (sync)
            {
                lastError = ex.Message;
            }
            Publish();
        }
        finally
        {
            // Dispose disposes the gate, so Release is skipped after disposal.
            if (!disposed)
            {
                gate.Release();
            }
        }
    }

    private bool TryRegisterCrashRestart(RuntimeComponent component)
    {
        var now = DateTimeOffset.UtcNow;
        // Timestamps older than 60 seconds are dropped first, so the limit covers only recent
        // crashes.
        component.RestartAttempts.RemoveAll(timestamp => now - timestamp > CrashRestartWindow);
        if (component.RestartAttempts.Count >= MaxCrashRestarts)
        {
            return false;
        }

        component.RestartAttempts.Add(now);
        return true;
    }

    private void StopOwnedComponent(RuntimeComponent component)
    {
        Process? process;
        lock (sync)
        {
            // OwnedProcess is cleared before the process ends, so the exit handler's identity
            // check fails for this process even when `suppressRestarts` is false.
            process = component.OwnedProcess;
            component.OwnedProcess = null;
            component.Owned = false;
            component.ProcessId = null;
            component.State = "stopped";
            sceneSynced = false;
        }

        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                try
                {
                    // Gives the process a chance to close on its own. An
                    // InvalidOperationException, raised for example when the process has already
                    // exited, is ignored.
                    process.CloseMainWindow();
                }
                catch (InvalidOperationException)
                {
                }

                // After 1.5 seconds without exit, the process and its children are killed,
                // followed by a further wait of up to 3 seconds.
                if (!process.WaitForExit(1500) && !process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
        }
        finally
        {
            // The Process handle is released whether or not stopping succeeded.
            process.Dispose();
        }
    }

    /// <summary>
    /// Prefers a process whose main module path equals the expected executable. Otherwise it falls
    /// back to the first process with the same name, even one started from another folder, and
    /// returns null when none exists.
    /// </summary>
    private static int? FindProcessId(string executableName, string executablePath)
    {
        var processName = Path.GetFileNameWithoutExtension(executableName);
        var expectedPath = Path.GetFullPath(executablePath);
        int? firstProcessId = null;

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                // The ID is saved before the path check, because reading MainModule can fail for
                // processes that cannot be inspected, and those are skipped silently.
                firstProcessId ??= process.Id;
                try
                {
                    var actualPath = process.MainModule?.FileName;
                    if (actualPath is not null && string.Equals(Path.GetFullPath(actualPath), expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return process.Id;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
            }
        }

        return firstProcessId;
    }

    private void MarkStarting(RuntimeComponent component, int? processId)
    {
        lock (sync)
        {
            component.State = "starting";
            component.ProcessId = processId;
            // Only the component's own error is cleared; the shared `lastError` stays until a full
            // start succeeds.
            component.LastError = null;
        }
        Publish();
    }

    private void MarkRunning(RuntimeComponent component, bool owned, int? processId)
    {
        lock (sync)
        {
            component.Owned = owned;
            component.ProcessId = processId;
            // Both state strings begin with "running", which is the prefix IsRuntimeReadyLocked
            // checks.
            component.State = owned ? "running owned" : "running external";
            component.LastError = null;
        }
        Publish();
    }

    private void MarkFailed(RuntimeComponent component, string message)
    {
        lock (sync)
        {
            component.State = "failed";
            component.LastError = message;
            sceneSynced = false;
            // Also sets the shared error, which keeps the whole runtime from reading as ready.
            lastError = message;
        }
        Publish();
    }

    private void Publish()
    {
        RuntimeStatusSnapshot snapshot;
        lock (sync)
        {
            snapshot = BuildSnapshotLocked();
        }
        // Raised outside the lock, so handlers do not run while the lock is held.
        StatusChanged?.Invoke(this, snapshot);
    }

    private RuntimeStatusSnapshot BuildSnapshotLocked()
    {
        return new RuntimeStatusSnapshot(
            Snapshot(core),
            Snapshot(overlay),
            IsRuntimeReadyLocked(),
            lastError);
    }

    private bool IsRuntimeReadyLocked()
    {
        // The states "stopped", "starting", "restarting" and "failed" all count as not ready.
        return core.State.StartsWith("running", StringComparison.OrdinalIgnoreCase) &&
               overlay.State.StartsWith("running", StringComparison.OrdinalIgnoreCase) &&
               lastError is null;
    }

    private bool RuntimeCanBeReusedLocked()
    {
        return IsRuntimeReadyLocked() &&
               sceneSynced &&
               ComponentStillAliveLocked(core) &&
               ComponentStillAliveLocked(overlay);
    }

    private static bool ComponentStillAliveLocked(RuntimeComponent component)
    {
        try
        {
            if (component.OwnedProcess is not null)
            {
                return !component.OwnedProcess.HasExited;
            }

            // An attached external process is checked by its ID. GetProcessById throws
            // ArgumentException when no such process exists, and that is caught below as not
            // alive.
            if (component.ProcessId is not { } processId)
            {
                return false;
            }

            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private static RuntimeComponentSnapshot Snapshot(RuntimeComponent component)
    {
        return new RuntimeComponentSnapshot(
            component.Name,
            component.State,
            component.Owned,
            component.ProcessId,
            component.ExecutablePath,
            component.LastError);
    }

    /// <summary>
    /// Mutable per-component state. Its settable fields change only under `sync`, and
    /// RestartAttempts changes only while `gate` is held.
    /// </summary>
    private sealed class RuntimeComponent
    {
        public RuntimeComponent(string name, string executableName, string healthMethod)
        {
            Name = name;
            ExecutableName = executableName;
            // The same base directory that StartOwnedComponent uses as the working directory.
            ExecutablePath = Path.Combine(AppContext.BaseDirectory, executableName);
            HealthMethod = healthMethod;
            State = "stopped";
        }

        public string Name { get; }
        public string ExecutableName { get; }
        public string ExecutablePath { get; }
        public string HealthMethod { get; }
        public Process? OwnedProcess { get; set; }
        public bool Owned { get; set; }
        public int? ProcessId { get; set; }
        public string State { get; set; }
        public string? LastError { get; set; }
        public List<DateTimeOffset> RestartAttempts { get; } = [];
    }
}
