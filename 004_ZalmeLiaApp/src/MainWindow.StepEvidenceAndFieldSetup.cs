/*
 * Records automation step evidence and forwards OTP requests to paired phones through the relays.
 * Step evidence capture writes a log entry on success or on failure, and it reports the outcome
 * through an optional callback instead of throwing.
 */
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using VelopackApp = Velopack.VelopackApp;

namespace ZalmeLia.App;

public partial class MainWindow
{
    private async Task RecordStepEvidenceAsync(
        AutomationEvidenceRecorder recorder,
        string stepId,
        string phase,
        string message,
        Dictionary<string, string> dataSnapshot,
        bool captureUiSnapshot,
        int maxUiElementsPerWindow,
        bool captureScreenshot,
        Action<bool>? completed = null)
    {
        try
        {
            // The UI snapshot delegate is passed only when it is requested and the UIA automation
            // session is still available. Otherwise null is passed.
            var evidence = await recorder.CaptureAsync(
                stepId,
                phase,
                message,
                dataSnapshot,
                captureUiSnapshot && !_gtsServerLoginAutomator.IsUiaAutomationSessionUnavailable
                    ? () => _gtsServerLoginAutomator.CaptureUiSnapshot(maxUiElementsPerWindow)
                    : null,
                captureScreenshot: captureScreenshot);
            await AppendGtsLoginLogAsync(new
            {
                kind = "step-evidence",
                timestamp = DateTimeOffset.Now,
                sequence = evidence.Sequence,
                step_id = evidence.StepId,
                phase = evidence.Phase,
                artifacts = evidence.Artifacts,
                capture_errors = evidence.CaptureErrors
            });
            // This reports true only after both the capture and the log write succeed. If logging
            // throws, the catch block reports false instead.
            completed?.Invoke(true);
        }
        catch (Exception ex)
        {
            // The callback fires before the error log is written, so it runs even if that write
            // throws.
            completed?.Invoke(false);
            await AppendGtsLoginLogAsync(new
            {
                kind = "step-evidence-error",
                timestamp = DateTimeOffset.Now,
                step_id = stepId,
                phase = phase,
                error = ex.Message
            });
        }
    }

    /// <summary>
    /// Sends the OTP request to every paired phone through the relays.
    /// </summary>
    private async Task SendRemoteOtpRequestAsync(RelayOtpRequest request)
    {
        await SafeRelaySendAsync(c => c.SendOtpRequestAsync(request));
        // The message is chosen after the relay send: texted codes get a preparation notice, and
        // any other channel gets a waiting notice.
        AppendWorkflowLine("REMOTE", request.Channel == MfaCodeChannel.PhoneText
            ? "Preparing paired phones for a texted OTP code."
            : "Waiting on an OTP code; notified paired phones.");
    }
}
