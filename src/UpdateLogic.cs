using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorraTro.Models;
using Serilog;

namespace LorraTro;

/// <summary>
/// One update attempt: waits for the running application to exit, runs the installer, starts the
/// updated application and checks that it keeps running. Each stage is raised through
/// OnProgressChanged, possibly off the UI thread; a failure is raised once as a Failed progress
/// and returns false, and no exception escapes ExecuteUpdateAsync.
/// </summary>
public class UpdateLogic
{
    /// <summary>
    /// How long the started application must keep running before the update counts as done.
    /// </summary>
    private static readonly TimeSpan AppStartCheckDelay = TimeSpan.FromSeconds(3);

    private readonly string _installerPath;
    private readonly string _appPath;
    private readonly int? _originalProcessId;
    private readonly TimeSpan _processWaitTimeout;

    public event Action<UpdateProgress>? OnProgressChanged;

    public UpdateLogic(string installerPath, string appPath, int? originalProcessId, TimeSpan processWaitTimeout)
    {
        _installerPath = installerPath;
        _appPath = appPath;
        _originalProcessId = originalProcessId;
        _processWaitTimeout = processWaitTimeout;
    }

    public async Task<bool> ExecuteUpdateAsync()
    {
        try
        {
            Report(UpdateState.Initializing, 0, "Preparing update...");

            Report(UpdateState.WaitingForAppExit, 0.1, "Waiting for Gartetix to close...");
            if (!await WaitForAppExitAsync())
                return Fail($"Gartetix did not close within {_processWaitTimeout.TotalSeconds:0} seconds. Close it and try again.", true);

            Report(UpdateState.VerifyingInstaller, 0.2, "Verifying installer...");
            if (!File.Exists(_installerPath))
                return Fail("The installer could not be found. Download the update again from Gartetix.", false);

            Report(UpdateState.RunningInstaller, 0.3, "Installing update...");
            using (var installer = StartProcess(_installerPath))
            {
                if (installer == null)
                    return Fail("The installer could not be started.", true);
                await installer.WaitForExitAsync();
                if (installer.ExitCode != 0)
                    return Fail($"The installer failed with exit code {installer.ExitCode}.", true);
            }

            Report(UpdateState.VerifyingInstallation, 0.7, "Verifying installation...");
            if (!File.Exists(_appPath))
                return Fail("Gartetix was not found after the installation.", true);

            Report(UpdateState.StartingApplication, 0.8, "Starting Gartetix...");
            using (var app = StartProcess(_appPath))
            {
                if (app == null)
                    return Fail("Gartetix could not be started.", true);

                Report(UpdateState.VerifyingAppStart, 0.9, "Checking that Gartetix started...");
                await Task.Delay(AppStartCheckDelay);
                if (app.HasExited)
                    return Fail($"Gartetix closed right after starting (exit code {app.ExitCode}).", true);
            }

            Report(UpdateState.Completed, 1, "Update complete");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UPDATE_LOGIC] Unexpected error during update");
            return Fail($"An unexpected error occurred: {ex.Message}", true);
        }
    }

    /// <summary>
    /// True once the original process has exited, or when there is no such process; false when it
    /// is still running after the wait timeout.
    /// </summary>
    private async Task<bool> WaitForAppExitAsync()
    {
        if (_originalProcessId is not int processId)
            return true;

        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            Log.Information($"[UPDATE_LOGIC] Process {processId} is not running");
            return true;
        }

        using (process)
        {
            using var timeout = new CancellationTokenSource(_processWaitTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return process.HasExited;
            }
        }
    }

    /// <summary>
    /// Starts the file through the shell, so that an installer can ask for elevation; null when it
    /// could not be started.
    /// </summary>
    private static Process? StartProcess(string path)
    {
        try
        {
            return Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            Log.Error(ex, $"[UPDATE_LOGIC] Failed to start {path}");
            return null;
        }
    }

    private void Report(UpdateState state, double progress, string statusMessage)
    {
        Log.Information($"[UPDATE_LOGIC] {state}: {statusMessage}");
        OnProgressChanged?.Invoke(new UpdateProgress { State = state, Progress = progress, StatusMessage = statusMessage });
    }

    private bool Fail(string errorMessage, bool isRetryable)
    {
        Log.Error($"[UPDATE_LOGIC] Update failed: {errorMessage} (Retryable: {isRetryable})");
        OnProgressChanged?.Invoke(new UpdateProgress
        {
            State = UpdateState.Failed,
            StatusMessage = errorMessage,
            ErrorMessage = errorMessage,
            IsRetryable = isRetryable
        });
        return false;
    }
}
