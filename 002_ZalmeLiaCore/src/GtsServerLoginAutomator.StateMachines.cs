/*
 * Runs three asynchronous flows and two lazy window sequences for the GTS automation. The DTC
 * clear flow prepares and authorizes a clear, observes the current result, opens an episode,
 * clicks Clear All DTCs, and then either waits for a declined refresh or for the post-clear Health
 * Check and print. The prompt acceptance flow reads the DTC prompt and accepts it through the
 * workflow scope when one exists. Each async struct records where it is suspended in its state
 * field, parks the pending awaiter in a field, and restores it when MoveNext is called again. The
 * two window sequences hold an automation operation lease while they are being enumerated and
 * release it when the sequence ends, on Dispose, or when an exception is thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private partial struct ClearDtcsAndPrintStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Resumes the DTC clear flow from its state: 0 waits on the destination observation, 1 on
        /// the Clear All DTCs click, 2 on the declined-refresh wait, 3 on the post-clear check and
        /// print; other values start from the beginning. Any step that produces a non-null result
        /// skips every remaining step, and that result is handed to the builder.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            // Suspension sets num to a value of 0 or more, so the finally blocks below test num <
            // 0 to tell completion or failure apart from a pause; while paused, the evidence scope
            // stays open and the ambient episode stays in place.
            int num = state;
            GtsServerLoginAutomator gtsServerLoginAutomator = automator;
            GtsServerLoginResult? result = null;
            try
            {
                DtcClearDestinationObservation? dtcClearDestinationObservation = null;
                // Preparation and episode setup happen only on the first entry or when resuming at
                // state 0; states 1 to 3 already passed them and go straight to the episode block.
                if (num < 1 || num > 3)
                {
                    TaskAwaiter<DtcClearDestinationObservation?> observationAwaiter = default;
                    if (num != 0)
                    {
                        // A non-null value here is a refusal from one of the guards; null means
                        // every guard passed and callbacks.scope was set, which the observation
                        // call on the next line depends on.
                        result = PrepareDtcClear(gtsServerLoginAutomator);
                        if (result == null)
                        {
                            // Reads which result is currently shown for the run directory and
                            // launch target, before anything is clicked.
                            observationAwaiter = gtsServerLoginAutomator.ObserveDtcClearResultAsync(callbacks.scope.Context.RunDirectory, callbacks.launchTarget, null, cancellationToken).GetAwaiter();
                            if (!observationAwaiter.IsCompleted)
                            {
                                // Parks the awaiter in a field and returns; the builder calls
                                // MoveNext again on completion, which takes the else branch below
                                // with state 0.
                                num = (state = 0);
                                pendingObservationAwaiter = observationAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref observationAwaiter, ref this);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Takes back the parked awaiter and marks the machine as running again, so
                        // the finally blocks treat the next exception or completion as final.
                        observationAwaiter = pendingObservationAwaiter;
                        pendingObservationAwaiter = default;
                        num = (state = -1);
                    }

                    if (result == null)
                    {
                        // BeginEpisode refuses when the observation lacks a session binding, a
                        // verified header or a full VIN; otherwise it publishes the episode and
                        // returns null.
                        dtcClearDestinationObservation = observationAwaiter.GetResult();
                        result = BeginEpisode(dtcClearDestinationObservation);
                    }
                }

                if (result == null)
                {
                    // Reached on the first pass after BeginEpisode succeeds, or on resumption at
                    // states 1 to 3; in both cases an episode has been published, so the finally
                    // below has a previous value to restore.
                    try
                    {
                        TaskAwaiter declineAwaiter = default;
                        TaskAwaiter<(bool Found, bool PrintClicked)> printAwaiter = default;
                        // These flags mark both a resumed await and an await that finished
                        // synchronously further down, so both paths share the result handling
                        // after this block.
                        bool awaitingDecline = num == 2;
                        bool awaitingPrint = num == 3;
                        if (awaitingDecline)
                        {
                            declineAwaiter = pendingDeclineAwaiter;
                            pendingDeclineAwaiter = default;
                            num = (state = -1);
                        }
                        else if (awaitingPrint)
                        {
                            printAwaiter = pendingPrintAwaiter;
                            pendingPrintAwaiter = default;
                            num = (state = -1);
                        }
                        else
                        {
                            // Runs for state 1 and for the first pass. The setup steps are skipped
                            // on resumption because their values live in fields.
                            if (num != 1)
                            {
                                // The deadline is kept in a field and shared by the clear, decline
                                // and print waits. For example, with a five-minute timeout started
                                // at 10:00, a clear that finishes at 10:02 leaves the later wait
                                // three minutes.
                                TimeSpan completionTimeout = timeout ?? HealthCheckCompletionTimeout;
                                deadline = DateTimeOffset.Now + completionTimeout;
                                // Only the first pass gets here, right after the observation was
                                // assigned, so the null-forgiving dereference holds; on resumption
                                // the local is null but this line is skipped.
                                evidenceScope = EnterObservationEvidenceScope(dtcClearDestinationObservation!.Response);
                            }

                            TaskAwaiter<bool> clearAwaiter;
                            bool clearClicked;
                            try
                            {
                                if (num != 1)
                                {
                                    // Returns whether Clear All DTCs was found and clicked before
                                    // the shared deadline, going through the workflow step scope
                                    // when there is one.
                                    clearAwaiter = WaitForAndExecuteClearAllDtcsAsync(deadline, gtsServerLoginAutomator.WorkflowStepExecution, callbacks.progress, cancellationToken).GetAwaiter();
                                    if (!clearAwaiter.IsCompleted)
                                    {
                                        num = (state = 1);
                                        pendingClearAwaiter = clearAwaiter;
                                        builder.AwaitUnsafeOnCompleted(ref clearAwaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    clearAwaiter = pendingClearAwaiter;
                                    pendingClearAwaiter = default;
                                    num = (state = -1);
                                }

                                clearClicked = clearAwaiter.GetResult();
                            }
                            finally
                            {
                                // The scope is disposed once the click wait has finished or
                                // failed, but not when suspending at state 1, where num is 1 and
                                // the scope must stay open across the pause.
                                if (num < 0 && evidenceScope != null)
                                {
                                    evidenceScope.Dispose();
                                }
                            }

                            // Dropping the field after disposal keeps a later pass from disposing
                            // the same scope again.
                            evidenceScope = null;
                            // A quarantined action session takes priority over the click outcome,
                            // so the result reports quarantine even when the click succeeded.
                            if (IsSensitiveUiaActionSessionQuarantined())
                            {
                                result = CreateSensitiveUiaActionQuarantineResult(launched: false, callbacks.launchTarget);
                            }
                            else if (!clearClicked)
                            {
                                // The same text is used both as the human-readable reason and as
                                // the nested login result's message.
                                result = BuildResult(false, false, false, "Health Check Result screen was visible, but Clear All DTCs was not found or could not be clicked.", callbacks.launchTarget, LoginAutomationResult.Empty with
                                {
                                    Message = "Health Check Result screen was visible, but Clear All DTCs was not found or could not be clicked."
                                });
                            }
                            else if (!callbacks.episode.RefreshRequested)
                            {
                                // The decline wait reports its outcome through callbacks.episode.Receipt
                                // rather than a return value; it can also throw
                                // DtcClearWaitStoppedException.
                                declineAwaiter = gtsServerLoginAutomator.WaitForDeclinedDtcRefreshAsync(callbacks.episode, callbacks.scope, callbacks.launchTarget, deadline, callbacks.progress, cancellationToken).GetAwaiter();
                                // Parked at state 2. When it completes synchronously, the flag
                                // below sends control to the same handling as a resumption.
                                if (!declineAwaiter.IsCompleted)
                                {
                                    num = (state = 2);
                                    pendingDeclineAwaiter = declineAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref declineAwaiter, ref this);
                                    return;
                                }

                                // Shares the result handling below with the path that resumed at
                                // state 2.
                                awaitingDecline = true;
                            }
                            else
                            {
                                // The print wait gets the post-clear additional-information
                                // choice, whether to confirm clear prompts, whether to print, and
                                // a report file name built from "post-clear" and the run id, plus
                                // callbacks for checking the destination and phase authority.
                                printAwaiter = WaitForAndAcceptHealthCheckCompletionAndPrintAsync(deadline, gtsServerLoginAutomator.WorkflowStepExecution, "post-clear", callbacks.progress, cancellationToken, postClearHealthCheck.AdditionalInformationChoice, dtcClear.ConfirmClearPrompts, postClearHealthCheck.PrintReport, CreateHealthCheckReportFileName("post-clear", gtsServerLoginAutomator.WorkflowStepExecution?.Context.RunId), callbacks.VerifyDestinationAsync, callbacks.ObservePhaseAuthorityAsync).GetAwaiter();
                                if (!printAwaiter.IsCompleted)
                                {
                                    num = (state = 3);
                                    pendingPrintAwaiter = printAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref printAwaiter, ref this);
                                    return;
                                }

                                // Shares the result handling below with the path that resumed at
                                // state 3.
                                awaitingPrint = true;
                            }
                        }

                        if (awaitingDecline)
                        {
                            // GetResult rethrows any failure of the wait, including
                            // DtcClearWaitStoppedException, which the catch below turns into a
                            // result that still records the click.
                            declineAwaiter.GetResult();
                            if (IsSensitiveUiaActionSessionQuarantined())
                            {
                                result = CreateSensitiveUiaActionQuarantineResult(launched: false, callbacks.launchTarget) with
                                {
                                    DtcClearClicked = true,
                                    DtcClearReceipt = callbacks.episode.Receipt
                                };
                            }
                            else
                            {
                                // The receipt's RefreshDeclinedVerified flag picks the reason.
                                // Neither branch repeats the clear, and both report
                                // DtcClearClicked as true.
                                string reason = (callbacks.episode.Receipt.RefreshDeclinedVerified ? "Verified DTC Clear completion and the No refresh response; the existing result remains unrefreshed. No post-clear scan, capture or print was requested." : "DTC Clear refresh decline did not reach a verified same-session destination; preserve for manual review without repeating the clear.");
                                result = new GtsServerLoginResult(false, false, false, reason, callbacks.launchTarget, new Dictionary<string, string>(), DtcClearClicked: true)
                                {
                                    DtcClearReceipt = callbacks.episode.Receipt
                                };
                            }
                        }
                        else if (awaitingPrint)
                        {
                            (bool Found, bool PrintClicked) printOutcome = printAwaiter.GetResult();
                            // Found and PrintClicked are the print wait's own report. Found is
                            // narrowed below before it is recorded as completion accepted.
                            bool item = printOutcome.Found;
                            bool item2 = printOutcome.PrintClicked;
                            if (IsSensitiveUiaActionSessionQuarantined())
                            {
                                result = CreateSensitiveUiaActionQuarantineResult(launched: false, callbacks.launchTarget) with
                                {
                                    DtcClearClicked = true
                                };
                            }
                            else
                            {
                                bool flag = HasVerifiedDtcClearConfirmation(gtsServerLoginAutomator.WorkflowStepExecution);
                                // Completion counts only with a verified clear-confirmation
                                // receipt and a completed post-clear scan. For example, (Found
                                // true, PrintClicked true) with no confirmation receipt gives
                                // HealthCheckCompletionAccepted false while
                                // HealthCheckPrintClicked stays true.
                                item &= flag && callbacks.episode.Receipt.PostClearScanCompleted;
                                // The missing confirmation is checked first. Then an unverified
                                // scan, then print clicked, then print enabled but not clicked,
                                // and finally print disabled by the step configuration.
                                string humanDetail = (!flag ? "Clear All DTCs was clicked, but this run has no verified clear-confirmation receipt. The visible result cannot prove a completed clear; the action will not be repeated automatically." : (item ? (item2 ? "Clicked Clear All DTCs, confirmed the clear, verified the post-clear Health Check result, and printed its report." : (postClearHealthCheck.PrintReport ? "Clicked Clear All DTCs, confirmed the clear and verified the post-clear Health Check result, but did not print before timeout." : "Clicked Clear All DTCs, confirmed the clear and verified the post-clear Health Check result; report printing was disabled for this workflow step.")) : "Clicked Clear All DTCs, but the requested post-clear scan and destination were not verified before the deadline."));
                                result = BuildResult(false, false, false, humanDetail, callbacks.launchTarget, LoginAutomationResult.Empty with
                                {
                                    HealthCheckCompletionAccepted = item,
                                    HealthCheckPrintClicked = item2,
                                    Message = humanDetail
                                }) with
                                {
                                    DtcClearClicked = true,
                                    DtcClearReceipt = callbacks.episode.Receipt
                                };
                            }
                        }
                    }
                    catch (DtcClearWaitStoppedException ex)
                    {
                        // The receipt keeps its recorded facts, but its destination is forced back
                        // to Unverified with no verification time, because the wait stopped before
                        // confirming it.
                        result = new GtsServerLoginResult(false, false, false, ex.Message, callbacks.launchTarget, new Dictionary<string, string>(), DtcClearClicked: true)
                        {
                            DtcClearReceipt = (callbacks.episode.Receipt with
                            {
                                Destination = DtcClearDestination.Unverified,
                                DestinationVerifiedAtUtc = null
                            })
                        };
                    }
                    finally
                    {
                        // The ambient episode is restored only when the block has finished or
                        // thrown; while suspended at states 1 to 3, num is 1 or more and the
                        // episode must stay current.
                        if (num < 0)
                        {
                            CurrentDtcClearEpisode.Value = previousEpisode;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Drops the references to callbacks, release and previous episode before the
                // failure is passed to the awaiting caller; state -2 means finished.
                state = -2;
                callbacks = null;
                gtsRelease = null;
                previousEpisode = null;
                builder.SetException(exception);
                return;
            }

            // The success path clears the same fields as the failure path. Result is non-null here
            // because every branch above assigns it.
            state = -2;
            callbacks = null;
            gtsRelease = null;
            previousEpisode = null;
            builder.SetResult(result!);
        }

        /// <summary>
        /// Checks in order: quarantine, workflow authorization, workflow version, no-refresh on a
        /// real target, supported release, and a no-refresh contract for the release. The first
        /// refusal is returned as the result. Only when all pass is callbacks.scope set and null
        /// returned.
        /// </summary>
        private GtsServerLoginResult? PrepareDtcClear(GtsServerLoginAutomator gtsServerLoginAutomator)
        {
            // Callbacks are created fresh on each run and shared with the waits below, which read
            // launch target, scope, progress and episode from them.
            callbacks = new DtcClearPhaseCallbacks
            {
                automator = automator
            };
            callbacks.progress = progress;
            // With no post-clear Health Check configuration, the post-DTC-clear default is used;
            // normalization then applies to either one.
            HealthCheckStepConfig? healthCheckStepConfig = postClearHealthCheck;
            if (healthCheckStepConfig == null)
            {
                healthCheckStepConfig = HealthCheckStepConfig.CreatePostDtcClearDefault();
            }

            postClearHealthCheck = HealthCheckStepConfig.Normalize(healthCheckStepConfig);
            dtcClear = DtcClearStepConfig.Normalize(dtcClear);
            callbacks.launchTarget = gtsServerLoginAutomator.ResolveConfiguredLaunchTarget();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(launched: false, callbacks.launchTarget);
            }

            // A refusal is also reported as progress, unlike the later guards, which only return a
            // result.
            if (!TryAuthorizeDtcClearWorkflow(gtsServerLoginAutomator.WorkflowStepExecution, dtcClear, out string declineLegacyProtocolReason))
            {
                string humanDetail = "DTC Clear was not started: " + declineLegacyProtocolReason;
                callbacks.progress?.Report(humanDetail);
                return BuildResult(false, false, false, humanDetail, callbacks.launchTarget, LoginAutomationResult.Empty with
                {
                    Message = humanDetail
                });
            }

            // A non-null result from the version check is returned as it is.
            GtsServerLoginResult? gtsServerLoginResult2 = gtsServerLoginAutomator.CheckWorkflowVersion(callbacks.progress);
            if (gtsServerLoginResult2 != null)
            {
                return gtsServerLoginResult2;
            }

            // Declining the post-clear refresh is allowed only against the local mock launch
            // target; for any other target this returns before a release is detected or any write
            // is attempted.
            if (!dtcClear.PostClearHealthCheck && !IsLocalMockLaunchTarget(callbacks.launchTarget))
            {
                return new GtsServerLoginResult(false, false, false, "DTC Clear was not started: declining the post-clear refresh is pending supervised destination promotion for real GTS. No vehicle write was dispatched; use manual review.", callbacks.launchTarget, new Dictionary<string, string> { ["dtcClear.noRefreshPromotionRequired"] = "True" });
            }

            // The mock target takes its release from the simulation setting after normalization;
            // any other target uses the detected installed version.
            gtsRelease = IsLocalMockLaunchTarget(callbacks.launchTarget) ? GtsVersionPolicy.Normalize(gtsServerLoginAutomator.SimulationGtsRelease) : gtsServerLoginAutomator.DetectVersion().Release;
            if (!GtsVersionPolicy.CanExecute(GtsVersionPolicy.Select(gtsRelease)))
            {
                return new GtsServerLoginResult(false, false, false, "DTC Clear was not started: the fixture has no explicitly supported GTS release binding.", callbacks.launchTarget, new Dictionary<string, string>());
            }

            // Reached for a declined refresh only on the mock target. There, the release must map
            // to the Release20260300202 profile or the clear is refused.
            if (!dtcClear.PostClearHealthCheck && GtsVersionPolicy.Select(gtsRelease) != GtsWorkflowProfile.Release20260300202)
            {
                return new GtsServerLoginResult(false, false, false, "DTC Clear was not started: this legacy protocol has no reviewed refresh-decline contract.", callbacks.launchTarget, new Dictionary<string, string>());
            }

            // Setting scope last keeps it null on every refusal path above.
            callbacks.scope = gtsServerLoginAutomator.WorkflowStepExecution;
            return null;
        }

        /// <summary>
        /// Requires a session binding derived from the observed response, a verified header and a
        /// full VIN before an episode exists. It then records a baseline diagnostic entry, saves
        /// the previous ambient episode into previousEpisode and publishes the new one, and the
        /// flow's finally restores the saved value.
        /// </summary>
        private GtsServerLoginResult? BeginEpisode(DtcClearDestinationObservation? dtcClearDestinationObservation)
        {
            // No observation means no binding, so the guard below covers both missing cases.
            DtcClearSessionBinding? dtcClearSessionBinding = ((dtcClearDestinationObservation == null) ? null : DtcClearPhasePolicy.ResultSession(dtcClearDestinationObservation.Response));
            if (dtcClearSessionBinding == null || dtcClearDestinationObservation == null || !dtcClearDestinationObservation.HeaderVerified || !DtcClearPhaseReceipt.IsFullVin(dtcClearDestinationObservation.VehicleVin))
            {
                return new GtsServerLoginResult(false, false, false, "DTC Clear was not started: the current result has no complete exact-session and vehicle identity binding. Preserve it for manual review.", callbacks.launchTarget, new Dictionary<string, string>());
            }

            callbacks.episode = new DtcClearRuntimeEpisode(callbacks.scope.Context.RunId, callbacks.scope.Context.RunDirectory, dtcClear.PostClearHealthCheck, dtcClearSessionBinding, dtcClearDestinationObservation.VehicleVin, gtsRelease, callbacks.launchTarget);
            // The baseline entry captures the receipt, the elapsed time and the observed response
            // before any click, giving later diagnostics a reference point.
            callbacks.episode.Diagnostics.Append(new DtcClearPhaseDiagnosticEntry("autoemate.dtc-clear-phase-observation.v1", callbacks.episode.RunId, DateTimeOffset.UtcNow, callbacks.episode.Elapsed.Elapsed, "baseline", callbacks.episode.Receipt, null, null, dtcClearDestinationObservation.Response, dtcClearDestinationObservation, null, null));
            // Saved so the finally in MoveNext can put back whatever episode was current before
            // this run, which supports nesting.
            previousEpisode = CurrentDtcClearEpisode.Value;
            CurrentDtcClearEpisode.Value = callbacks.episode;
            return null;
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            // Forwards to the builder, which keeps the boxed copy of this struct so suspensions
            // resume the same instance.
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Returns true when a DTC prompt is still, or possibly, in play and false when no prompt was
    /// seen or the acceptance failed outright. With no workflow scope, it accepts the prompt
    /// synchronously and reports whether that step succeeded.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DtcClearPromptAcceptanceStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// 0 means suspended in ExecuteAsync, -1 means running, -2 means finished.
        /// </summary>
        public int state;
        public AsyncTaskMethodBuilder<bool> builder;
        public IProgress<string>? progress;
        public GtsWorkflowStepExecutionScope? workflowStepExecution;
        public CancellationToken cancellationToken;
        /// <summary>
        /// Kept in a field because CompletePromptStep reuses it as the target of a second read, and
        /// the value from the first read must survive a suspension.
        /// </summary>
        private bool promptVisible;
        private TaskAwaiter<GtsWorkflowStepExecutionRecord?> executeAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int num = state;
            bool result;
            try
            {
                TaskAwaiter<GtsWorkflowStepExecutionRecord?> awaiter;
                if (num != 0)
                {
                    // A failed read means the tree changed mid-observation; returning true makes
                    // the caller treat the prompt as pending and read again instead of moving on.
                    if (!TryObserveDtcClearInterimPrompt(out promptVisible))
                    {
                        progress?.Report("The DTC prompt accessibility tree changed during observation; waiting for a fresh read before continuing.");
                        result = true;
                    }
                    else if (!promptVisible)
                    {
                        result = false;
                    }
                    else if (workflowStepExecution == null)
                    {
                        result = AcceptDtcClearPromptStep(progress, cancellationToken).Status == GtsWorkflowStepExecutionStatus.Succeeded;
                    }
                    else
                    {
                        // Runs the AcceptDtcClearPrompts step through the workflow scope. On
                        // suspension, the awaiter is parked and the state set to 0.
                        awaiter = workflowStepExecution.ExecuteAsync(CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts, null, progress, cancellationToken).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (state = 0);
                            executeAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }

                        result = CompletePromptStep(awaiter);
                    }
                }
                else
                {
                    // Resumes at state 0 with the parked awaiter and finishes in the same way as
                    // the synchronous path.
                    awaiter = executeAwaiter;
                    executeAwaiter = default;
                    num = (state = -1);
                    result = CompletePromptStep(awaiter);
                }
            }
            catch (Exception exception)
            {
                state = -2;
                builder.SetException(exception);
                return;
            }

            state = -2;
            builder.SetResult(result);
        }

        /// <summary>
        /// Counts a succeeded step, or a prompt disposition of awaiting-transition or
        /// awaiting-stable-ui, as handled. Otherwise it falls back to a fresh read of the prompt.
        /// </summary>
        private bool CompletePromptStep(TaskAwaiter<GtsWorkflowStepExecutionRecord?> awaiter)
        {
            GtsWorkflowStepExecutionRecord? gtsWorkflowStepExecutionRecord = awaiter.GetResult();
            // Quarantine overrides any step outcome and reports that no prompt acceptance is
            // pending.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            bool flag = gtsWorkflowStepExecutionRecord?.Status == GtsWorkflowStepExecutionStatus.Succeeded;
            if (!flag)
            {
                string? text = gtsWorkflowStepExecutionRecord?.Data.GetValueOrDefault("promptDisposition");
                flag = text == "awaiting-transition" || text == "awaiting-stable-ui";
            }

            // The non-short-circuit | reads promptVisible after the left side. When flag is true,
            // no read happens and the result is true. When the step failed and the fresh read
            // succeeds, the result is the new visibility: prompt gone gives false, prompt still
            // shown gives true. A failed read gives true.
            return (flag || !TryObserveDtcClearInterimPrompt(out promptVisible)) | promptVisible;
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// A lazy sequence of candidate top-level windows. States: 0 not started, -1 idle without
    /// resources, -3 lease held, -4 lease and list enumerator held, 1 after yielding a scoped
    /// window, 2 after yielding a list window, -2 disposed or ready to hand out by GetEnumerator.
    /// </summary>
    private sealed class CandidateTopLevelWindowEnumerable : IEnumerable<AutomationElement>, IEnumerable, IEnumerator<AutomationElement>, IEnumerator, IDisposable
    {
        private int state;

        private AutomationElement current = null!;

        /// <summary>
        /// GetEnumerator reuses this instance only on the creating thread and only while it is in
        /// state -2; otherwise it hands out a fresh copy.
        /// </summary>
        private int initialThreadId;

        /// <summary>
        /// Held from the first successful MoveNext until the sequence ends or is disposed. Every
        /// exit path releases it.
        /// </summary>
        private GtsServerLoginAutomator.GtsAutomationOperationLease? lease;

        private IEnumerator<AutomationElement>? windowEnumerator;

        AutomationElement IEnumerator<AutomationElement>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        public CandidateTopLevelWindowEnumerable(int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Releases the list enumerator in states -4 and 2 and the lease in states -4, -3, 1 and 2.
        /// The lease is released in a finally so it is freed even if disposing the enumerator
        /// throws.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int num = state;
            if (num == -4 || num == -3 || num == 1 || num == 2)
            {
                try
                {
                    if (num == -4 || num == 2)
                    {
                        DisposeWindowEnumerator();
                    }
                }
                finally
                {
                    ReleaseLease();
                }
            }
            lease = null;
            windowEnumerator = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            // Any exception disposes the sequence before rethrowing, so the lease is not left held
            // by an enumeration that failed.
            try
            {
                switch (state)
                {
                    case 0:
                        {
                            state = -1;
                            // When the session is unavailable or no lease can be acquired, the
                            // sequence is empty and holds nothing.
                            if (IsSensitiveUiaActionSessionUnavailable() || !TryAcquireGtsAutomationOperationLease(out var acquiredLease, bindToCurrentContext: true) || acquiredLease == null)
                            {
                                return false;
                            }

                            lease = acquiredLease;
                            state = -3;
                            // Inside a resume-action scope, the sequence has at most one element,
                            // the scoped window; when there is none, the lease is released at
                            // once.
                            if (CurrentGtsResumeActionScope.Value != null)
                            {
                                if (TryGetScopedCandidateWindow(out var scopedWindow) && scopedWindow != null)
                                {
                                    current = scopedWindow;
                                    state = 1;
                                    return true;
                                }

                                ReleaseLease();
                                return false;
                            }

                            IReadOnlyList<AutomationElement> windows;
                            // The cache and lock are shared by every instance, so enumerations
                            // inside the TTL reuse one scan. For example, with a one-second TTL
                            // and a scan 400 ms old, the cached list is returned without scanning
                            // again.
                            lock (CandidateWindowScanLock)
                            {
                                if (DateTimeOffset.Now - _cachedCandidateWindowsAt < CandidateWindowScanTtl)
                                {
                                    windows = _cachedCandidateWindows;
                                }
                                else
                                {
                                    windows = ScanCandidateTopLevelWindows();
                                    _cachedCandidateWindows = windows;
                                    _cachedCandidateWindowsAt = DateTimeOffset.Now;
                                }
                            }

                            windowEnumerator = windows.GetEnumerator();
                            state = -4;
                            break;
                        }

                    // The call after the scoped window ends the sequence and gives back the lease.
                    case 1:
                        state = -3;
                        ReleaseLease();
                        return false;
                    case 2:
                        state = -4;
                        break;
                    default:
                        return false;
                }

                // States -4 and 2 both arrive here to advance the list; state 2 records that a
                // window is being yielded while the lease is still held.
                if (windowEnumerator!.MoveNext())
                {
                    current = windowEnumerator.Current;
                    state = 2;
                    return true;
                }

                // On exhaustion, the enumerator and the lease are released, leaving state -1 so a
                // later Dispose does not free them again.
                DisposeWindowEnumerator();
                windowEnumerator = null;
                ReleaseLease();
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        /// <summary>
        /// Setting state -1 first keeps Dispose from seeing a lease-holding state and releasing the
        /// same lease a second time, since the field itself is not cleared here.
        /// </summary>
        private void ReleaseLease()
        {
            state = -1;
            if (lease != null)
            {
                ((IDisposable)lease).Dispose();
            }
        }

        /// <summary>
        /// Moving to -3 leaves the lease marked as held, so a later Dispose still releases it but
        /// not the enumerator.
        /// </summary>
        private void DisposeWindowEnumerator()
        {
            state = -3;
            if (windowEnumerator != null)
            {
                windowEnumerator.Dispose();
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // The sequence cannot be restarted in place; GetEnumerator gives a new run.
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<AutomationElement> IEnumerable<AutomationElement>.GetEnumerator()
        {
            CandidateTopLevelWindowEnumerable enumerator;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new CandidateTopLevelWindowEnumerable(0);
            }

            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<AutomationElement>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// A lazy sequence of possible GTS session windows for one launch target, found by the
    /// automator while a lease is held. States: 0 not started, -3 lease held, -4 enumerating, 1
    /// after a yield, -1 idle, -2 disposed or ready for GetEnumerator. Unlike the candidate
    /// sequence, it has no cache.
    /// </summary>
    private sealed class GtsSessionWindowEnumerable : IEnumerable<AutomationElement>, IEnumerable, IEnumerator<AutomationElement>, IEnumerator, IDisposable
    {
        private int state;

        private AutomationElement current = null!;

        private int initialThreadId;

        /// <summary>
        /// Set by whoever creates the sequence and copied into any fresh instance that
        /// GetEnumerator hands out.
        /// </summary>
        public GtsServerLoginAutomator automator = null!;

        /// <summary>
        /// Per-enumeration copy, filled from launchTargetArgument in GetEnumerator, so MoveNext
        /// reads it only after enumeration has begun.
        /// </summary>
        private string launchTarget = null!;

        public string launchTargetArgument = null!;

        private GtsServerLoginAutomator.GtsAutomationOperationLease? lease;

        private IEnumerator<AutomationElement>? windowEnumerator;

        AutomationElement IEnumerator<AutomationElement>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        public GtsSessionWindowEnumerable(int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int num = state;
            // States -4 and 1 both hold the list enumerator and the lease; -3 holds only the
            // lease. Any other state has nothing to release.
            if (num == -4 || num == -3 || num == 1)
            {
                try
                {
                    if (num == -4 || num == 1)
                    {
                        DisposeWindowEnumerator();
                    }
                }
                finally
                {
                    ReleaseLease();
                }
            }
            lease = null;
            windowEnumerator = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                GtsServerLoginAutomator gtsServerLoginAutomator = automator;
                switch (state)
                {
                    case 0:
                        {
                            state = -1;
                            // Without a lease, the sequence is empty and nothing is held.
                            if (!TryAcquireGtsAutomationOperationLease(out var acquiredLease, bindToCurrentContext: true) || acquiredLease == null)
                            {
                                return false;
                            }

                            lease = acquiredLease;
                            state = -3;
                            // When the automator cannot list windows for the launch target, the
                            // lease is released and the sequence ends empty.
                            if (!gtsServerLoginAutomator.TryFindPotentialGtsSessionWindows(launchTarget, out var windows))
                            {
                                ReleaseLease();
                                return false;
                            }

                            windowEnumerator = windows.GetEnumerator();
                            state = -4;
                            break;
                        }

                    // Resuming after a yield continues with the same list enumerator.
                    case 1:
                        state = -4;
                        break;
                    default:
                        return false;
                }

                if (windowEnumerator!.MoveNext())
                {
                    current = windowEnumerator.Current;
                    state = 1;
                    return true;
                }

                // Exhaustion releases both resources and leaves state -1, so a later Dispose does
                // nothing more.
                DisposeWindowEnumerator();
                windowEnumerator = null;
                ReleaseLease();
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void ReleaseLease()
        {
            // State -1 keeps a later Dispose from releasing the lease twice.
            state = -1;
            if (lease != null)
            {
                ((IDisposable)lease).Dispose();
            }
        }

        private void DisposeWindowEnumerator()
        {
            // Leaves the lease marked as held so that Dispose still releases it.
            state = -3;
            if (windowEnumerator != null)
            {
                windowEnumerator.Dispose();
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<AutomationElement> IEnumerable<AutomationElement>.GetEnumerator()
        {
            GtsSessionWindowEnumerable enumerator;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                // A fresh instance does not inherit the automator, so it is copied here.
                enumerator = new GtsSessionWindowEnumerable(0);
                enumerator.automator = automator;
            }

            // Both reused and fresh instances take the launch target from the argument field
            // before the first MoveNext reads it.
            enumerator.launchTarget = launchTargetArgument;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<AutomationElement>)this).GetEnumerator();
        }
    }
}
