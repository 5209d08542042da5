/*
 * Decides what to launch for the diagnostic app, refuses to start on unsupported GTS releases, and
 * launches the browser only after a fresh out-of-process desktop snapshot shows no existing
 * session. Everything that needs a target calls ResolveConfiguredLaunchTarget, so
 * LaunchTargetOverride decides between the local mock and the real local GTS. After a CDP sign-in
 * attempt, its flags and evidence are folded into the UI Automation resume or verify result by
 * OR-ing each step flag. Helpers locate node.exe and the mock-gts server script, poll the DevTools
 * endpoint, and stop matching mock server processes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Loopback debugging port of the browser this automator launches; the voltage reader tries it
    /// first.
    /// </summary>
    private const int GtsBrowserDebugPort = 9224;

    /// <summary>Minimum time each simulated screen stays visible, in milliseconds (query text).</summary>
    private const string LocalMockSimulationMinVisibleWaitMs = "1500";

    /// <summary>
    /// Returned by ResolveConfiguredLaunchTarget only when no override or desktop shortcut exists
    /// and something is listening on port 50005.
    /// </summary>
    private const string RealLocalGtsFallbackUrl = "https://127.0.0.1:50005/GetResource/gts/GTSMain.html";

    /// <summary>
    /// Index 0 of AutomationBrowserProfileNames is the mock browser profile and index 1 the real
    /// GTS profile, so that array needs at least two entries.
    /// </summary>
    private static string MockBrowserProfileName => AutomationBrowserProfileNames[0];

    private static string RealGtsBrowserProfileName => AutomationBrowserProfileNames[1];

    /// <summary>When set, launched and resumed instead of the desktop shortcut (the demo simulator).</summary>
    public string? LaunchTargetOverride { get; set; }

    /// <summary>How long a caller waits after relaunching the diagnostic app before retrying.</summary>
    public TimeSpan LaunchDelay { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True when the last resume confirmed the vehicle connection without a VIN or low-voltage
    /// wizard in the way.
    /// </summary>
    public bool LastReadyForWorkflowWasConfirmed { get; private set; }

    /// <summary>
    /// The override, else the first diagnostic shortcut on the user's or the shared desktop, else
    /// the local GTS page when its server is listening; null when none exists.
    /// </summary>
    public string? ResolveConfiguredLaunchTarget()
    {
        // A whitespace-only override counts as unset, so resolution falls through to the desktop
        // shortcuts.
        if (!string.IsNullOrWhiteSpace(LaunchTargetOverride))
        {
            return LaunchTargetOverride;
        }

        // The user's desktop is searched before the shared desktop, and within each folder
        // ShortcutNames order decides, so the first existing match wins.
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
        {
            var desktop = Environment.GetFolderPath(folder);
            // GetFolderPath can return an empty string when the folder is not available, so that
            // folder is skipped.
            if (string.IsNullOrEmpty(desktop))
            {
                continue;
            }

            foreach (var name in ShortcutNames)
            {
                var shortcut = Path.Combine(desktop, name);
                if (File.Exists(shortcut))
                {
                    return shortcut;
                }
            }
        }

        // The port check only runs when no shortcut was found; with nothing listening the result
        // is null.
        return IsPortListening(50005) ? RealLocalGtsFallbackUrl : null;
    }

    /// <summary>
    /// Null when the installed GTS release has a supported workflow (or the target is the demo
    /// simulator, which carries its own release); otherwise a refusal that started nothing.
    /// </summary>
    private GtsServerLoginResult? CheckWorkflowVersion(IProgress<string>? progress)
    {
        // Mock targets skip version detection entirely, because the simulator carries its own
        // release.
        var launchTarget = ResolveConfiguredLaunchTarget();
        if (launchTarget is not null && IsLocalMockLaunchTarget(launchTarget))
        {
            return null;
        }

        var detection = DetectVersion();
        if (GtsVersionPolicy.CanExecute(detection.Profile))
        {
            return null;
        }

        // The refusal message and the evidence record the detected release, the profile and its
        // source; a missing release is shown as "version unknown" in the message and as an empty
        // string in evidence.
        var message = $"GTS+ {detection.Release ?? "version unknown"}: {GtsVersionPolicy.Describe(detection.Profile)}. No automation was started.";
        progress?.Report(message);
        // All three leading flags are false because nothing was started; a null target is stored
        // as an empty string.
        return new GtsServerLoginResult(
            false,
            false,
            false,
            message,
            launchTarget ?? string.Empty,
            new Dictionary<string, string>
            {
                ["gtsVersion.release"] = detection.Release ?? string.Empty,
                ["gtsVersion.profile"] = detection.Profile.ToString(),
                ["gtsVersion.source"] = detection.Source
            });
    }

    /// <summary>
    /// Re-resolves the launch target on every read, so it repeats the desktop and port checks each
    /// time and follows a changed LaunchTargetOverride.
    /// </summary>
    private GtsObservationTargetEnvironment ExpectedAutomationTargetEnvironment
        => ResolveConfiguredLaunchTarget() is { } launchTarget && IsLocalMockLaunchTarget(launchTarget)
            ? GtsObservationTargetEnvironment.LocalMock
            : GtsObservationTargetEnvironment.RealLocalGts;

    /// <summary>
    /// One read-only snapshot of the desktop taken by the observation probe in its own process,
    /// bounded by the caller's deadline and the probe timeout.
    /// </summary>
    private async Task<GtsObservationProbeRunResult> ObserveDesktopOutOfProcessAsync(
        string? launchTarget,
        DateTimeOffset deadline,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A deadline already in the past returns TimedOut without starting the probe process.
        var remaining = deadline - DateTimeOffset.Now;
        if (remaining <= TimeSpan.Zero)
        {
            return new GtsObservationProbeRunResult(
                GtsObservationProbeRunDisposition.TimedOut,
                "The observation deadline passed before the probe was started.");
        }

        var localMock = launchTarget is not null && IsLocalMockLaunchTarget(launchTarget);
        VerifiedObservationProbeDeployment? deployment = null;
        // The existence check and the deployment creation run under
        // ObservationProbeDeploymentGate, so concurrent callers do not interleave them.
        lock (ObservationProbeDeploymentGate)
        {
            if (File.Exists(GtsObservationProbeProcess.DefaultExecutablePath))
            {
                deployment = new VerifiedObservationProbeDeployment(GtsObservationProbeProcess.DefaultExecutablePath);
            }
        }

        if (deployment is null)
        {
            return new GtsObservationProbeRunResult(
                GtsObservationProbeRunDisposition.StartFailed,
                $"The observation probe is not deployed at {GtsObservationProbeProcess.DefaultExecutablePath}.");
        }

        // The deployment is disposed once the probe run finishes or throws.
        using (deployment)
        {
            // The mock target gets port 35005 and the real target 50005, matching the environment
            // passed alongside. The probe timeout is the smaller of the time left and
            // GtsObservationProbeTimeout; for example, 2 s left against a longer probe timeout
            // gives 2 s.
            return await ObservationProbeCoordinator.RunAsync(
                deployment.ExecutablePath,
                localMock ? GtsObservationTargetEnvironment.LocalMock : GtsObservationTargetEnvironment.RealLocalGts,
                localMock ? 35005 : 50005,
                remaining < GtsObservationProbeTimeout ? remaining : GtsObservationProbeTimeout,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The final launch gate: a fresh isolated snapshot must show no session before the browser
    /// starts. Null means the browser was launched; an existing session comes back as a handoff
    /// result, every other outcome as a result that launched nothing.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryLaunchConfiguredTargetAfterObservedGateAsync(
        string launchTarget,
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A quarantined UI Automation session stops the gate before any probe runs.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(false, launchTarget);
        }

        // The gate snapshot has its own shorter limit: if the overall deadline is 60 s away and
        // ExistingSessionRecognitionTimeout is 10 s, the probe gets about 10 s.
        var gate = await ObserveDesktopOutOfProcessAsync(
            launchTarget,
            Min(deadline, DateTimeOffset.Now + ExistingSessionRecognitionTimeout),
            cancellationToken).ConfigureAwait(false);
        // With no response, the null-propagated count compares as false. This check comes before
        // the disposition check, so any response that reports an unreadable browser page preserves
        // the state rather than reporting a probe failure.
        if (gate.Response?.ContentProviderUnavailable.Count > 0)
        {
            return CreateContentProviderUnavailablePreserveResult(
                launchTarget,
                null,
                "The final launch gate saw a browser whose page content could not be read; no browser was launched");
        }

        if (gate.Disposition != GtsObservationProbeRunDisposition.Completed || gate.Response is null)
        {
            return CreateObservationProbeFailureResult(gate, launchTarget, launched: false);
        }

        // Either a visible diagnostic window or a loader status counts as an existing session and
        // is handed off, so a second browser is never started next to it.
        if (gate.Response.Windows.Count > 0 || gate.Response.LoaderStatus is not null)
        {
            return CreateObservedLaunchGateSessionHandoffResult(
                gate.Response,
                launchTarget,
                "The final launch gate found an existing diagnostic session; no second browser was launched.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The guard passed in makes LaunchConfiguredTarget stop before starting the browser once
        // cancellation has been requested.
        if (!LaunchConfiguredTarget(
                launchTarget,
                gate.Response,
                () => !cancellationToken.IsCancellationRequested))
        {
            // A cancelled launch throws instead of returning a result. Quarantine is checked again
            // because it can have been set during the launch attempt.
            cancellationToken.ThrowIfCancellationRequested();
            return IsSensitiveUiaActionSessionQuarantined()
                ? CreateSensitiveUiaActionQuarantineResult(false, launchTarget)
                : new GtsServerLoginResult(
                    false,
                    false,
                    false,
                    "The launch gate snapshot was incomplete or the browser could not be started; nothing was launched.",
                    launchTarget,
                    CreateObservationEvidence(gate.Response));
        }

        // Null tells the caller the browser was started and the flow continues.
        progress?.Report("Launched the diagnostic browser after a clean isolated launch-gate snapshot.");
        return null;
    }

    /// <summary>Time left until the deadline, never negative, so a resume does not extend it.</summary>
    private static TimeSpan? RemainingAutomationTimeout(DateTimeOffset deadline)
    {
        // For example, a deadline 3 s ahead gives 3 s, and one already passed gives zero, so the
        // resume never receives a negative timeout.
        var remaining = deadline - DateTimeOffset.Now;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Continues through the UI Automation resume within what is left of the CDP deadline, and
    /// keeps what the CDP sign-in already did.
    /// </summary>
    private async Task<GtsServerLoginResult> ResumeAfterCdpAttemptAsync(
        CdpLoginResult? cdpResult,
        string reason,
        string launchTarget,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        DateTimeOffset deadline,
        CancellationToken cancellationToken,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget)
    {
        progress?.Report(reason);
        // The reset preflight is closed before the resume, so the resume does not run it again for
        // this run.
        CloseExistingSessionResetPreflightForActiveRun();
        var resumed = await ResumeCurrentAutomationCoreAsync(
            loginInput,
            progress,
            RemainingAutomationTimeout(deadline),
            cancellationToken,
            finalLaunchGateHandoffBudget).ConfigureAwait(false);
        // The copy uses ordinal keys, and the handoff reason overwrites any key of the same name
        // in the resume evidence.
        var evidence = new Dictionary<string, string>(resumed.Evidence, StringComparer.Ordinal)
        {
            ["cdpLogin.handoffReason"] = reason
        };
        if (cdpResult is not null)
        {
            evidence["cdpLogin.finalScreen"] = cdpResult.FinalScreen.ToString();
            evidence["cdpLogin.requiresUser"] = cdpResult.RequiresUser.ToString();
        }

        // Launched is forced true because the browser was already started for the CDP attempt.
        // Each step flag is true if either the resume or the CDP sign-in reached that step, and a
        // null CDP result contributes nothing. The reason is put in front of the resume message.
        return resumed with
        {
            Launched = true,
            ServerLoginClicked = resumed.ServerLoginClicked || cdpResult?.ServerLoginClicked == true,
            CredentialsSubmitted = resumed.CredentialsSubmitted || cdpResult?.CredentialsSubmitted == true,
            MfaRequired = resumed.MfaRequired || cdpResult?.ReachedMfaCodeEntry == true,
            Message = reason + " " + resumed.Message,
            Evidence = new ReadOnlyDictionary<string, string>(evidence)
        };
    }

    /// <summary>The UI Automation check is the base; what CDP sign-in and post-login did is added.</summary>
    private static GtsServerLoginResult MergeCdpAndResumeResults(
        CdpLoginResult? cdpResult,
        CdpPostLoginResult postLoginResult,
        GtsServerLoginResult uiaVerifyResult,
        string launchTarget,
        string message)
    {
        // The two post-login keys are always added; the CDP login screen is added only when a CDP
        // result exists.
        var evidence = new Dictionary<string, string>(uiaVerifyResult.Evidence, StringComparer.Ordinal)
        {
            ["cdpPostLogin.finalScreen"] = postLoginResult.FinalScreen.ToString(),
            ["cdpPostLogin.requiresUiaResume"] = postLoginResult.RequiresUiAResume.ToString()
        };
        if (cdpResult is not null)
        {
            evidence["cdpLogin.finalScreen"] = cdpResult.FinalScreen.ToString();
        }

        // Each step flag is an OR of the UI Automation check and the CDP sign-in or post-login
        // result, so a step done by either side is kept. The message reads caller message, then
        // post-login message, then verify message.
        return uiaVerifyResult with
        {
            Launched = true,
            ServerLoginClicked = uiaVerifyResult.ServerLoginClicked || cdpResult?.ServerLoginClicked == true,
            CredentialsSubmitted = uiaVerifyResult.CredentialsSubmitted || cdpResult?.CredentialsSubmitted == true,
            MfaRequired = uiaVerifyResult.MfaRequired || cdpResult?.ReachedMfaCodeEntry == true,
            LicenseCautionAccepted = uiaVerifyResult.LicenseCautionAccepted || postLoginResult.LicenseCautionAccepted,
            ConnectToVehicleClicked = uiaVerifyResult.ConnectToVehicleClicked || postLoginResult.ConnectToVehicleClicked,
            HealthCheckClicked = uiaVerifyResult.HealthCheckClicked || postLoginResult.HealthCheckClicked,
            HealthCheckCompletionAccepted = uiaVerifyResult.HealthCheckCompletionAccepted || postLoginResult.HealthCheckCompletionAccepted,
            Message = $"{message} {postLoginResult.Message} {uiaVerifyResult.Message}",
            LaunchTarget = launchTarget,
            Evidence = new ReadOnlyDictionary<string, string>(evidence)
        };
    }

    /// <summary>The first node.exe on PATH, then the default install, then node.exe by name.</summary>
    private static string ResolveNodeExecutable()
    {
        // Empty PATH entries are dropped and surrounding quotes are trimmed, so a quoted directory
        // still matches; the first directory holding node.exe wins.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Path.Combine(directory.Trim('"'), "node.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var installed = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "nodejs",
            "node.exe");
        // The bare name is the last resort and leaves the lookup to whatever starts the process.
        return File.Exists(installed) ? installed : "node.exe";
    }

    /// <summary>Polls the browser's DevTools version endpoint until it answers or the deadline passes.</summary>
    private static async Task<bool> WaitForCdpEndpointAsync(
        int port,
        DateTimeOffset deadline,
        CancellationToken cancellationToken)
    {
        using var http = new HttpClient();
        var endpoint = new Uri($"http://127.0.0.1:{port}/json/version");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = deadline - DateTimeOffset.Now;
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Each request waits at most 1 s, or only the time left when that is under 1 s;
                // for example, 400 ms left gives a 400 ms attempt. Once the deadline has passed,
                // the attempt gets the full second again.
                attempt.CancelAfter(remaining > TimeSpan.Zero && remaining < TimeSpan.FromSeconds(1)
                    ? remaining
                    : TimeSpan.FromSeconds(1));
                try
                {
                    // Any success status counts as ready; other status codes, connection failures
                    // and per-attempt timeouts fall through to the deadline check and retry.
                    using var response = await http.GetAsync(endpoint, attempt.Token).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }

            // The deadline is checked after each attempt, so at least one request is always made
            // even with a past deadline.
            if (DateTimeOffset.Now >= deadline)
            {
                return false;
            }

            // A 250 ms pause between attempts; caller cancellation during the pause throws rather
            // than returning false.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The mock-gts/server.js folder next to the app or in one of its parent folders.</summary>
    private static bool TryLocateMockGtsServerScript(out string serverDirectory)
    {
        // Walks from the app's base directory up to the drive root; the first ancestor holding
        // mock-gts/server.js wins.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "mock-gts");
            if (File.Exists(Path.Combine(candidate, "server.js")))
            {
                serverDirectory = candidate;
                return true;
            }
        }

        // The out value is empty on failure, so callers must check the return value.
        serverDirectory = string.Empty;
        return false;
    }

    /// <summary>
    /// Stops only node processes whose command line is exactly this mock server on this port.
    /// </summary>
    private static void StopRepoMockGtsServerProcesses(
        string serverScript,
        int port,
        Func<bool>? finalMutationGuard)
    {
        try
        {
            // Only node.exe processes are queried. Any exception from the query or from a kill is
            // swallowed, so stopping is best-effort and never reaches the caller.
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'node.exe'");
            using var processes = searcher.Get();
            foreach (ManagementBaseObject row in processes)
            {
                using (row)
                {
                    var processId = Convert.ToInt32(row["ProcessId"]);
                    // Rows without a readable command line, or with one that is not exactly this
                    // script and port, are left running.
                    if (row["CommandLine"] is not string commandLine ||
                        !HasExactMockGtsServerCommandLine(commandLine, serverScript, port))
                    {
                        continue;
                    }

                    // The kill runs only through the sensitive-action wrapper. The final guard is
                    // evaluated just before each kill, so a guard that turns false stops later
                    // kills.
                    TryRunMutationWhenSensitiveUiaAvailable(() =>
                    {
                        if (finalMutationGuard?.Invoke() == false)
                        {
                            return false;
                        }

                        using var process = Process.GetProcessById(processId);
                        // The whole process tree is killed, so child processes started by the mock
                        // server go with it.
                        process.Kill(entireProcessTree: true);
                        return true;
                    });
                }
            }
        }
        catch
        {
        }
    }
}
