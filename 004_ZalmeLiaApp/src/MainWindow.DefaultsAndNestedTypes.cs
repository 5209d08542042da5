/*
 * Supplies MainWindow's fixed defaults (update and license check intervals, vehicle pick lists,
 * the built-in scan cards and a voltage staleness limit), a progress reporter for module
 * snapshots, and nested types for scan cards and workflow steps. The scan card record pairs
 * display text and a glyph with a kind and an optional custom workflow. The nested executor routes
 * structured Health Check capture steps back into the window's own capture method.
 */
using System.Media;
using System.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using ZalmeLia.Core.VehicleExploration;
using QRCoder;
using Velopack;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(6);
    private static readonly IReadOnlyList<string> VehicleMakeChoices = ["Selrozo", "Lexus"];
    /// <summary>
    /// Computed once at type initialization, newest first, and runs one year past the current one;
    /// e.g. in 2025 the count is 2025 - 2010 + 2 = 17, giving "2026" down to "2010".
    /// </summary>
    private static IReadOnlyList<string> VehicleYearChoices { get; } = Enumerable.Range(2010, DateTime.Now.Year - 2010 + 2).Select(year => year.ToString()).Reverse().ToList();
    private static readonly IReadOnlyList<ScanCardInfo> DefaultScanCards =
    [
        new("health-check", "Health Check", "Essential systems health overview.", "\uEB51", ScanCardKind.HealthCheckAutomation),
        new("health-check-dtc-clear", "Health Check / DTC Clear", "Print, clear DTCs, then print post-clear results.", "\uE7BA", ScanCardKind.HealthCheckDtcClear),
        new("vehicle-exploration", "Vehicle Exploration Preview", "Simulation only: a technician report from the synthetic fixture.", "\uE721", ScanCardKind.VehicleExplorationPreview)
    ];
    private static readonly TimeSpan VoltageStaleAfter = TimeSpan.FromSeconds(30);

    private void ReportModuleSnapshotProgress(string message)
    {
        AppendWorkflowLine("MODULE SNAPSHOT", message);
        StepText.Text = message;
        // Each report adds 8 points but stops at 92, so 80 becomes 88, 88 becomes 92, and further
        // reports leave it at 92.
        RunProgressBar.Value = Math.Min(92, RunProgressBar.Value + 8);
    }

    /// <summary>
    /// Workflow defaults to null, and the three built-in DefaultScanCards leave it null.
    /// </summary>
    private sealed record ScanCardInfo(string Id, string Name, string Description, string Glyph, ScanCardKind Kind, CustomWorkflow? Workflow = null);

    /// <summary>
    /// Takes only structured Health Check capture steps and hands them to the owning window's capture, passing
    /// the optional "phase" option, or null when it is absent.
    /// </summary>
    private sealed class StructuredHealthCheckCaptureStepExecutor(MainWindow owner) : IGtsWorkflowStepExecutor
    {
        public bool CanExecute(CustomWorkflowExecutableStep executableStep)
            => executableStep.Kind == CustomWorkflowExecutableStepKind.CaptureStructuredHealthCheckData;
        public Task<GtsWorkflowStepExecutionOutcome> ExecuteAsync(CustomWorkflowExecutableStep executableStep, GtsWorkflowStepExecutionContext context, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
            => owner.CaptureHealthCheckScanDataAsync(
                context.RunId,
                context.RunDirectory,
                executableStep.Options.TryGetValue("phase", out var phase) ? phase : null,
                cancellationToken);
    }
}
