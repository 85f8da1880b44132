/*
 * Carries one status report for an update: the current step, a progress fraction, status text, an
 * optional error message, and whether a failure may be retried.
 */
namespace LorraTro.Models;

public class UpdateProgress
{
    public UpdateState State { get; set; }
    public double Progress { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public bool IsRetryable { get; set; }
}

public enum UpdateState
{
    Initializing,
    WaitingForAppExit,
    VerifyingInstaller,
    RunningInstaller,
    VerifyingInstallation,
    StartingApplication,
    VerifyingAppStart,
    Completed,
    Failed
}
