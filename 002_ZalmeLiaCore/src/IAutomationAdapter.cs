namespace ZalmeLia.Core;

/// <summary>The steps the workflow engine asks of the GTS+ application during a scan run.</summary>
public interface IAutomationAdapter
{
    Task<AutomationAttachResult> LaunchOrAttachAsync(SelrozoEnvironmentSnapshot environment, CancellationToken cancellationToken = default);

    Task<BrowserObservation> ObserveAsync(CancellationToken cancellationToken = default);

    Task<AutomationActionResult> StartHealthCheckAsync(CancellationToken cancellationToken = default);

    Task<AutomationActionResult> CaptureReportsAsync(string runDirectory, CancellationToken cancellationToken = default);

    Task<AutomationActionResult> ClearDtcsAsync(CancellationToken cancellationToken = default);
}
