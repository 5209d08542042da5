/*
 * Captures a bounded, property-cached snapshot of a UI Automation subtree and maps it to one pilot
 * screen state. SnapshotElements reads each descendant once under an active CacheRequest and turns
 * it into a LiveElementSnapshot that holds the live element, a control record and a plain evidence
 * object. Classify then runs an ordered chain of checks over those snapshots: blocking prompts and
 * dialogs first, then any remaining overlay or busy signal, then prohibited documents, then
 * ordinary pages. The first check that matches decides the screen.
 * ClassifyStructuralSnapshotForTesting feeds recorded control lists through the same chain without
 * live elements.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Condition = System.Windows.Automation.Condition;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Reads up to maximumElements descendants of root into snapshots, in FindAll order. When
    /// failIfTruncated is set, an oversized tree throws before any element is read. When it is not
    /// set, the list is cut off once the limit is reached. The limit counts kept snapshots, not
    /// visited elements, so skipped unnamed elements let the loop visit more than maximumElements
    /// entries.
    /// </summary>
    private static IReadOnlyList<LiveElementSnapshot> SnapshotElements(
        AutomationElement root,
        CancellationToken cancellationToken,
        int maximumElements,
        bool failIfTruncated)
    {
        // Every property read through element.Cached below must be listed here, because the loop
        // reads only cached values and makes no live per-property calls.
        var cacheRequest = new CacheRequest();
        cacheRequest.Add(AutomationElement.NameProperty);
        cacheRequest.Add(AutomationElement.AutomationIdProperty);
        cacheRequest.Add(AutomationElement.ControlTypeProperty);
        cacheRequest.Add(AutomationElement.IsEnabledProperty);
        cacheRequest.Add(AutomationElement.IsOffscreenProperty);
        cacheRequest.Add(AutomationElement.BoundingRectangleProperty);
        // The activation scope lasts until the method returns, so the FindAll call below fetches
        // these properties in bulk for all descendants.
        using var _ = cacheRequest.Activate();
        // TreeScope.Descendants leaves out root itself; only the elements beneath it are
        // snapshotted.
        var all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
        // Example: with 600 descendants, maximumElements 500 and failIfTruncated true, the
        // ExceedsReviewedElementBudget check decides whether to throw before any element is
        // processed.
        if (failIfTruncated && ExceedsReviewedElementBudget(all.Count, maximumElements))
        {
            throw new InvalidDataException(
                $"The bound UIA tree contained {all.Count} elements, exceeding the reviewed "
                + $"{maximumElements}-element evidence/classification budget. The pilot stopped instead of "
                + "classifying a truncated tree.");
        }

        // Math.Min sizes the list without reserving more than the cap, even for very large trees.
        var results = new List<LiveElementSnapshot>(Math.Min(all.Count, maximumElements));
        foreach (AutomationElement element in all)
        {
            // This call sits outside the try block, so cancellation propagates instead of being
            // swallowed by the catch below.
            cancellationToken.ThrowIfCancellationRequested();
            if (results.Count >= maximumElements)
            {
                break;
            }

            try
            {
                string name = RedactPotentialPersonalText(element.Cached.Name ?? string.Empty);
                string automationId = element.Cached.AutomationId ?? string.Empty;
                string controlType = ShortControlType(element.Cached.ControlType);
                // Elements with neither an ID nor a name are dropped, except Document, DataGrid
                // and Table types. Classify checks those types by ControlType alone.
                if (automationId.Length == 0 && name.Length == 0 && controlType is not ("Document" or "DataGrid" or "Table"))
                {
                    continue;
                }

                // RuntimeId and SupportedPatterns are left empty here; no pattern data is gathered
                // from the cache request.
                var control = new GtsModuleSnapshotPilotControl
                {
                    AutomationId = automationId,
                    Name = name,
                    ControlType = controlType,
                    IsEnabled = element.Cached.IsEnabled,
                    IsOffscreen = element.Cached.IsOffscreen,
                    RuntimeId = string.Empty,
                    SupportedPatterns = Array.Empty<string>()
                };
                Rect rectangle = element.Cached.BoundingRectangle;
                // The anonymous object repeats the control's values and flattens the rectangle
                // into X, Y, Width and Height, so it holds only simple values.
                results.Add(new LiveElementSnapshot(
                    element,
                    control,
                    rectangle,
                    new
                    {
                        ControlType = controlType,
                        AutomationId = automationId,
                        Name = name,
                        control.IsEnabled,
                        control.IsOffscreen,
                        BoundingRectangle = new { rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height },
                        SupportedPatterns = control.SupportedPatterns
                    }));
            }
            catch
            {
                // One unreadable Chromium/WPF property must not hide later sibling evidence.
            }
        }

        return results;
    }

    /// <summary>
    /// Drops the live elements and checks the anchor on the control records alone.
    /// </summary>
    private static bool HasReviewedGtsDocumentAnchor(
        IReadOnlyList<LiveElementSnapshot> elements,
        string expectedControllerName)
        => HasReviewedGtsDocumentAnchor(
            elements.Select(static element => element.Control).ToArray(),
            expectedControllerName);

    /// <summary>
    /// Returns true if any control has one of four fixed anchor IDs. It also returns true if a pane
    /// title control's name equals, ignoring case, one of three fixed page titles or the expected
    /// controller name. Example: a control with ID f_pane_title_text named "main menu" counts as an
    /// anchor.
    /// </summary>
    private static bool HasReviewedGtsDocumentAnchor(
        IReadOnlyList<GtsModuleSnapshotPilotControl> controls,
        string expectedControllerName)
    {
        // A real root WebArea is an existence proof, not permission to ignore it.
        // These narrowly reviewed anchors cover every downstream GTS snapshot state.
        return controls.Any(static control => control.AutomationId is
            "h_common_btn_menu"
            or "h_menu_btn_system_select"
            or "v_system_select_table"
            or "v_dtc_table_enh")
            || controls.Any(control =>
            control.AutomationId == "f_pane_title_text"
            && (control.Name.Equals("Health Check Result", StringComparison.OrdinalIgnoreCase)
                || control.Name.Equals("System Select", StringComparison.OrdinalIgnoreCase)
                || control.Name.Equals("Main Menu", StringComparison.OrdinalIgnoreCase)
                || control.Name.Equals(expectedControllerName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Keeps only the subtrees that carry an anchor and requires exactly one of them. Zero or two
    /// anchored subtrees give Unknown, with the count in the message. The second tuple slot returns
    /// Classify's reason text, not its controller title.
    /// </summary>
    internal static (GtsModuleSnapshotPilotScreen Screen, string? ControllerTitle) ClassifyStructuralSnapshotForTesting(
        IReadOnlyList<IReadOnlyList<GtsModuleSnapshotPilotControl>> rootWebAreaSubtrees,
        IReadOnlyList<GtsModuleSnapshotPilotControl> browserSiblingControls,
        string expectedControllerName)
    {
        var anchoredSubtrees = rootWebAreaSubtrees
            .Where(controls => HasReviewedGtsDocumentAnchor(controls, expectedControllerName))
            .ToArray();
        if (anchoredSubtrees.Length != 1)
        {
            return (GtsModuleSnapshotPilotScreen.Unknown,
                $"Expected exactly one reviewed GTS RootWebArea subtree, but found {anchoredSubtrees.Length}.");
        }

        // Recorded controls have no live element, so each gets a null element and a synthetic
        // rectangle. Offscreen controls get Rect.Empty; all others get a 100 by 20 box at the
        // origin.
        var (screen, _, reason) = Classify(anchoredSubtrees[0]
            .Select(control => new LiveElementSnapshot(
                null!,
                control,
                control.IsOffscreen ? Rect.Empty : new Rect(0, 0, 100, 20),
                new { }))
            .ToArray(),
            expectedControllerName);
        return (screen, reason);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match returns. Moving a branch changes which
    /// screen wins when the texts of several screens are present together. Unknown is the fallback.
    /// ControllerTitle is filled only for controller-bound results.
    /// </summary>
    private static (GtsModuleSnapshotPilotScreen Screen, string? ControllerTitle, string Reason) Classify(
        IReadOnlyList<LiveElementSnapshot> elements,
        string expectedControllerName)
    {
        // Every helper first filters through IsActionableSurface, so elements that fail it never
        // count as evidence. ID matches are case-sensitive; name matches ignore case.
        bool HasId(string id) => elements.Any(element => IsActionableSurface(element) && string.Equals(element.Control.AutomationId, id, StringComparison.Ordinal));
        bool HasVisibleId(string id) => elements.Any(element => IsActionableSurface(element) && string.Equals(element.Control.AutomationId, id, StringComparison.Ordinal)
            && !element.Control.IsOffscreen);
        bool HasIdName(string id, string name) => elements.Any(element => IsActionableSurface(element) && string.Equals(element.Control.AutomationId, id, StringComparison.Ordinal)
            && string.Equals(element.Control.Name, name, StringComparison.OrdinalIgnoreCase));
        // HasName is a substring match, while HasExactName needs the whole name to match. For
        // example, "Health Check Result (1)" satisfies HasName("Health Check Result") but not
        // HasExactName.
        bool HasName(string text) => elements.Any(element => IsActionableSurface(element) && element.Control.Name.Contains(text, StringComparison.OrdinalIgnoreCase));
        bool HasExactName(string text) => elements.Any(element => IsActionableSurface(element) && string.Equals(element.Control.Name, text, StringComparison.OrdinalIgnoreCase));
        bool HasEnabledButton(string label) => elements.Any(element => IsActionableSurface(element) && element.Control.ControlType == "Button"
            && element.Control.IsEnabled && string.Equals(element.Control.Name, label, StringComparison.OrdinalIgnoreCase));

        // These are blocking evidence classes, deliberately ordered before Data
        // List/DTC. They are observed from exact reviewed UIA features and never
        // dismissed by the agent.
        if (HasName("battery voltage is less than 8V")
            || (HasName("Chassis Component") && HasName("Learning Values may be cleared")))
        {
            return (GtsModuleSnapshotPilotScreen.BatteryVoltageCaution, null,
                "Exact low-voltage caution text is visible.");
    }
        if (HasName("S303-DL-004") && HasName("Selected system is not responding or not available")
            && HasName("Please check the repair manual for applicable systems"))
{
        return (GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt, expectedControllerName,
                "Exact S303-DL-004 controller unavailable prompt is visible.");
    }
        if (HasName("S30700-DL-015")
            && HasName("Do you want to display the last Health Check result?")
            && HasIdName("DISPLAY", "Display")
            && HasEnabledButton("Display"))
        {
            return (GtsModuleSnapshotPilotScreen.HealthCheckPreviousResultPrompt, null,
                "Exact S30700-DL-015 previous Health Check selection is visible.");
        }

        // Takes the name of the first matching pane title control, or null if there is none. The
        // Data List and DTC branches compare it to the expected controller name.
        var overlayTitle = elements.FirstOrDefault(element => IsActionableSurface(element)
            && string.Equals(element.Control.AutomationId, "f_pane_title_text", StringComparison.Ordinal))?.Control.Name;
        // Both buttons must be enabled and exactly labelled; the prompt branches below require
        // both of them together.
        bool overlayStandardYes = HasEnabledButton("Yes");
        bool overlayStandardNo = HasEnabledButton("No");

        if (HasName("S316-DL-007")
            || (HasName("The data collection has failed") && HasName("Confirm IG ON")))
        {
            // When the failure texts appear without an enabled OK button, no value is returned
            // here and the later checks still run.
            if (HasEnabledButton("OK"))
            {
                return (GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt, expectedControllerName,
                    "Exact S316-DL-007 RoB collection failure prompt is visible.");
            }
        }
        if (HasName("S316-DL-001") && HasName("Vehicle Control History")
            && overlayStandardYes && overlayStandardNo)
        {
            return (GtsModuleSnapshotPilotScreen.RobCollectionPrompt, expectedControllerName,
                "Exact S316-DL-001 Vehicle Control History begin-collection prompt is visible.");
        }
        if ((HasName("S30700-DL-018")
                || (HasName("Clear all vehicle control history")
                    && HasName("Would you like to clear all RoBs?")))
            && overlayStandardYes && overlayStandardNo)
        {
            return (GtsModuleSnapshotPilotScreen.RobClearConfirmation, null,
                "Exact S30700-DL-018 RoB clear confirmation is visible.");
        }

        if (HasName("S30700-DL-019") || HasName("Clearing RoBs in all ECUs"))
        {
            // Prefers the first counter match whose name contains the clearing phrase; otherwise
            // it keeps the first counter match of any kind. For example, if an earlier element
            // matches only the counter pattern and a later one also contains the phrase, the later
            // name is reported, trimmed.
            string? progressText = null;
            foreach (var element in elements)
            {
                if (!IsActionableSurface(element) || !RobClearProgressCounterRegex().IsMatch(element.Control.Name))
                {
                    continue;
                }
                if (element.Control.Name.Contains("Clearing RoBs in all ECUs", StringComparison.OrdinalIgnoreCase))
                {
                    progressText = element.Control.Name.Trim();
                    break;
                }
                progressText ??= element.Control.Name.Trim();
            }
            // The progress text takes the place of the fixed reason; the fixed reason is used only
            // when no counter match was found.
            return (GtsModuleSnapshotPilotScreen.RobClearProgress, null,
                progressText
                ?? "Exact S30700-DL-019 RoB clear progress dialog is visible.");
        }
        if ((HasName("S30700-DL-021") || HasName("All RoBs have been cleared"))
            && overlayStandardYes && overlayStandardNo)
        {
            return (GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt, null,
                "Exact S30700-DL-021 RoB clear completion prompt is visible.");
        }
        if ((HasName("S30700-DL-016") || HasName("perform Health Check on All ECUs"))
            && overlayStandardYes && overlayStandardNo)
        {
            return (GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt, null,
                "Exact S30700-DL-016 refresh scan-scope prompt is visible.");
        }
        if ((HasName("S30700-DL-002") || (HasName("HealthCheck has completed") && HasName("retrieve additional information")))
            && overlayStandardYes && overlayStandardNo)
        {
            return (GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt, null,
                "Exact S30700-DL-002 Health Check completion prompt is visible.");
        }

        // Check Vehicle Control History before the DTC/DataList branch so remnants
        // of a prior controller page cannot make an exact ECU event read as stale.
        bool hasVisibleDocument = elements.Any(element => IsActionableSurface(element) && element.Control.ControlType is
            "DataGrid" or "Table");
        // The history surface counts only when the hamburger entry is not visible and no Yes/No
        // pair or RoB clear dialog text is present. This keeps the prompts matched above from
        // being read as the event page.
        if ((HasName("Vehicle Control History") || HasName("S316-DL-001"))
            && !HasVisibleId("h_menu_btn_system_select")
            && hasVisibleDocument
            && !overlayStandardYes
            && !overlayStandardNo
            && !HasName("Would you like to clear all RoBs?")
            && !HasName("Clearing RoBs in all ECUs")
            && !HasName("All RoBs have been cleared"))
        {
            return (GtsModuleSnapshotPilotScreen.RobVehicleControlHistory, null,
                "Exact Vehicle Control History event surface is visible without its begin-collection prompt.");
        }

        // Specific modal/error classes are evaluated above; fail closed before
        // ordinary Data List/DTC guesses.
        var overlayActions = elements
            .Where(element => IsActionableSurface(element) && element.Control.ControlType == "Button" && IsOverlayActionLabel(element.Control.Name))
            .Select(element => element.Control.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Disabled grey busy text cannot dismiss an overlay, but it is visible
        // proof that a human-scale control transition is still underway.
        bool unclassifiedBusySignal = elements.Any(element =>
            IsActionableSurface(element) && IsStandaloneBusySignal(element.Control.Name));
        // Any remaining overlay action or busy text returns here, before any page contract, and
        // nothing is clicked.
        if (overlayActions.Length > 0 || unclassifiedBusySignal)
        {
            return (GtsModuleSnapshotPilotScreen.UnclassifiedOverlay, null,
                "An unreviewed visible GTS dialog/busy state was detected (actions: "
                + string.Join(", ", overlayActions) + "). It was not dismissed.");
        }
        // Only the first actionable Document is checked; a prohibited name on a later Document
        // does not trigger this branch.
        var documentName = elements.FirstOrDefault(element => element.Control.ControlType == "Document"
            && IsActionableSurface(element))?.Control.Name;
        if (!string.IsNullOrWhiteSpace(documentName)
            && (documentName.Contains("Utility", StringComparison.OrdinalIgnoreCase)
                || documentName.Contains("Active Test", StringComparison.OrdinalIgnoreCase)
                || documentName.Contains("PCS FFD", StringComparison.OrdinalIgnoreCase)))
        {
            return (GtsModuleSnapshotPilotScreen.ProhibitedSurface, null,
                $"Prohibited surface '{documentName}' is open.");
        }

        // A visible System Select entry in the menu outranks every page check below it.
        if (HasVisibleId("h_menu_btn_system_select"))
        {
            return (GtsModuleSnapshotPilotScreen.HamburgerMenu, null,
                "Exact GTS Hamburger menu with System Select is open.");
        }
        // The table must be onscreen, but a row prefix match needs only IsActionableSurface to
        // pass.
        bool hasDataListTable = HasVisibleId("v_c_datalist_table");
        // Rows are matched by ID prefix, and only visible actionable rows count. A hidden row
        // does not route the result into the Data List branch.
        bool hasDataListRow = elements.Any(element =>
            IsActionableSurface(element) && element.Control.AutomationId.StartsWith("v_datalist_item_", StringComparison.Ordinal));
        if (hasDataListRow || hasDataListTable)
        {
            // A null overlayTitle never equals the expected name, so a Data List page with no pane
            // title also yields Unknown.
            if (!string.Equals(overlayTitle, expectedControllerName, StringComparison.OrdinalIgnoreCase))
            {
                return (GtsModuleSnapshotPilotScreen.Unknown, overlayTitle,
                    "A Data List page is open for a different or missing controller title.");
            }
            return (GtsModuleSnapshotPilotScreen.ControllerLiveData, overlayTitle,
                "Exact selected-controller Data List screen is visible.");
        }
        bool hasDtcDocument = elements.Any(element =>
            IsActionableSurface(element) && element.Control.ControlType == "Document"
            && string.Equals(element.Control.Name, "DTC", StringComparison.OrdinalIgnoreCase));
        // Exactly one onscreen, disabled DTC button is required, together with exactly one
        // onscreen enhanced grid whose type is DataGrid or Table.
        var hasDtcActionable = elements.Where(element => IsActionableSurface(element) && element.Control.AutomationId == "f_btn_dtc"
            && !element.Control.IsOffscreen && !element.Control.IsEnabled).ToArray();
        var hasDtcEnhancedGrid = elements.Where(element => IsActionableSurface(element) && element.Control.AutomationId == "v_dtc_table_enh"
            && !element.Control.IsOffscreen && element.Control.ControlType is "DataGrid" or "Table").ToArray();
        if (hasDtcDocument && hasDtcActionable.Length == 1 && hasDtcEnhancedGrid.Length == 1)
        {
            // The same controller title check as the Data List branch applies, so a DTC page for
            // another controller returns Unknown with that title.
            if (!string.Equals(overlayTitle, expectedControllerName, StringComparison.OrdinalIgnoreCase))
            {
                return (GtsModuleSnapshotPilotScreen.Unknown, overlayTitle,
                    "A DTC page is open for a different or missing controller title.");
            }
            return (GtsModuleSnapshotPilotScreen.ControllerDtc, overlayTitle,
                "Exact selected-controller DTC screen and enhanced table are visible.");
        }
        // All three conditions must hold together: the exact text, a pane title with that name,
        // and the inventory table visible onscreen.
        if (HasExactName("System Select") && HasIdName("f_pane_title_text", "System Select") && HasVisibleId("v_system_select_table"))
        {
            return (GtsModuleSnapshotPilotScreen.SystemSelect, null,
                "Exact System Select screen and inventory table are visible.");
        }
        // Both screens below also need the common menu button, which may be offscreen because
        // HasId ignores IsOffscreen.
        if (HasExactName("Health Check Result") || HasName("Health Check Result"))
        {
            if (HasId("h_common_btn_menu"))
            {
                return (GtsModuleSnapshotPilotScreen.HealthCheckResult, null,
                    "Exact Health Check Result screen is visible.");
            }
        }
        if (HasExactName("Main Menu") || HasIdName("f_pane_title_text", "Main Menu"))
        {
            if (HasId("h_common_btn_menu"))
            {
                return (GtsModuleSnapshotPilotScreen.ConnectedMainMenu, null,
                    "Exact connected Main Menu is visible.");
            }
        }

        // overlayTitle is passed back even when nothing matched, so the reason can be shown next
        // to whatever title was present.
        return (GtsModuleSnapshotPilotScreen.Unknown, overlayTitle,
            "No exact pilot screen contract matched.");
    }

    /// <summary>
    /// Returns true for fixed navigation and table IDs, for IDs with the listed prefixes, for a
    /// hyperlink named like the controller, and for plain Yes/No/OK buttons. Because &amp;&amp;
    /// binds tighter than ||, the hyperlink test requires both the Hyperlink type and the name
    /// match.
    /// </summary>
    private static bool IsRelevantControl(LiveElementSnapshot element, string controllerName)
    {
        string id = element.Control.AutomationId;
        // The label is trimmed and upper-cased first, so " ok " and "Ok" both count as OK.
        bool standardDialogButton = element.Control.ControlType == "Button"
            && element.Control.Name.Trim().ToUpperInvariant() is "YES" or "NO" or "OK";
        return id is "h_common_btn_menu" or "f_pane_title_text" or "h_common_btn_back" or "h_menu_btn_system_select"
            or "v_c_health_btn_clear_rob"
            or "v_system_select_table" or "f_btn_dtc" or "v_dtc_table_enh" or "v_dtc_table_gen" or "f_btn_datalist" or "v_c_datalist_table"
            || id.StartsWith("v_c_dtc_btn_", StringComparison.Ordinal) || id.StartsWith("f_btn_", StringComparison.Ordinal)
            || id.StartsWith("v_datalist_item_", StringComparison.Ordinal)
            || element.Control.ControlType == "Hyperlink" && string.Equals(element.Control.Name, controllerName, StringComparison.OrdinalIgnoreCase)
            || standardDialogButton;
    }
}
