/*
 * Exercises UpdateLogic end to end, using /bin/sh scripts in a per-test temporary directory in
 * place of the installer and the application. RunAsync runs one update and collects every progress
 * event in order. AssertFailedAt checks the event sequence for a failure. Dispose kills anything
 * still running, including the started application, and then deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using LorraTro.Models;
using Xunit;

namespace LorraTro.Tests;

/// <summary>
/// Runs UpdateLogic against small shell scripts that stand in for the installer and the application.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class UpdateLogicTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory and
    /// scripts.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lorratro-").FullName;
    private readonly List<Process> _processes = new();

    private string InstallerPath => Path.Combine(_dir, "installer.sh");
    private string AppPath => Path.Combine(_dir, "app.sh");
    /// <summary>
    /// The new application script writes this file so that Dispose can kill a process that
    /// UpdateLogic started and the test holds no handle to.
    /// </summary>
    private string AppPidPath => Path.Combine(_dir, "app.pid");

    [Fact]
    public async Task WholeUpdateWaitsForTheAppThenInstallsAndStartsTheNewOne()
    {
        var runningApp = Start("sleep", "0.5");
        // exec makes the recorded pid the long-running sleep itself, which outlives the
        // three-second start check.
        var newApp = Script("app.new", $"echo $$ > '{AppPidPath}'\nexec sleep 30");
        // The installer copies the new application into AppPath, so the installation check passes
        // only if the installer really ran.
        Script("installer.sh", $"cp '{newApp}' '{AppPath}'");
        var appExitedBeforeInstall = false;

        // Records whether the old application had already exited at the moment installer
        // verification began.
        var (result, events) = await RunAsync(runningApp.Id, TimeSpan.FromSeconds(10),
            p => appExitedBeforeInstall |= p.State == UpdateState.VerifyingInstaller && runningApp.HasExited);

        Assert.True(result);
        Assert.True(appExitedBeforeInstall);
        Assert.Equal(Enum.GetValues<UpdateState>().Where(s => s != UpdateState.Failed), events.Select(e => e.State));
        // Progress must rise strictly at each step, for example 0, 0.1, 0.2 and so on up to 1.
        Assert.All(events.Zip(events.Skip(1)), pair => Assert.True(pair.Second.Progress > pair.First.Progress));
        Assert.Equal(1, events[^1].Progress);
        Assert.True(File.Exists(AppPidPath));
    }

    [Fact]
    public async Task MissingInstallerFailsWithoutRetry()
    {
        // No script is written, so the installer file is missing; no pid is given, so the wait is
        // skipped.
        var (result, events) = await RunAsync();

        AssertFailedAt(result, events, UpdateState.VerifyingInstaller, isRetryable: false);
    }

    [Fact]
    public async Task InstallerExitingNonZeroFailsWithItsExitCode()
    {
        Script("installer.sh", "exit 3");

        var (result, events) = await RunAsync();

        AssertFailedAt(result, events, UpdateState.RunningInstaller, isRetryable: true);
        Assert.Contains("3", events[^1].ErrorMessage);
    }

    [Fact]
    public async Task AppStillRunningAfterTheTimeoutFails()
    {
        var runningApp = Start("sleep", "30");
        Script("installer.sh", "exit 0");

        var (result, events) = await RunAsync(runningApp.Id, TimeSpan.FromSeconds(1));

        AssertFailedAt(result, events, UpdateState.WaitingForAppExit, isRetryable: true);
        Assert.False(runningApp.HasExited);
    }

    [Fact]
    public async Task AppExitingAtOnceFailsTheStartCheck()
    {
        Script("installer.sh", "exit 0");
        // The application exits at once, so HasExited is true after the start check delay.
        Script("app.sh", "exit 0");

        var (result, events) = await RunAsync();

        AssertFailedAt(result, events, UpdateState.VerifyingAppStart, isRetryable: true);
    }

    /// <summary>
    /// Every stage up to the failed one ran in order, then exactly one Failed event, and nothing after.
    /// </summary>
    private static void AssertFailedAt(bool result, List<UpdateProgress> events, UpdateState failedStage, bool isRetryable)
    {
        Assert.False(result);
        // Expects every stage whose enum value is at most failedStage, in value order, followed by
        // Failed.
        var expected = Enum.GetValues<UpdateState>().TakeWhile(s => s <= failedStage).Append(UpdateState.Failed);
        Assert.Equal(expected, events.Select(e => e.State));
        Assert.Equal(isRetryable, events[^1].IsRetryable);
        Assert.False(string.IsNullOrWhiteSpace(events[^1].ErrorMessage));
    }

    private async Task<(bool Result, List<UpdateProgress> Events)> RunAsync(
        int? processId = null, TimeSpan? timeout = null, Action<UpdateProgress>? onProgress = null)
    {
        var events = new List<UpdateProgress>();
        var logic = new UpdateLogic(InstallerPath, AppPath, processId, timeout ?? TimeSpan.FromSeconds(5));
        logic.OnProgressChanged += events.Add;
        if (onProgress != null)
            logic.OnProgressChanged += onProgress;
        return (await logic.ExecuteUpdateAsync(), events);
    }

    private string Script(string name, string body)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, $"#!/bin/sh\n{body}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private Process Start(string fileName, string arguments)
    {
        var process = Process.Start(fileName, arguments);
        _processes.Add(process);
        return process;
    }

    public void Dispose()
    {
        // The pid file exists only if the new application script ran.
        if (File.Exists(AppPidPath))
            _processes.Add(Process.GetProcessById(int.Parse(File.ReadAllText(AppPidPath))));
        foreach (var process in _processes)
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
        Directory.Delete(_dir, recursive: true);
    }
}
