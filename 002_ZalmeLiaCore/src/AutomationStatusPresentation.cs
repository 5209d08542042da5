
/*
 * Tracks the status text for an automation run. Begin marks a run as active. While it runs,
 * ObserveLog copies each log line's status and message into Status and Detail. End clears the flag
 * and sets a summary chosen by the outcome.
 */
namespace ZalmeLia.Core;

public sealed class AutomationStatusPresentation
{
    public bool IsRunning { get; private set; }
    public string Status { get; private set; } = "Idle";
    public string Detail { get; private set; } = "No active automation.";
    public string BackgroundStatus { get; private set; } = string.Empty;

    public void Begin()
    {
        IsRunning = true;
        Status = "Automation running";
        Detail = "Starting workflow.";
    }

    public void ObserveLog(string prefix, string status, string message)
    {
        // SYNC lines only update BackgroundStatus, even when no run is active, and never change
        // Status or Detail.
        if (prefix.Equals("SYNC", StringComparison.OrdinalIgnoreCase))
        {
            BackgroundStatus = "Background sync: " + message;
            return;
        }
        // Other lines are ignored between runs, so Status and Detail keep End's summary until
        // Begin is called again.
        if (!IsRunning)
        {
            return;
        }
        if (prefix.Equals("UPDATE", StringComparison.OrdinalIgnoreCase)
            || prefix.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Status = status;
        Detail = message;
    }

    public void End(WorkflowRunStatus outcome)
    {
        IsRunning = false;
        Status = "Automation ended";

        // Any outcome not matched here gets the failed text.
        Detail = outcome switch
        {
            WorkflowRunStatus.Completed => "Completed. Captured results are available in History.",
            WorkflowRunStatus.Partial => "Partial. Review the flagged items in History.",
            WorkflowRunStatus.Cancelled => "Cancelled. Saved results remain available in History.",
            WorkflowRunStatus.WaitingForUser => "Needs attention. Review the run in History before continuing.",
            _ => "Failed. Review the run details in History."
        };
    }
}
