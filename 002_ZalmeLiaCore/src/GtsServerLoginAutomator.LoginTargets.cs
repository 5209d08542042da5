using System.Diagnostics;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Browser windows whose location is a confirmed sign-in origin for the configured target, so
    /// credentials never go to another browser window.
    /// </summary>
    private IReadOnlyList<AutomationElement> FindConfirmedSelrozoLoginBrowserWindows()
    {
        var simulationTarget = IsLocalMockLaunchTarget(ResolveConfiguredLaunchTarget());
        var windows = new List<AutomationElement>();
        foreach (var window in FindCandidateTopLevelWindows())
        {
            try
            {
                using var process = Process.GetProcessById(window.Current.ProcessId);
                if (IsBrowserProcess(process.ProcessName)
                    && ContainsConfirmedSelrozoLoginOrigin(window, simulationTarget))
                {
                    windows.Add(window);
                }
            }
            catch
            {
                // A window whose process is gone is not a sign-in window.
            }
        }

        return windows;
    }

    private AutomationElement? FindSelrozoLoginBrowserWindow()
        => FindConfirmedSelrozoLoginBrowserWindows().FirstOrDefault();

    /// <summary>
    /// The Server Login control in a browser window showing the configured GTS session origin,
    /// bound to that window's identity. With an expected identity only that exact window is
    /// searched.
    /// </summary>
    private static BoundServerLoginTarget? FindServerLoginElement(
        string launchTarget,
        GtsBrowserWindowIdentity? expectedWindowIdentity)
    {
        var simulationTarget = IsLocalMockLaunchTarget(launchTarget);
        foreach (var window in FindCandidateTopLevelWindows())
        {
            try
            {
                using var process = Process.GetProcessById(window.Current.ProcessId);
                if (!IsBrowserProcess(process.ProcessName)
                    || !TryCreateBrowserWindowIdentity(window, out var identity)
                    || (expectedWindowIdentity is not null && identity != expectedWindowIdentity)
                    || !ContainsConfirmedConfiguredGtsSessionOrigin(window, simulationTarget))
                {
                    continue;
                }

                var element = FindExactNameFast(window, "Server Login")
                              ?? FindElementByNameContains(window, "Server Login", true);
                if (element is not null)
                {
                    return new BoundServerLoginTarget(identity, element);
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return null;
    }

    /// <summary>A writable edit named for the VIN, else the first writable edit of the wizard.</summary>
    private static AutomationElement? FindVehicleVinEditable(AutomationElement window)
        => FindEditableByNameContains(window, "VIN")
           ?? FindEditableByNameContains(window, string.Empty);

    /// <summary>
    /// Clicks the sign-in form's submit control in a confirmed sign-in window, most specific match
    /// first.
    /// </summary>
    private bool TryClickLoginSubmitAction()
    {
        foreach (var window in FindConfirmedSelrozoLoginBrowserWindows())
        {
            var submit = FindByAutomationId(window, "loginButton_0")
                         ?? FindVisibleActionByExactName(window, "Log In")
                         ?? FindVisibleActionByExactName(window, "Sign In")
                         ?? FindVisibleActionByExactName(window, "Submit")
                         ?? FindVisibleActionByExactName(window, "Next")
                         ?? FindVisibleActionByExactName(window, "Continue");
            if (submit is not null && TryInvokeOrClick(submit))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Submits the form the way a browser does, with Enter in its password (or username) field.
    /// Refused during a scoped resume, where a global keystroke could reach another window.
    /// </summary>
    private bool TryClickBrowserLoginSubmitFallback()
    {
        if (!GtsResumeActionScopePolicy.CanUseGlobalLoginKeystroke(CurrentGtsResumeActionScope.Value is not null))
        {
            return false;
        }

        var window = FindSelrozoLoginBrowserWindow();
        var field = FindPasswordField() ?? FindUsernameField();
        return window is not null
               && field is not null
               && TryBringWindowToForeground(window)
               && TrySetFocusWithDeadline(field)
               && PressKey(VK_RETURN);
    }
}
