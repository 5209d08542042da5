/*
 * Walks a bound GTS browser window from a known screen back to the Health Check result, one
 * observed step at a time. Each pass observes the screen and checks that the window binding and
 * VIN still match. It then maps the screen to a single navigation action, prepares it, and
 * executes it only when the prepared precondition still matches and both allow decisions hold. The
 * method returns the receipts of the executed steps, which is an empty list if Health Check is
 * already showing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Returns an already-observed Module Snapshot surface to GTS Health Check without
/// clicking Cancel. Every transition uses the same exact prepare/execute authority.
/// </summary>
public static class GtsModuleSnapshotNavigation
{
    public static async Task<IReadOnlyList<GtsModuleSnapshotNavigationReceipt>> ReturnToHealthCheckAsync(
        IGtsModuleSnapshotPilotSession session,
        GtsModuleSnapshotPilotWindowBinding binding,
        string fullVin,
        string controllerId,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentException.ThrowIfNullOrWhiteSpace(fullVin);
        var receipts = new List<GtsModuleSnapshotNavigationReceipt>();
        // Each pass makes one observation and, unless it returns, executes exactly one action, so
        // at most five observations occur.
        for (var transition = 0; transition < 5; transition++)
        {
            var observation = await session.ObserveAsync(binding, controllerName, evidenceDirectory, cancellationToken);
            // Records compare by value, so any change in process, start time, handle or name
            // aborts the loop before anything is clicked.
            if (observation.Binding != binding || observation.ObservedFullVin != fullVin)
            {
                throw new InvalidOperationException(
                    "Module return navigation lost its exact browser or vehicle binding.");
            }
            if (observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult) return receipts;
            GtsModuleSnapshotPilotActionKind action;
            switch (observation.Screen)
            {
                // All four of these screens reach Health Check through the hamburger menu first.
                case GtsModuleSnapshotPilotScreen.ConnectedMainMenu:
                case GtsModuleSnapshotPilotScreen.SystemSelect:
                case GtsModuleSnapshotPilotScreen.ControllerDtc:
                case GtsModuleSnapshotPilotScreen.ControllerLiveData:
                    action = GtsModuleSnapshotPilotActionKind.OpenHamburger;
                    break;
                case GtsModuleSnapshotPilotScreen.HamburgerMenu:
                    action = GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu;
                    break;
                case GtsModuleSnapshotPilotScreen.HealthCheckPreviousResultPrompt:
                    action = GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck;
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Module return needs a known navigation surface; observed {observation.Screen}: {observation.Message}");
            }
            // Each action may run only once per return. For example, if OpenHamburger ran and the
            // next observation is still SystemSelect, this throws instead of opening the menu
            // again.
            if (receipts.Any(receipt => receipt.Prepared.Action == action))
            {
                throw new InvalidOperationException(
                    $"Module return did not advance after {action}; duplicate navigation was refused.");
            }
            var prepared = await session.PrepareActionAsync(
                action, binding, controllerName, 1, evidenceDirectory, cancellationToken);
            // Repeats the binding and VIN check on the state captured at prepare time, since the
            // screen may have changed after the observation above.
            if (prepared.Precondition.Binding != binding ||
                prepared.Precondition.ObservedFullVin != fullVin ||
                !prepared.ExactContract.IsAllowed ||
                !prepared.SemanticDecision.IsAllowed)
            {
                throw new InvalidOperationException($"Module return contract changed or was denied for {action}.");
            }
            var execution = await session.ExecutePreparedActionAsync(
                prepared, controllerId, controllerName, null, null, evidenceDirectory, cancellationToken);
            // A receipt is added only after execution returns; an exception from execution
            // propagates without one.
            receipts.Add(new GtsModuleSnapshotNavigationReceipt(prepared, execution));
        }
        // This is reached only when five passes end without observing the Health Check result.
        throw new TimeoutException("Module return exhausted its bounded navigation transitions.");
    }
}
