/*
 * Drives a browser print preview through UI Automation until a Health Check PDF is saved, then
 * checks that file on disk. TryCompletePrintPreviewToHealthCheckPdf finds the preview window and
 * makes Microsoft Print to PDF the destination. It then prefers "Print using system dialog"
 * followed by the native Windows Print button, and falls back to the preview's own Print button.
 * WaitForHealthCheckPdfAsync then polls the report path and, when allowed, fills the "Save Print
 * Output As" dialog and confirms an overwrite. A file counts only when it exists, is non-empty,
 * starts with %PDF, was written no earlier than one second before printing began, and keeps its
 * length across two reads 250 ms apart; each polling loop gives up once
 * IsSensitiveUiaActionSessionQuarantined reports true.
 */
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Builds a case-insensitive snapshot of one print step: the workflow phase, the report file's
    /// on-disk status and the print session flags. The last write time is written in round-trip "o"
    /// format, or as an empty string when there is none. Stage timings are serialized to a JSON
    /// string, so the whole map stays string-to-string.
    /// </summary>
    private static Dictionary<string, string> CreateHealthCheckPrintStepData(
        string workflowPhase,
        string reportFileName,
        string reportPath,
        HealthCheckPrintSessionState printSession)
    {
        // Passing DateTimeOffset.MinValue turns off the freshness cutoff, so status describes the
        // file whatever its age. The bool result is discarded; when the file is absent or its path
        // cannot be inspected, status keeps HealthCheckPdfFileStatus.Missing.
        IsCurrentNonEmptyPdf(reportPath, DateTimeOffset.MinValue, out var status);
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["phase"] = workflowPhase,
            ["reportFileName"] = reportFileName,
            ["reportPath"] = reportPath,
            ["reportExists"] = status.Exists.ToString(),
            ["reportLengthBytes"] = status.LengthBytes.ToString(),
            ["reportLastWriteUtc"] = status.LastWriteTimeUtc?.ToString("o") ?? string.Empty,
            ["reportHasPdfHeader"] = status.HasPdfHeader.ToString(),
            ["resultPrintClicked"] = printSession.ResultPrintClicked.ToString(),
            ["printPreviewObserved"] = printSession.PrintPreviewObserved.ToString(),
            ["nativePrintSubmitted"] = printSession.NativePrintSubmitted.ToString(),
            ["saveDialogDriven"] = printSession.SaveDialogDriven.ToString(),
            ["printStageElapsedMs"] = System.Text.Json.JsonSerializer.Serialize(printSession.StageElapsedMilliseconds),
            ["ignoredNativeDialogBeforePrint"] = printSession.IgnoredNativeDialogBeforePrint.ToString(),
            ["driver"] = HealthCheckPrintExecutorDriver,
            ["desktopLockRequired"] = true.ToString()
        };

        return data;
    }

    /// <summary>
    /// True when some top-level window holds a destination control and enabled, on-screen Print and
    /// Cancel buttons; both out values are discarded.
    /// </summary>
    private static bool IsPrintPreviewVisible()
    {
        return TryFindPrintPreviewWindow(out _, out _);
    }

    /// <summary>
    /// Returns true only after a Print click was issued on one of the two paths. observeStage
    /// receives "previewReady" and then "printerSelected" as each gate passes. The helpers called
    /// below run their own window search again rather than reuse the elements found here.
    /// </summary>
    private static bool TryCompletePrintPreviewToHealthCheckPdf(IProgress<string>? progress, Action<string>? observeStage = null)
    {
        if (!TryFindPrintPreviewWindow(out var window, out var printerButton))
        {
            progress?.Report("Waiting for the print preview controls to become ready.");
            return false;
        }
        observeStage?.Invoke("previewReady");

        if (!TryEnsureMicrosoftPrintToPdfSelected(progress))
        {
            return false;
        }
        observeStage?.Invoke("printerSelected");

        // The system-dialog path is tried first. Once that dialog has been opened, a false result
        // is final: the code does not fall back to the preview's Print button.
        if (TryClickPrintPreviewSystemDialog(progress))
        {
            // The native dialog appears asynchronously, so its Print button is polled every 250 ms
            // for up to 10 seconds.
            var deadline = DateTimeOffset.Now.AddSeconds(10);
            while (DateTimeOffset.Now < deadline)
            {
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                if (TryClickWindowsPrintDialogPrint(progress))
                {
                    return true;
                }

                Thread.Sleep(250);
            }

            progress?.Report("Opened the Windows system print dialog, but the native Print button was not found.");
            return false;
        }

        // This point is reached only when the system-dialog button was missing or could not be
        // clicked.
        progress?.Report("Detected print preview, but Print using system dialog was not found; trying browser preview Print.");
        if (!TryClickPrintPreviewPrint(progress))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans the descendants of each candidate top-level window. A window qualifies only when all
    /// three are found inside that same window: a destination control, an enabled on-screen Print
    /// button and an enabled on-screen Cancel button. The flags are reset for each window, so
    /// matches spread across two windows never combine. When several destination candidates appear,
    /// the last one in traversal order wins.
    /// </summary>
    private static bool TryFindPrintPreviewWindow(out AutomationElement? window, out AutomationElement? destinationControl)
    {
        window = null;
        destinationControl = null;
        foreach (var candidateWindow in FindCandidateTopLevelWindows())
        {
            var hasPrintButton = false;
            var hasCancelButton = false;
            AutomationElement? foundDestination = null;
            foreach (var element in FindDescendants(candidateWindow))
            {
                try
                {
                    var name = element.Current.Name;
                    var controlType = element.Current.ControlType;

                    // A destination button is recognized by a name that begins with "Printer " and
                    // has a trailing space, so a button named just "Printer" does not match.
                    if (controlType == ControlType.Button
                        && name.StartsWith("Printer ", StringComparison.OrdinalIgnoreCase)
                        && element.Current.IsEnabled
                        && !element.Current.IsOffscreen)
                    {
                        foundDestination = element;
                    }

                    // Chromium's newer print surface can expose the destination as a ComboBox
                    // without repeating Destination inside its Automation name. The surrounding
                    // Printer group and success-button sibling group keep this from becoming a
                    // generic matcher that could select an unrelated printer combo.
                    if (controlType == ControlType.ComboBox
                        && element.Current.IsEnabled
                        && !element.Current.IsOffscreen)
                    {
                        // Example: an unnamed ComboBox whose parent is a Group named "Printer" is
                        // accepted. The same ComboBox under a Group named "Pages", or a ComboBox
                        // named "Copies", is rejected. The parent is looked up twice, once for its
                        // type and once for its name.
                        var isLabeledDestination = name.Equals("Destination", StringComparison.OrdinalIgnoreCase)
                            || (string.IsNullOrEmpty(name)
                                && IsGroupedPrintDestinationControl(
                                    controlType.ProgrammaticName,
                                    name,
                                    System.Windows.Automation.TreeWalker.ControlViewWalker.GetParent(element)?.Current.ControlType.ProgrammaticName,
                                    System.Windows.Automation.TreeWalker.ControlViewWalker.GetParent(element)?.Current.Name));
                        if (isLabeledDestination)
                        {
                            foundDestination = element;
                        }
                    }

                    if (controlType == ControlType.Button
                        && name.Equals("Print", StringComparison.OrdinalIgnoreCase)
                        && element.Current.IsEnabled
                        && !element.Current.IsOffscreen)
                    {
                        hasPrintButton = true;
                    }

                    if (controlType == ControlType.Button
                        && name.Equals("Cancel", StringComparison.OrdinalIgnoreCase)
                        && element.Current.IsEnabled
                        && !element.Current.IsOffscreen)
                    {
                        hasCancelButton = true;
                    }
                }
                catch
                {
                    // UIA elements can disappear or deny offscreen state while Chromium is updating.
                }
            }

            // All three signals are required together, so a window holding only a Print button,
            // such as an unrelated dialog, is not taken for the preview.
            if (foundDestination is not null && hasPrintButton && hasCancelButton)
            {
                window = candidateWindow;
                destinationControl = foundDestination;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A pure string predicate over UIA ProgrammaticName values, so it can be exercised without a
    /// live automation tree. All four conditions must hold. A null name counts as empty, the
    /// control types must match exactly, and the parent name is compared ignoring case.
    /// </summary>
    internal static bool IsGroupedPrintDestinationControl(
        string? controlType,
        string? name,
        string? parentControlType,
        string? parentName)
    {
        return controlType == "ControlType.ComboBox"
            && string.IsNullOrEmpty(name)
            && parentControlType == "ControlType.Group"
            && string.Equals(parentName, "Printer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches for the preview again on each call. If the destination's Name or Value already
    /// contains "Microsoft Print to PDF", nothing is clicked. Otherwise it opens the dropdown and
    /// polls up to 5 seconds, every 250 ms, for the option. Only the first matching option gets a
    /// single selection attempt: if that attempt fails, the method returns false without retrying.
    /// </summary>
    private static bool TryEnsureMicrosoftPrintToPdfSelected(IProgress<string>? progress)
    {
        if (!TryFindPrintPreviewWindow(out var window, out var destinationControl) || window is null || destinationControl is null)
        {
            return false;
        }

        try
        {
            // A failure while reading the current destination is not fatal; control falls through
            // to opening the dropdown.
            if (ElementNameOrValueContains(destinationControl, "Microsoft Print to PDF"))
            {
                return true;
            }
        }
        catch
        {
            // Continue with interaction attempts.
        }

        if (!TryInvokeOrForegroundClick(destinationControl, window, true, progress, "Detected print preview, but could not bring it to the foreground.", GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Detected print preview, but could not open the printer dropdown.");
            return false;
        }

        var deadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < deadline)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            // The option is searched for across all candidate windows, not just the preview window
            // found above.
            var option = FindPrintDestination("Microsoft Print to PDF");
            if (option is not null)
            {
                if (TrySelectOrClick(option))
                {
                    progress?.Report("Selected Microsoft Print to PDF in the print preview.");
                    // After a successful selection the method waits 750 ms before returning, so
                    // the caller's next step runs after that pause.
                    Thread.Sleep(750);
                    return true;
                }

                progress?.Report("Found Microsoft Print to PDF in the print preview, but could not select it.");
                return false;
            }

            Thread.Sleep(250);
        }

        progress?.Report("Microsoft Print to PDF was not found in the print preview printer list.");
        return false;
    }

    /// <summary>
    /// Returns the first element, across all candidate top-level windows, that is enabled and
    /// on-screen, whose name contains the text ignoring case, and that is a ListItem or supports
    /// SelectionItem or Invoke. The match is a substring match, so a longer entry that includes the
    /// text also matches.
    /// </summary>
    private static AutomationElement? FindPrintDestination(string destinationName)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            foreach (var element in FindDescendants(window))
            {
                try
                {
                    if (!element.Current.Name.Contains(destinationName, StringComparison.OrdinalIgnoreCase)
                        || !element.Current.IsEnabled
                        || element.Current.IsOffscreen)
                    {
                        continue;
                    }

                    if (element.Current.ControlType == ControlType.ListItem
                        || element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out _)
                        || element.TryGetCurrentPattern(InvokePattern.Pattern, out _))
                    {
                        return element;
                    }
                }
                catch
                {
                    // Ignore transient dropdown elements.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Selection through SelectionItem is tried first; invoke or click is used only when that
    /// fails.
    /// </summary>
    private static bool TrySelectOrClick(AutomationElement element)
    {
        if (TrySelectWithDeadline(element))
        {
            return true;
        }

        return TryInvokeOrClick(element, true, null, GtsSensitiveActionSafety.Conservative);
    }

    /// <summary>
    /// Returns false without any progress message when the preview or its system-dialog button is
    /// missing. The caller reads that as the cue to use the preview's Print button instead.
    /// </summary>
    private static bool TryClickPrintPreviewSystemDialog(IProgress<string>? progress)
    {
        if (!TryFindPrintPreviewWindow(out var window, out _) || window is null)
        {
            return false;
        }

        var systemDialogButton = FindPrintPreviewSystemDialogButton(window);
        if (systemDialogButton is null)
        {
            return false;
        }

        if (TryInvokeOrForegroundClick(systemDialogButton, window, true, progress, "Detected print preview, but could not bring it to the foreground.", GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Opened the Windows system print dialog from browser print preview.");
            return true;
        }

        progress?.Report("Detected print preview, but could not click Print using system dialog.");
        return false;
    }

    /// <summary>
    /// Returns the first enabled, on-screen Button whose name contains "Print using system dialog",
    /// ignoring case.
    /// </summary>
    private static AutomationElement? FindPrintPreviewSystemDialogButton(AutomationElement window)
    {
        foreach (var element in FindDescendants(window))
        {
            try
            {
                if (element.Current.ControlType == ControlType.Button
                    && element.Current.Name.Contains("Print using system dialog", StringComparison.OrdinalIgnoreCase)
                    && element.Current.IsEnabled
                    && !element.Current.IsOffscreen)
                {
                    return element;
                }
            }
            catch
            {
                // Ignore transient UIA elements.
            }
        }

        return null;
    }

    /// <summary>
    /// After a successful click the method waits 500 ms before reporting success.
    /// </summary>
    private static bool TryClickWindowsPrintDialogPrint(IProgress<string>? progress)
    {
        if (!TryFindWindowsPrintDialogPrintButton(out var window, out var printButton)
            || window is null
            || printButton is null)
        {
            return false;
        }

        if (TryInvokeOrForegroundClick(printButton, window, true, progress, "Detected Windows system print dialog, but could not bring it to the foreground.", GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Clicked Print in the Windows system print dialog.");
            Thread.Sleep(500);
            return true;
        }

        progress?.Report("Detected Windows system print dialog, but could not click Print.");
        return false;
    }

    /// <summary>
    /// A window qualifies when ContainsWindowsPrintDialog accepts it. Inside it, a Button with
    /// AutomationId "PrintButton" is preferred over one named exactly "Print". A qualifying window
    /// that has no button is skipped and the search moves on.
    /// </summary>
    private static bool TryFindWindowsPrintDialogPrintButton(out AutomationElement? window, out AutomationElement? printButton)
    {
        window = null;
        printButton = null;
        foreach (var candidateWindow in FindCandidateTopLevelWindows())
        {
            try
            {
                if (!ContainsWindowsPrintDialog(candidateWindow))
                {
                    continue;
                }

                var candidateButton = FindButtonByAutomationId(candidateWindow, "PrintButton")
                    ?? FindButtonByExactName(candidateWindow, "Print");
                if (candidateButton is not null)
                {
                    window = candidateWindow;
                    printButton = candidateButton;
                    return true;
                }
            }
            catch
            {
                // Ignore transient UIA element changes.
            }
        }

        return false;
    }

    /// <summary>
    /// The root's own name is checked first: it passes when it contains "Microsoft Edge - Print" or
    /// equals "Windows Print". Otherwise any descendant Window named exactly "Windows Print"
    /// qualifies.
    /// </summary>
    private static bool ContainsWindowsPrintDialog(AutomationElement root)
    {
        try
        {
            var name = root.Current.Name;
            if (name.Contains("Microsoft Edge - Print", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Windows Print", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Fall through to descendant inspection.
        }

        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.ControlType == ControlType.Window
                    && element.Current.Name.Equals("Windows Print", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore transient UIA elements.
            }
        }

        return false;
    }

    /// <summary>
    /// Matches on control type, AutomationId ignoring case, and enabled state; unlike the other
    /// finders here, it does not check IsOffscreen.
    /// </summary>
    private static AutomationElement? FindButtonByAutomationId(AutomationElement root, string automationId)
    {
        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.ControlType == ControlType.Button
                    && element.Current.AutomationId.Equals(automationId, StringComparison.OrdinalIgnoreCase)
                    && element.Current.IsEnabled)
                {
                    return element;
                }
            }
            catch
            {
                // Ignore transient UIA elements.
            }
        }

        return null;
    }

    /// <summary>
    /// The fallback path, used when the system-dialog route could not be started. It clicks the
    /// Print button chosen by FindPrintPreviewPrintButton.
    /// </summary>
    private static bool TryClickPrintPreviewPrint(IProgress<string>? progress)
    {
        if (!TryFindPrintPreviewWindow(out var window, out _) || window is null)
        {
            return false;
        }

        var printButton = FindPrintPreviewPrintButton(window);
        if (printButton is null)
        {
            progress?.Report("Detected print preview, but the lower-left Print button was not found.");
            return false;
        }

        if (TryInvokeOrForegroundClick(printButton, window, true, progress, "Detected print preview, but could not bring it to the foreground.", GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Clicked Print in the print preview.");
            return true;
        }

        progress?.Report("Detected print preview, but could not click Print.");
        return false;
    }

    /// <summary>
    /// Picks the preview's footer Print button. First it collects enabled, on-screen Print and
    /// Cancel buttons with usable bounds. Then it pairs each Cancel with a Print on the same row
    /// and to its left. Example: Cancel at Top 600, Left 900. A Print at Top 605, Right 890, Left
    /// 800 qualifies. A Print at Top 590, Right 905 also qualifies, since 905 is at most 908; the
    /// one with the larger Left wins. A Print at Top 640 fails the 24-pixel row check.
    /// </summary>
    private static AutomationElement? FindPrintPreviewPrintButton(AutomationElement window)
    {
        var candidates = new List<AutomationElement>();
        var cancelCandidates = new List<AutomationElement>();
        foreach (var element in FindDescendants(window))
        {
            try
            {
                if (element.Current.ControlType != ControlType.Button
                    || !element.Current.IsEnabled
                    || element.Current.IsOffscreen
                    || !HasUsableBoundingRectangle(element))
                {
                    continue;
                }

                // A null AutomationId is treated as empty so the prefix check cannot throw.
                var automationId = element.Current.AutomationId ?? string.Empty;
                // Buttons with this AutomationId prefix are left out of both the Print and Cancel
                // lists.
                if (automationId.StartsWith("v_c_health_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var name = element.Current.Name;
                if (name.Equals("Print", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(element);
                }
                else if (name.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    cancelCandidates.Add(element);
                }
            }
            catch
            {
                // Ignore transient UIA elements.
            }
        }

        // Cancel buttons are tried from the lowest on screen (largest Top) upward, so the bottom
        // footer wins when more than one row exists.
        foreach (var cancel in cancelCandidates.OrderByDescending(candidate => candidate.Current.BoundingRectangle.Top))
        {
            var cancelRect = cancel.Current.BoundingRectangle;
            var printOnSameFooter = candidates
                .Where(candidate =>
                {
                    var rect = candidate.Current.BoundingRectangle;
                    return Math.Abs(rect.Top - cancelRect.Top) <= 24
                        && rect.Right <= cancelRect.Left + 8;
                })
                .OrderByDescending(candidate => candidate.Current.BoundingRectangle.Left)
                .FirstOrDefault();

            if (printOnSameFooter is not null)
            {
                return printOnSameFooter;
            }
        }

        // When no Cancel has a Print beside it, the lowest Print is used, and the rightmost one
        // breaks ties; the result is null when no Print was collected.
        return candidates
            .OrderByDescending(candidate => candidate.Current.BoundingRectangle.Top)
            .ThenByDescending(candidate => candidate.Current.BoundingRectangle.Left)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checks two signals, each in its own try block, so a failure reading Name still lets Value be
    /// checked. Both comparisons are substring matches that ignore case.
    /// </summary>
    private static bool ElementNameOrValueContains(AutomationElement element, string text)
    {
        try
        {
            if (element.Current.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Ignore and keep probing other signals.
        }

        try
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                && pattern is ValuePattern valuePattern
                && valuePattern.Current.Value.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Some preview destination controls expose Value through a different automation node.
        }

        return false;
    }

    /// <summary>
    /// Returns false with no message when the "Save Print Output As" dialog is not present, so the
    /// polling caller simply tries again later. When the dialog is present, the steps run in this
    /// order: create the target folder, focus the dialog, fill the file name box with the full
    /// report path, find Save, pause 250 ms, click, handle any overwrite prompt, then wait up to 5
    /// seconds for a stable PDF. observeStage receives "saveDialogObserved" and "saveSubmitted".
    /// </summary>
    private static bool TrySavePrintOutputAsHealthCheckPdf(
        string reportFileName,
        DateTimeOffset printStartedAt,
        IProgress<string>? progress,
        Action<string>? observeStage = null)
    {
        if (!TryFindSavePrintOutputDialog(out var dialog) || dialog is null)
        {
            return false;
        }
        observeStage?.Invoke("saveDialogObserved");

        // The full path goes into the file name box, so the folder the dialog currently shows does
        // not decide where the file lands.
        var reportPath = GetHealthCheckReportPath(reportFileName);
        var directory = Path.GetDirectoryName(reportPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creating the folder first keeps Save from failing on a directory that does not exist
            // yet; CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(directory);
        }

        TrySetFocusWithDeadline(dialog);

        var fileNameEdit = FindSaveDialogFileNameEdit(dialog);
        if (fileNameEdit is null)
        {
            progress?.Report("Detected Save Print Output As, but the File name field was not found.");
            return false;
        }

        if (!TrySetValue(fileNameEdit, reportPath))
        {
            progress?.Report("Detected Save Print Output As, but could not fill the Health Check PDF path.");
            return false;
        }

        // The Save button is looked up by AutomationId "1" first, then by the exact name "Save",
        // then by any name containing "Save".
        var saveButton = FindButtonByAutomationId(dialog, "1")
            ?? FindButtonByExactName(dialog, "Save")
            ?? FindElementByNameContains(dialog, "Save", true);
        if (saveButton is null)
        {
            progress?.Report("Detected Save Print Output As, but the Save button was not found.");
            return false;
        }

        Thread.Sleep(250);
        if (!TryInvokeOrClick(saveButton, true, null, GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Detected Save Print Output As, but could not click Save.");
            return false;
        }
        observeStage?.Invoke("saveSubmitted");

        progress?.Report($"Submitted Health Check PDF save to {reportPath}.");
        // The result is ignored. When no confirmation appears, this call still uses its full
        // 5-second polling window before the file check starts.
        TryAcceptSaveAsOverwriteConfirmation(progress);
        if (WaitForCurrentNonEmptyPdf(reportPath, printStartedAt, TimeSpan.FromSeconds(5)))
        {
            progress?.Report($"Saved Health Check PDF to {reportPath}.");
            return true;
        }

        // A false result here means the save was submitted but not yet confirmed on disk; the
        // caller's next poll can still accept the file.
        progress?.Report($"Submitted Health Check PDF save, but a current non-empty PDF is not visible yet at {reportPath}.");
        return false;
    }

    /// <summary>
    /// Runs only while the session is available and an operation lease is held; the using block
    /// disposes the lease on every exit path. It returns the first enabled, on-screen Window whose
    /// Name is exactly "Save Print Output As".
    /// </summary>
    private static bool TryFindSavePrintOutputDialog(out AutomationElement? dialog)
    {
        dialog = null;
        if (IsSensitiveUiaActionSessionUnavailable()
            || !TryAcquireGtsAutomationOperationLease(out var operation, true)
            || operation is null)
        {
            return false;
        }

        using (operation)
        {
            var condition = new PropertyCondition(AutomationElement.NameProperty, "Save Print Output As");
            AutomationElementCollection dialogs;
            try
            {
                // A Descendants search from RootElement walks the whole desktop tree, and a
                // failure here is treated as "no dialog".
                dialogs = AutomationElement.RootElement.FindAll(TreeScope.Descendants, condition);
            }
            catch
            {
                return false;
            }

            foreach (AutomationElement candidate in dialogs)
            {
                try
                {
                    if (candidate.Current.ControlType == ControlType.Window
                        && candidate.Current.IsEnabled
                        && !candidate.Current.IsOffscreen)
                    {
                        dialog = candidate;
                        return true;
                    }
                }
                catch
                {
                    // The dialog may close or otherwise replace its UIA node while being enumerated.
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Prefers an Edit with AutomationId "1001" or a name containing "File name". If none is found,
    /// it falls back to the first enabled, on-screen Edit in traversal order, and returns null when
    /// the dialog has no such Edit at all.
    /// </summary>
    private static AutomationElement? FindSaveDialogFileNameEdit(AutomationElement dialog)
    {
        AutomationElement? fallback = null;
        foreach (var element in FindDescendants(dialog))
        {
            try
            {
                if (element.Current.ControlType != ControlType.Edit
                    || !element.Current.IsEnabled
                    || element.Current.IsOffscreen)
                {
                    continue;
                }

                fallback ??= element;
                if (element.Current.AutomationId.Equals("1001", StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }

                if (element.Current.Name.Contains("File name", StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }
            }
            catch
            {
                // Ignore transient UIA elements.
            }
        }

        return fallback;
    }

    /// <summary>
    /// Polls every 250 ms for up to 5 seconds. Once a confirmation is found, it makes one attempt
    /// to click Yes and returns false, without retrying, when no Yes button exists or the click
    /// fails.
    /// </summary>
    private static bool TryAcceptSaveAsOverwriteConfirmation(IProgress<string>? progress)
    {
        var deadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < deadline)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            var confirmation = FindSaveAsOverwriteConfirmation();
            if (confirmation is null)
            {
                Thread.Sleep(250);
                continue;
            }

            // An exact "Yes" name is preferred; otherwise any element whose name contains "Yes" is
            // used.
            var yesButton = FindButtonByExactName(confirmation, "Yes")
                ?? FindElementByNameContains(confirmation, "Yes", true);
            if (yesButton is not null && TryInvokeOrClick(yesButton, true, null, GtsSensitiveActionSafety.Conservative))
            {
                progress?.Report("Confirmed overwrite for the Health Check PDF.");
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Checks each candidate top-level window itself, then each Window nested inside it, and
    /// returns the first one that shows the overwrite prompt.
    /// </summary>
    private static AutomationElement? FindSaveAsOverwriteConfirmation()
    {
        foreach (var root in FindCandidateTopLevelWindows())
        {
            if (ContainsSaveAsOverwriteConfirmation(root))
            {
                return root;
            }

            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.ControlType == ControlType.Window
                        && ContainsSaveAsOverwriteConfirmation(element))
                    {
                        return element;
                    }
                }
                catch
                {
                    // Ignore transient dialog elements.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts the root when its own name mentions "Confirm Save As" or "already exists". Otherwise
    /// it accepts the root when any descendant's name contains "already exists" or "Do you want to
    /// replace".
    /// </summary>
    private static bool ContainsSaveAsOverwriteConfirmation(AutomationElement root)
    {
        try
        {
            var name = root.Current.Name;
            if (name.Contains("Confirm Save As", StringComparison.OrdinalIgnoreCase)
                || name.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Fall through to descendant inspection.
        }

        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                if (name.Contains("already exists", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Do you want to replace", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore transient dialog elements.
            }
        }

        return false;
    }

    /// <summary>
    /// Polls every 250 ms until the timeout, and each stability check adds its own 250 ms wait.
    /// </summary>
    private static bool WaitForCurrentNonEmptyPdf(string path, DateTimeOffset printStartedAt, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.Now + timeout;
        while (DateTimeOffset.Now < deadline)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            if (IsStableCurrentNonEmptyPdf(path, printStartedAt))
            {
                return true;
            }

            Thread.Sleep(250);
        }

        // One last check after the deadline, so a file that settles near the end of the window
        // still counts.
        return IsStableCurrentNonEmptyPdf(path, printStartedAt);
    }

    /// <summary>
    /// The outer wait after printing. Each cycle checks cancellation and quarantine, accepts a
    /// stable current PDF, and then, when allowSaveDialog is true, tries to drive the save dialog.
    /// Between cycles it waits 500 ms. Cancellation surfaces as an OperationCanceledException, from
    /// ThrowIfCancellationRequested or from Task.Delay, rather than as false. The synchronous
    /// sleeps inside the helpers block the calling thread.
    /// </summary>
    private static async Task<bool> WaitForHealthCheckPdfAsync(
        DateTimeOffset deadline,
        string reportFileName,
        DateTimeOffset printStartedAt,
        bool allowSaveDialog,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Action<string>? observeStage = null)
    {
        var reportPath = GetHealthCheckReportPath(reportFileName);
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            if (IsStableCurrentNonEmptyPdf(reportPath, printStartedAt))
            {
                return true;
            }

            if (allowSaveDialog && TrySavePrintOutputAsHealthCheckPdf(reportFileName, printStartedAt, progress, observeStage))
            {
                return true;
            }

            await Task.Delay(500, cancellationToken);
        }

        progress?.Report($"A current non-empty Health Check PDF was not found at {reportPath} before timeout.");
        return false;
    }

    /// <summary>
    /// Requires two passing checks 250 ms apart with equal lengths. Example: a first read of 10240
    /// bytes and a second read of 12288 bytes means the file is still being written, so the result
    /// is false.
    /// </summary>
    private static bool IsStableCurrentNonEmptyPdf(string path, DateTimeOffset printStartedAt)
    {
        if (!IsCurrentNonEmptyPdf(path, printStartedAt, out var status))
        {
            return false;
        }

        Thread.Sleep(250);
        return IsCurrentNonEmptyPdf(path, printStartedAt, out var secondStatus)
            && secondStatus.LengthBytes == status.LengthBytes;
    }

    /// <summary>
    /// Fills status whenever the file exists, even when the result is false, so callers can report
    /// why a file was rejected. Example: printing started at 10:00:00.500 UTC. A file written at
    /// 09:59:59.600 passes, while one written at 09:59:59.400 is older than the one-second margin
    /// and fails. Any exception yields false.
    /// </summary>
    internal static bool IsCurrentNonEmptyPdf(string path, DateTimeOffset printStartedAt, out HealthCheckPdfFileStatus status)
    {
        status = HealthCheckPdfFileStatus.Missing;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }

            // LastWriteTimeUtc is already in UTC, so a zero offset describes it exactly.
            var lastWriteTimeUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
            var hasPdfHeader = HasPdfHeader(path);
            status = new HealthCheckPdfFileStatus(true, info.Length, lastWriteTimeUtc, hasPdfHeader);
            // MinValue is handled on its own line because subtracting a second from
            // DateTimeOffset.MinValue would throw ArgumentOutOfRangeException.
            var earliestCurrent = printStartedAt == DateTimeOffset.MinValue
                ? DateTimeOffset.MinValue
                : printStartedAt.ToUniversalTime().AddSeconds(-1);
            return info.Length > 0
                && hasPdfHeader
                && lastWriteTimeUtc >= earliestCurrent;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite, so the check still works while the writer has the
    /// file open. It returns true only when the first four bytes read are "%PDF"; files shorter
    /// than four bytes fail.
    /// </summary>
    private static bool HasPdfHeader(string path)
    {
        try
        {
            Span<byte> header = stackalloc byte[4];
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.Read(header) == 4
                && header[0] == (byte)'%'
                && header[1] == (byte)'P'
                && header[2] == (byte)'D'
                && header[3] == (byte)'F';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: "C:\Reports\hc.pdf" is fully qualified and is only normalized. A bare "hc.pdf" is
    /// resolved through PdfDestination.ResolvePath.
    /// </summary>
    private static string GetHealthCheckReportPath(string reportFileName)
    {
        return Path.IsPathFullyQualified(reportFileName)
            ? Path.GetFullPath(reportFileName)
            : PdfDestination.ResolvePath(reportFileName, null);
    }

    /// <summary>
    /// Both the browser window identity and the authorized origin for launchTarget must be
    /// obtained; otherwise scope stays null and the result is false. On success the scope ties the
    /// launch target to that identity and origin, and carries
    /// TryFindPotentialGtsSessionWindowsWithinReservedOperation as a method-group callback.
    /// </summary>
    private bool TryCreateResumeActionScope(
        string launchTarget,
        AutomationElement window,
        out GtsResumeActionScope? scope)
    {
        scope = null;
        if (!TryCreateBrowserWindowIdentity(window, out var browserIdentity)
            || !TryGetResumeAuthorizedOrigin(window, launchTarget, out var authorizedOrigin))
        {
            return false;
        }

        scope = new GtsResumeActionScope(
            launchTarget,
            new GtsResumeActionAuthority(browserIdentity, authorizedOrigin),
            TryFindPotentialGtsSessionWindowsWithinReservedOperation);
        return true;
    }
}
