/*
 * Builds a read-only window that shows one saved automation report, starting on a Health Check
 * results view and drilling into single modules. The constructor lays out a fixed header and
 * navigation bar and then leaves a body host that `ShowHealthCheck` and `ShowModule` rebuild from
 * scratch on every call. Which page is shown comes from the phase combo box through `CurrentPage`.
 * The chosen column sort and whether the status panel is expanded live in fields, so they survive
 * each rebuild. Every tabular screen goes through `Table`, which turns string rows into a
 * searchable grid, and `ModuleRow` derives the display, sort and highlight values for each module.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration.Reporting;
namespace ZalmeLia.App;

/// <summary>Presents saved automation data.</summary>
public sealed class ScanReportWindow : Window
{
    /// <summary>
    /// The report being shown, read by every view builder; no method of this class replaces it
    /// after construction.
    /// </summary>
    private readonly SavedAutomationReport _report;
    /// <summary>
    /// Host whose content is swapped wholesale by `ShowHealthCheck` and `ShowModule`, so each
    /// navigation discards the previous view's controls.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// Set to "Health Check Results" or to the selected module's name, depending on which view was
    /// last built.
    /// </summary>
    private readonly TextBlock _breadcrumb = new();
    /// <summary>
    /// Second header line, filled by `ShowHealthCheck` with the VIN and the page's "Vehicle" group
    /// fields; `ApplyBrandHeader` expects it as the header's second child.
    /// </summary>
    private readonly TextBlock _vehicleDetails = new();
    /// <summary>
    /// Lets the user drop a custom column sort and return to the default attention order; it is
    /// hidden on module views and disabled until a sort exists.
    /// </summary>
    private readonly Button _resetHealthSort = new()
    {
        Content = "Reset sort",
        FontSize = 13,
        Padding = new Thickness(10, 5, 10, 5),
        Margin = new Thickness(12, 0, 0, 0),
        ToolTip = "Restore the original order: DTCs and calibration updates first."
    };
    /// <summary>
    /// Lists one label per Health Check page, in the same order as `_report.HealthChecks`, so its
    /// selected index doubles as the page index.
    /// </summary>
    private readonly ComboBox _phases = new() { Width = 235, FontSize = 13, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Shared highlight brush for modules with additional captured data and for tabs that hold
    /// saved rows.
    /// </summary>
    private readonly Brush _accent = new SolidColorBrush(Color.FromRgb(0x69, 0xb6, 0xff));
    /// <summary>
    /// Remembers the status expander's state across rebuilds; it starts expanded and is updated by
    /// the expander's own events.
    /// </summary>
    private bool _healthSummaryExpanded = true;
    /// <summary>
    /// The user's last column sort on the module grid, reapplied after each rebuild; null means the
    /// default attention-priority order.
    /// </summary>
    private SortDescription? _healthSort;
    /// <summary>
    /// Maps the combo box selection to a page, giving null when nothing is selected (index -1) or
    /// the index is outside the page list.
    /// </summary>
    private SavedHealthCheckPage? CurrentPage => _phases.SelectedIndex >= 0 &&
                                                  _phases.SelectedIndex < _report.HealthChecks.Count
        ? _report.HealthChecks[_phases.SelectedIndex]
        : null;

    /// <summary>
    /// Builds the fixed chrome, then triggers the first render: selecting index 0 fires
    /// `SelectionChanged`, which calls `ShowHealthCheck`, and with no pages the call is made
    /// directly so the body shows the empty message.
    /// </summary>
    public ScanReportWindow(SavedAutomationReport report)
    {
        _report = report;
        // The theme dictionary must be merged before any view is built, because `ShowHealthCheck`
        // looks up its expander, row and cell styles with `FindResource`.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = ReportResource("Themes/ReportTheme.xaml")
        });
        Title = "AutOEMate • Saved automation report";
        Width = 1360; Height = 900; MinWidth = 900; MinHeight = 600;
        WindowState = WindowState.Maximized; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x0a, 0x10, 0x1e));
        Foreground = new SolidColorBrush(Color.FromRgb(0xe2, 0xe8, 0xf0));
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        var root = new DockPanel
        {
            Margin = new Thickness(16),
            Background = Background,
        };
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        // Prefers the first page's captured vehicle; each field that is null falls back to the
        // run's vehicle.
        var vehicle = report.HealthChecks.FirstOrDefault()?.Document.Vehicle;
        // Blank year, make or model parts are dropped so no double spaces appear; for example
        // "2021", null and "Civic" become "2021 Civic".
        header.Children.Add(Text($"{string.Join(" ", new[] { vehicle?.Year ?? report.Run.Vehicle.Year, vehicle?.Make ?? report.Run.Vehicle.Make, vehicle?.Model ?? report.Run.Vehicle.Model }.Where(value => !string.IsNullOrWhiteSpace(value)))}   •   {report.Run.Status}", 19, true));
        _vehicleDetails.FontSize = 13;
        _vehicleDetails.Margin = new Thickness(0, 0, 0, 4);
        header.Children.Add(_vehicleDetails);
        // Must run after the title and `_vehicleDetails` are added, since it moves exactly the
        // first two header children into the branded layout.
        ApplyBrandHeader(header);
        var navigation = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
        var back = new Button { Content = "‹ Health Check Results", Padding = new Thickness(10, 5, 10, 5) };
        // Returns from a module view by rebuilding the Health Check view for the page still
        // selected in the combo box.
        back.Click += (_, _) => ShowHealthCheck();
        DockPanel.SetDock(back, Dock.Left);
        navigation.Children.Add(back);
        _phases.ItemsSource = report.HealthChecks.Select(page => page.Label).ToArray();
        // The phase picker is only shown when there is more than one page to choose between.
        _phases.Visibility = report.HealthChecks.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Changing the page rebuilds the whole Health Check view; the stored sort and expander
        // state carry over to the new page.
        _phases.SelectionChanged += (_, _) => ShowHealthCheck();
        DockPanel.SetDock(_phases, Dock.Right);
        navigation.Children.Add(_phases);
        AutomationProperties.SetAutomationId(_resetHealthSort, "ReportResetSortButton");
        // Clearing `_healthSort` before rebuilding makes `ApplyHealthSort` do nothing, so the grid
        // keeps its `AttentionPriority` order.
        _resetHealthSort.Click += (_, _) =>
        {
            _healthSort = null;
            ShowHealthCheck();
        };
        // Both right-docked controls are added before the breadcrumb, so the breadcrumb, added
        // last, fills the remaining middle space.
        DockPanel.SetDock(_resetHealthSort, Dock.Right);
        navigation.Children.Add(_resetHealthSort);
        _breadcrumb.FontSize = 19; _breadcrumb.FontWeight = FontWeights.SemiBold;
        _breadcrumb.Margin = new Thickness(16, 0, 8, 0); _breadcrumb.VerticalAlignment = VerticalAlignment.Center;
        navigation.Children.Add(_breadcrumb);
        header.Children.Add(navigation);
        root.Children.Add(_body); Content = root;
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
        if (report.HealthChecks.Count > 0) _phases.SelectedIndex = 0; else ShowHealthCheck();
    }

    /// <summary>
    /// Builds a pack URI for a resource compiled into this assembly, using the assembly's own name
    /// so the path works wherever the app runs from.
    /// </summary>
    private static Uri ReportResource(string path)
    {
        var name = typeof(ScanReportWindow).Assembly.GetName().Name;
        return new Uri($"pack://application:,,,/{name};component/{path}", UriKind.Absolute);
    }

    /// <summary>
    /// Wraps the existing title and subtitle in a bordered row next to a logo image; it assumes
    /// children 0 and 1 are those two elements and removes everything else from the header.
    /// </summary>
    private static void ApplyBrandHeader(StackPanel header)
    {
        var title = header.Children[0];
        var subtitle = header.Children[1];
        // The children are cleared first because a WPF element can have only one parent, and
        // `title` and `subtitle` are re-added under `headerText`.
        header.Children.Clear();

        var brandMark = new Image
        {
            Source = new BitmapImage(ReportResource("Assets/autoemate-logo.png")),
            Width = 232,
            Height = 54,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new Thickness(0, 0, 24, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The image has no text of its own, so UI automation gets a name from this call.
        AutomationProperties.SetName(brandMark, "AutOEMate");
        RenderOptions.SetBitmapScalingMode(brandMark, BitmapScalingMode.HighQuality);
        DockPanel.SetDock(brandMark, Dock.Left);

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headerText.Children.Add(title);
        headerText.Children.Add(subtitle);

        // Keep the app's brand mark and its scan details from sharing one line.
        var identity = new DockPanel();
        identity.Children.Add(brandMark);
        identity.Children.Add(headerText);
        header.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb)),
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 9),
            Margin = new Thickness(0, 0, 0, 7),
            Child = identity
        });
    }

    /// <summary>
    /// Rebuilds the Health Check view for `CurrentPage`: the status summary, a module grid, the
    /// optional report detail tabs and the run-wide tabs from `AddOtherTabs`. When no page exists,
    /// it shows a message and returns early.
    /// </summary>
    public void ShowHealthCheck()
    {
        _breadcrumb.Text = "Health Check Results";
        var page = CurrentPage;
        _resetHealthSort.Visibility = page is null ? Visibility.Collapsed : Visibility.Visible;
        // Reset stays disabled until a custom sort is stored, either by an earlier call or by the
        // grid's `Sorting` handler.
        _resetHealthSort.IsEnabled = _healthSort is not null;
        if (page is null)
        {
            _body.Content = Text("No Health Check results were captured in this run. PDFs and other saved files remain available from run history.", 17);
            return;
        }

        var vehicleSummary = page.Fields.Where(field => field.Group == "Vehicle").Select(field => $"{field.Label}: {field.Value}");
        // A run counts as simulated when the first capture's source contains "mock" or
        // "synthetic", in any letter case; with no captures the source is empty and the run counts
        // as real.
        var captureSource = _report.Captures.FirstOrDefault()?.Provenance.CaptureSource ?? "";
        var simulatedRun = captureSource.Contains("mock", StringComparison.OrdinalIgnoreCase) ||
                           captureSource.Contains("synthetic", StringComparison.OrdinalIgnoreCase);
        // The VIN comes from the page, then the run, then the text "not captured"; it always comes
        // first, followed by each Vehicle-group field as "Label: Value".
        _vehicleDetails.Text = (simulatedRun ? "Synthetic preview   |   " : "") + string.Join("   |   ", new[] { $"VIN {page.Document.Vehicle.Vin ?? _report.Run.Vehicle.Vin ?? "not captured"}" }.Concat(vehicleSummary));
        _vehicleDetails.ToolTip = $"Saved automation: {_report.Run.StartedAt.LocalDateTime:g} • {_report.Run.Status}";
        var tabs = new TabControl();
        var healthCheck = new DockPanel { Margin = new Thickness(6) };
        // The expander is recreated on each rebuild, so its starting state comes from
        // `_healthSummaryExpanded` rather than from the previous control.
        var summary = new Expander
        {
            Header = "Status",
            Content = HealthSummary(page),
            IsExpanded = _healthSummaryExpanded,
            Style = (Style)FindResource("ReportStatusExpander"),
            Margin = new Thickness(0, 0, 0, 6),
            ToolTip = "Show or hide status and pressure details"
        };
        AutomationProperties.SetAutomationId(summary, "ReportStatusExpander");
        AutomationProperties.SetName(summary, "Status and pressure details");
        // These handlers keep the field in step so the next rebuild, for example after a page
        // switch, reopens in the same state.
        summary.Expanded += (_, _) => _healthSummaryExpanded = true;
        summary.Collapsed += (_, _) => _healthSummaryExpanded = false;
        DockPanel.SetDock(summary, Dock.Top);
        healthCheck.Children.Add(summary);
        // Rows are pre-sorted by `AttentionPriority`, so with no custom sort, modules with DTCs
        // and updates come first and quiet modules come last.
        var modules = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            RowStyle = (Style)FindResource("ReportHealthCheckRow"),
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28)),
            MinRowHeight = 30,
            ColumnHeaderHeight = 32,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x44)),
            ItemsSource = page.Modules.Select(module => new ModuleRow(module, _report.HasAdditionalData(module))
            {
                Dtcs = SavedAutomationReport.HealthCheckControllers(page, module).SelectMany(controller => controller.Dtcs).ToArray()
            }).OrderBy(row => row.AttentionPriority).ToArray()
        };
        AddColumn(modules, "System / Module", nameof(ModuleRow.Name), 280);
        modules.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        modules.Columns[0].MinWidth = 225;
        var nameStyle = new Style(typeof(DataGridCell));
        // Name cell highlight rules: non-responding modules are dimmed, additional data is
        // accented, updates are bold and DTCs get a left border. Later triggers win when several
        // match, so the DTC look overrides the others.
        nameStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.IsNotResponding)), Value = true }
            .With(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8))));
        nameStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.HasAdditional)), Value = true }
            .With(Control.FontWeightProperty, FontWeights.Bold)
            .With(Control.ForegroundProperty, _accent));
        modules.Columns[0].CellStyle = nameStyle;
        nameStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.UpdateNeeded)), Value = true }
            .With(Control.FontWeightProperty, FontWeights.Bold)
            .With(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xfb, 0xbf, 0x24))));
        nameStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.HasDtc)), Value = true }
            .With(Control.FontWeightProperty, FontWeights.Bold)
            .With(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71)))
            .With(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71)))
            .With(Control.BorderThicknessProperty, new Thickness(3, 0, 0, 0)));
        // The displayed DTC text can be a code list or a placeholder, so sorting on it would not
        // order rows by how many faults they have.
        AddColumn(modules, "DTC", nameof(ModuleRow.Dtc), 150);
        // Sort by the DTC count rather than by the displayed code text.
        modules.Columns[modules.Columns.Count - 1].SortMemberPath = nameof(ModuleRow.DtcSortCount);
        // DTC cells are bold with a tinted background when the row has DTCs, and hovering shows
        // the full `DtcDetails` text.
        var dtcStyle = new Style(typeof(DataGridCell));
        dtcStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.HasDtc)), Value = true }
            .With(Control.FontWeightProperty, FontWeights.Bold).With(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71)))
            .With(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x2e, 0x12, 0x12))));
        dtcStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(nameof(ModuleRow.DtcDetails))));
        modules.Columns[modules.Columns.Count - 1].CellStyle = dtcStyle;
        ((DataGridBoundColumn)modules.Columns[modules.Columns.Count - 1]).ElementStyle.Setters.Add(new Setter(
            FrameworkElement.ToolTipProperty,
            new System.Windows.Data.Binding(nameof(ModuleRow.DtcDetails))));
        AddColumn(modules, "Monitor Status", nameof(ModuleRow.Monitor), 110);
        AddColumn(modules, "Calibration ID", nameof(ModuleRow.Calibration), 155);
        AddColumn(modules, "Update", nameof(ModuleRow.Update), 65);
        // The Update column sorts on the Yes/No flag, not on the per-calibration text, which may
        // span several lines.
        modules.Columns[modules.Columns.Count - 1].SortMemberPath = nameof(ModuleRow.UpdateNeeded);
        var updateStyle = new Style(typeof(DataGridCell));
        updateStyle.Triggers.Add(new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(ModuleRow.UpdateNeeded)), Value = true }
            .With(Control.FontWeightProperty, FontWeights.Bold)
            .With(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xfb, 0xbf, 0x24))));
        updateStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(nameof(ModuleRow.UpdateSummary))));
        modules.Columns[modules.Columns.Count - 1].CellStyle = updateStyle;
        AddColumn(modules, "Configure", nameof(ModuleRow.Configure), 82);
        AddColumn(modules, "RoB", nameof(ModuleRow.Rob), 48);
        // A template column has no binding path of its own, so `SortMemberPath` must be set for
        // header clicks to produce a sort.
        modules.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Communication",
            SortMemberPath = nameof(ModuleRow.Status),
            Width = 130,
            CellTemplate = (DataTemplate)FindResource("ReportCommunicationCell")
        });
        modules.ToolTip = "Red marks captured DTCs; amber marks calibration updates; blue marks additional saved data. Gray row shading marks modules that did not respond. DTCs and updates appear first by default. Click a column header to change the order.";
        // Sorting is taken over from the DataGrid so the choice is kept in `_healthSort` and can
        // be reapplied after a rebuild. Each click flips the direction: a column currently
        // Ascending becomes Descending, and any other state, including unsorted, becomes
        // Ascending.
        modules.Sorting += (_, args) =>
        {
            args.Handled = true;
            _healthSort = new SortDescription(args.Column.SortMemberPath,
                args.Column.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending);
            ApplyHealthSort(modules);
            _resetHealthSort.IsEnabled = true;
        };
        // Reapplies a sort stored before this rebuild, for example after a page switch or a return
        // from a module view.
        ApplyHealthSort(modules);
        // Selecting any row opens that module's detail view, which replaces this grid in `_body`.
        modules.SelectionChanged += (_, _) =>
        {
            if (modules.SelectedItem is ModuleRow row)
            {
                ShowModule(row.Module);
            }
        };
        healthCheck.Children.Add(modules);
        tabs.Items.Add(Tab("Captured Health Check", healthCheck, true));

        var supplemental = new TabControl();
        // The "Capture information" tab exists only when the page has Health Check capture data.
        // Its rows list fixed run facts, then every page field, then each capture summary pair,
        // then each report warning.
        if (page.Document.HealthCheck is { } capture)
        {
            var captureRows =
                new[]
                {
                    Row("Health Check capture state", capture.State),
                    Row("Displayed module count", capture.DisplayedControllerCount),
                    Row("Captured module count", capture.CapturedControllerCount),
                    Row("Displayed DTC count", capture.DisplayedDtcCount),
                    Row("Captured DTC count", capture.CapturedDtcCount),
                    Row("Odometer", page.Document.Vehicle.Odometer),
                    Row("Voltage", page.Document.Vehicle.Voltage),
                    Row("Automation result", _report.Run.Status),
                    Row("Automation details", _report.Run.Summary),
                    Row("Capture source", _report.Captures.FirstOrDefault()?.Provenance.CaptureSource)
                }
                .Concat(page.Fields.Select(field => Row($"{field.Group} / {field.Label}", field.Value)))
                .Concat(capture.SummaryFields.Select(field => Row(field.Key, field.Value)))
                .Concat(_report.Warnings.Select(warning => Row("Capture warning", warning)));
            supplemental.Items.Add(Tab("Capture information", Table(new[] { "Field", "Saved value" }, captureRows)));
        }
        if (page.OriginalTable is { } original)
        {
            // The column count is the larger of the header count and the widest row; an empty row
            // list counts as zero.
            var columns = Math.Max(original.Headers.Count, original.Rows.Select(row => row.Count).DefaultIfEmpty(0).Max());
            // Missing header names are filled in by position; for example, 2 headers and a 4-cell
            // row give the extra columns "Column 3" and "Column 4".
            var headers = Enumerable.Range(0, columns).Select(index => index < original.Headers.Count ? original.Headers[index] : $"Column {index + 1}").ToArray();
            supplemental.Items.Add(Tab("Original results", Table(headers, original.Rows, string.Join("\n", new[] { original.Title, original.Hint }.Where(value => !string.IsNullOrWhiteSpace(value))))));
        }
        // The "Report details" tab is only added when at least one of the two supplemental tabs
        // was built.
        if (supplemental.Items.Count > 0) tabs.Items.Add(Tab("Report details", supplemental));
        AddOtherTabs(tabs);
        _body.Content = tabs;
    }

    /// <summary>
    /// Applies `_healthSort` to the grid's collection view and marks the matching header. It does
    /// nothing when there is no stored sort or when no column in this grid sorts by that property.
    /// </summary>
    private void ApplyHealthSort(DataGrid modules)
    {
        if (_healthSort is not { } sort) return;
        var column = modules.Columns.FirstOrDefault(column => column.SortMemberPath == sort.PropertyName);
        if (column is null) return;
        // Every header arrow is cleared first so only the active column shows a sort direction.
        foreach (var current in modules.Columns) current.SortDirection = null;
        // Deferring the refresh means clearing and adding the sort cause one re-sort instead of
        // two, and the view never shows an unsorted step in between.
        using (((System.Windows.Data.CollectionView)modules.Items).DeferRefresh())
        {
            ((System.Windows.Data.CollectionView)modules.Items).SortDescriptions.Clear();
            ((System.Windows.Data.CollectionView)modules.Items).SortDescriptions.Add(sort);
        }
        column.SortDirection = sort.Direction;
    }

    /// <summary>
    /// Lays out three side-by-side panels for the page fields in the "Status", tire pressure and
    /// compensation pressure groups. The match on group name is exact, so fields with other group
    /// names do not appear here.
    /// </summary>
    private static UIElement HealthSummary(SavedHealthCheckPage page)
    {
        var grid = new Grid();
        for (var index = 0; index < 3; index++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (heading, group) in new[] { ("Status", "Status"), ("Tire Pressure / Threshold Value", "Tire Pressure / Threshold Value"), ("Compensation Pressure", "Compensation Pressure") })
        {
            var fields = page.Fields.Where(field => field.Group == group).ToArray();
            var panel = new StackPanel { Margin = new Thickness(8, 4, 8, 5) };
            // A field labelled "Unit" is not listed as a row; its value is added to the panel
            // heading instead, for example "Compensation Pressure" followed by the unit text.
            var unit = fields.FirstOrDefault(field => field.Label == "Unit")?.Value;
            var displayHeading = string.IsNullOrEmpty(unit) ? heading : $"{heading} {unit}";
            panel.Children.Add(Text(displayHeading, 13, true));
            // An empty group still gets its panel, with a "Not captured" note, so the three-column
            // layout stays fixed.
            if (fields.Length == 0) panel.Children.Add(Text("Not captured in this saved run", 12));
            foreach (var field in fields.Where(field => field.Label != "Unit"))
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                var label = Text($"{field.Label}: ", 12);
                label.Margin = new Thickness(0, 1, 4, 1);
                var value = Text(field.Value, 12, true);
                value.Margin = new Thickness(0, 1, 0, 1);
                Grid.SetColumn(value, 1);
                row.Children.Add(label);
                row.Children.Add(value);
                panel.Children.Add(row);
            }
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x44)),
                BorderThickness = new Thickness(1),
                Child = panel
            };
            // The column follows the group's position in the fixed list, matching the order of the
            // loop above.
            Grid.SetColumn(border, Array.IndexOf(new[] { "Status", "Tire Pressure / Threshold Value", "Compensation Pressure" }, group));
            grid.Children.Add(border);
        }
        return grid;
    }

    /// <summary>
    /// Replaces the body with tabs for one module's saved captures: DTCs, live data, freeze frames,
    /// RoB, monitors and capture details. Nothing happens when no Health Check page is selected.
    /// </summary>
    public void ShowModule(ModuleScan module)
    {
        var page = CurrentPage;
        if (page is null) return;
        // Column sort does not apply on this view, so reset is hidden until `ShowHealthCheck` runs
        // again.
        _resetHealthSort.Visibility = Visibility.Collapsed;
        _breadcrumb.Text = module.Name;
        var captures = _report.ForModule(module);
        var tabs = new TabControl();
        var controllers = SavedAutomationReport.HealthCheckControllers(page, module).ToArray();
        // DTC rows from the Health Check page come first and are labelled with the page label;
        // rows from each module capture follow, labelled with that capture's `Stamp` time.
        var dtcs = controllers.SelectMany(controller => controller.Dtcs).Select(dtc => Row(page.Label, dtc.Code, dtc.Description, dtc.Status)).Concat(captures.SelectMany(capture => capture.Controller.Dtcs.Select(dtc => Row(Stamp(capture), dtc.Code, dtc.Description, dtc.Status)))).ToArray();
        // A module counts as DTC-free when its Health Check count is exactly zero or any capture
        // recorded the `NoDtc` state; a null count alone does not qualify.
        var noDtc = module.DtcCount == 0 || captures.Any(capture => capture.Controller.State == VehicleExplorationReportState.NoDtc);
        // With no rows, the note tells "no entries" apart from "details not captured", and the tab
        // is still marked as holding data when the module was confirmed DTC-free.
        tabs.Items.Add(Tab("DTCs", Table(new[] { "Capture", "Code", "Description", "Status" }, dtcs,
            $"{page.Label}: DTC count {(module.DtcCount?.ToString() ?? "not captured")}. {(dtcs.Length == 0 ? (noDtc ? "No DTC entries in the saved results." : "DTC details were not captured.") : "Module captures below are labeled by capture time.")}",
            noDtc ? "No DTCs reported in the saved results." : null), dtcs.Length > 0 || noDtc));

        // A live-data row uses the observation's own time when present, otherwise the time its
        // capture completed or started.
        var liveRows = captures.SelectMany(capture => capture.Controller.LiveDataCaptures.SelectMany(data => data.Observations.Select(item => Row(item.Sequence, item.Parameter, item.Value, item.Unit, item.StatusOrFlag, item.ObservedAt?.LocalDateTime.ToString("g") ?? Stamp(capture), data.State)))).ToArray();
        tabs.Items.Add(Tab("Data List / Live Data", Table(new[] { "#", "Parameter", "Value", "Unit", "Status / column", "Captured at", "Capture state" }, liveRows, CaptureNote(captures, "Live", "DataList")), liveRows.Length > 0));
        var freezeRows = captures.SelectMany(capture => capture.Controller.FreezeFrames.SelectMany(frame => frame.Parameters.Select(item => Row(frame.DtcCode, item.Name, item.Sample, item.Value, item.Unit, frame.CapturedAt?.LocalDateTime.ToString("g") ?? Stamp(capture), frame.State)))).ToArray();
        tabs.Items.Add(Tab("Freeze Frame", Table(new[] { "DTC", "Parameter", "Sample", "Value", "Unit", "Captured at", "Capture state" }, freezeRows, CaptureNote(captures, "Freeze")), freezeRows.Length > 0));
        // A RoB record with raw fields becomes one row per field; a record without any becomes a
        // single "Details" row holding its detail text.
        var robRows = captures.SelectMany(capture => capture.Controller.RobRecords.SelectMany(record => record.RawFields.Count > 0
            ? record.RawFields.Select(field => Row(record.Label, field.Key, field.Value, record.DisplayedCount, record.State, Stamp(capture)))
            : new[] { Row(record.Label, "Details", record.Detail, record.DisplayedCount, record.State, Stamp(capture)) })).ToArray();
        tabs.Items.Add(Tab("RoB", Table(new[] { "Record", "Field", "Value", "Displayed count", "Capture state", "Captured at" }, robRows, CaptureNote(captures, "Rob", "RoB")), robRows.Length > 0));
        var monitorRows = captures.SelectMany(capture => capture.Controller.Monitors.Select(item => Row(item.Name, item.Status, item.Detail, Stamp(capture)))).ToArray();
        tabs.Items.Add(Tab("Monitors", Table(new[] { "Monitor", "Status", "Details", "Captured at" }, monitorRows, $"Health Check monitor summary: {module.MonitorStatus ?? "not captured"}. {CaptureNote(captures, "Monitor")}"), monitorRows.Length > 0));
        var completenessRows = captures.SelectMany(capture => capture.Completeness.Select(item => Row(item.Surface, item.State, item.Detail, Stamp(capture)))).ToArray();
        // The note lists each distinct, non-blank outcome detail from the captures; this tab is
        // never marked as holding data.
        tabs.Items.Add(Tab("Capture details", Table(new[] { "Screen / data", "State", "Details", "Captured at" }, completenessRows, string.Join("\n", captures.Select(capture => capture.Controller.OutcomeDetail).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct())), false));
        _body.Content = tabs;
    }

    /// <summary>
    /// Adds the run-wide CAN bus, vehicle control history and stored data tabs, built from every
    /// capture in the report rather than from the selected page.
    /// </summary>
    private void AddOtherTabs(TabControl tabs)
    {
        var captures = _report.Captures;
        // A bus with no nodes still produces one row, with its status (or its detail when status
        // is null) in the Status column.
        var canRows = captures.SelectMany(document => document.CanBuses.SelectMany(bus => bus.Nodes.Count > 0 ? bus.Nodes.Select(node => Row(bus.Name, node.Name, node.Address, node.Status, bus.State)) : new[] { Row(bus.Name, "", "", bus.Status ?? bus.Detail, bus.State) })).ToArray();
        tabs.Items.Add(Tab("CAN Bus", Table(new[] { "Bus", "Node", "Address", "Status", "Capture state" }, canRows), canRows.Length > 0));
        var controlRows = captures.SelectMany(document => document.VehicleControlHistory.Select(item => Row(item.Timestamp?.LocalDateTime.ToString("g"), item.Controller, item.Event, item.Detail, item.State))).ToArray();
        tabs.Items.Add(Tab("Vehicle Control History", Table(new[] { "Time", "Module", "Event", "Details", "Capture state" }, controlRows), controlRows.Length > 0));
        var storedRows = captures.SelectMany(document => document.StoredData.Select(item => Row(item.Name, item.Kind, item.Timestamp?.LocalDateTime.ToString("g"), item.Size, item.Detail, item.State))).ToArray();
        tabs.Items.Add(Tab("Stored Data", Table(new[] { "Name", "Type", "Time", "Size", "Details", "Capture state" }, storedRows), storedRows.Length > 0));
    }

    /// <summary>
    /// A tab marked as captured shows a trailing bullet and the accent brush, so tabs with saved
    /// rows stand out from empty ones.
    /// </summary>
    private TabItem Tab(string title, UIElement content, bool captured = false)
    {
        var label = new TextBlock
        {
            Text = captured ? $"{title}  •" : title,
            FontWeight = captured ? FontWeights.Bold : FontWeights.Normal,
            Foreground = captured ? _accent : Foreground,
            Margin = new Thickness(7, 5, 7, 5)
        };
        return new TabItem
        {
            Header = label,
            Content = content,
            ToolTip = captured ? "Saved information is available" : "Open to see capture availability"
        };
    }

    /// <summary>
    /// Grid row view over one module scan. Every display, sort and highlight value is recomputed
    /// from `Module` and `Dtcs` each time it is read.
    /// </summary>
    public sealed record ModuleRow(ModuleScan Module, bool HasAdditional)
    {
        public IReadOnlyList<VehicleExplorationReportDtc> Dtcs { get; init; } = [];
        public string Name => Module.Name;
        /// <summary>
        /// Codes are trimmed and grouped without regard to case, and blank codes are skipped. A
        /// code gets the "(Permanent only)" suffix only when every entry in its group is
        /// permanent-only, so one P0101 entry of each kind shows as plain "P0101".
        /// </summary>
        private string[] Codes => Dtcs.Where(dtc => !string.IsNullOrWhiteSpace(dtc.Code)).GroupBy(dtc => dtc.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key + (group.All(dtc => dtc.IsPermanentOnly) ? " (Permanent only)" : "")).ToArray();
        /// <summary>
        /// Either a positive Health Check count or at least one captured code marks the row as
        /// having DTCs.
        /// </summary>
        public bool HasDtc => (Module.DtcCount ?? 0) > 0 || Codes.Length > 0;
        /// <summary>
        /// Sorting uses the Health Check count when present, even if it differs from the number of
        /// captured codes.
        /// </summary>
        public int DtcSortCount => Module.DtcCount ?? Codes.Length;
        /// <summary>
        /// Default order: DTC and update → 0, DTC only → 1, update only → 2, neither → 3.
        /// </summary>
        public int AttentionPriority => HasDtc ? (UpdateNeeded ? 0 : 1) : (UpdateNeeded ? 2 : 3);
        /// <summary>
        /// With no codes, a row with DTCs shows "Code not captured"; otherwise it shows the count
        /// (which can be "0") or a dash when the count is null.
        /// </summary>
        public string Dtc => Codes.Length == 0 ? HasDtc ? "Code not captured"
            : Module.DtcCount?.ToString() ?? "—" : string.Join("\n", Codes);
        /// <summary>
        /// The first line always reports the Health Check count; each DTC then adds one line of its
        /// non-blank parts joined by bullets.
        /// </summary>
        public string DtcDetails => string.Join("\n", new[] { $"Health Check DTC count: {Module.DtcCount?.ToString() ?? "not captured"}" }
            .Concat(Dtcs.Select(dtc => string.Join(" • ", new[] { dtc.Code, dtc.Description, dtc.Status, dtc.IsPermanentOnly ? "Permanent only" : null }.Where(value => !string.IsNullOrWhiteSpace(value))))));
        public string Monitor => Module.MonitorStatus ?? "—";
        /// <summary>
        /// Structured calibrations are preferred; the parser only runs when the module has none,
        /// working from the raw calibration ID and update text.
        /// </summary>
        private IReadOnlyList<CalibrationUpdate> Entries => Module.Calibrations.Count > 0
            ? Module.Calibrations
            : HealthCheckCalibrationParser.Parse(Module.CalibrationId, Module.UpdateAvailable);
        public string Calibration => Entries.Count > 0
            ? string.Join("\n", Entries.Select(entry => entry.CalibrationId))
            : Module.CalibrationId ?? "—";
        public string Update => Entries.Count > 0
            ? string.Join("\n", Entries.Select(entry => entry.Update ?? "—"))
            : Module.UpdateAvailable ?? "—";
        /// <summary>
        /// The update flag is set only when the aggregated status equals "Yes", ignoring letter
        /// case.
        /// </summary>
        public bool UpdateNeeded => string.Equals(HealthCheckCalibrationParser.Aggregate(
            Entries, Module.UpdateAvailable), "Yes", StringComparison.OrdinalIgnoreCase);
        public string UpdateSummary => UpdateNeeded
            ? "Update needed: at least one calibration is marked Yes."
            : "Per-calibration update status as displayed at capture time.";
        public string Configure => Module.Configure ?? "—";
        public string Rob => Module.RobDisplay ?? Module.RobCount?.ToString() ?? "—";
        /// <summary>
        /// Both the spaced and the joined spelling count, after trimming and ignoring case.
        /// </summary>
        public bool IsNotResponding =>
            string.Equals(Module.Status?.Trim(), "Not responding", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Module.Status?.Trim(), "NotResponding", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Only the exact "Responding" value is renamed; other values pass through unchanged and
        /// null becomes "Unknown".
        /// </summary>
        public string Status => Module.Status == "Responding" ? "Communicating" : Module.Status ?? "Unknown";
        public string CommunicationDetails => IsNotResponding
            ? "This module did not respond during the selected Health Check."
            : Status;
        public string Details => HasAdditional ? "● Captured data" : "Health Check only";
    }

    /// <summary>
    /// Collects distinct "State: Detail" lines from capture completeness entries whose surface name
    /// contains any of the given words, ignoring case; for example "Rob" or "RoB" both match a
    /// surface named "RoB records".
    /// </summary>
    private static string CaptureNote(IReadOnlyList<SavedModuleCapture> captures, params string[] surfaces)
    {
        var values = captures.SelectMany(capture => capture.Completeness)
            .Where(item => surfaces.Any(surface => item.Surface?.Contains(surface, StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(item => $"{item.State}: {item.Detail}").Distinct().ToArray();
        return values.Length == 0 ? "Only saved values from this automation are shown." : string.Join("\n", values);
    }
    /// <summary>
    /// Uses the completion time when the capture has one, otherwise its start time, in local short
    /// date-time format.
    /// </summary>
    private static string Stamp(SavedModuleCapture capture) => (capture.CompletedAt ?? capture.StartedAt).LocalDateTime.ToString("g");
    /// <summary>
    /// Formats a nullable flag: true → "Yes", false → "No", null → "not captured".
    /// </summary>
    private static string Flag(bool? value) => value.HasValue ? value.Value ? "Yes" : "No" : "not captured";
    /// <summary>
    /// Turns each value into text with the current culture so every table row is an array of
    /// strings; null values become empty strings.
    /// </summary>
    private static string[] Row(params object?[] values) => values.Select(value => Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "").ToArray();
    private static TextBlock Text(string text, double size, bool bold = false, Brush? foreground = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(0xe2, 0xe8, 0xf0)),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 4)
    };
    /// <summary>
    /// Adds a wrapping text column whose tooltip repeats the cell value, so text cut off by the
    /// column width can still be read on hover.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string property, double width)
    {
        var cell = new Style(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cell.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
        cell.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(property)));
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(property),
            SortMemberPath = property,
            Width = width,
            ElementStyle = cell
        });
    }
    /// <summary>
    /// Builds the shared searchable table. Every row is padded with empty strings or cut to the
    /// header count, so a 2-cell row under 4 headers gains two blanks.
    /// </summary>
    private static UIElement Table(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> items, string? note = null, string? emptyMessage = null)
    {
        var rows = items.Select(row => Enumerable.Range(0, headers.Count).Select(index => index < row.Count ? row[index] : "").ToArray()).ToArray();
        var panel = new DockPanel { Margin = new Thickness(6) };
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The count label carries the note as its tooltip; with no rows it shows the empty message
        // or a default "Not captured" text.
        var count = Text(rows.Length == 0 ? emptyMessage ?? "Not captured • no saved rows are available for this screen." : $"{rows.Length} saved rows", 13, true);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(10, 0, 0, 0);
        count.ToolTip = note;
        var search = new TextBox { Height = 32, Padding = new Thickness(8, 4, 8, 4), MaxWidth = 420,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 280, ToolTip = "Search saved rows" };
        AutomationProperties.SetName(search, "Search saved rows");
        // The search box is only shown when there are rows; the filter handler below is still
        // attached.
        if (rows.Length > 0)
        {
            var searchLabel = Text("Search", 13, false, null);
            searchLabel.VerticalAlignment = VerticalAlignment.Center;
            searchLabel.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(searchLabel, Dock.Left);
            bar.Children.Add(searchLabel);
            DockPanel.SetDock(search, Dock.Left);
            bar.Children.Add(search);
        }
        bar.Children.Add(count);
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        // With no rows, the note is also shown at the bottom, trimmed to about two lines with the
        // full text in its tooltip.
        if (rows.Length == 0 && !string.IsNullOrWhiteSpace(note))
        {
            var absence = Text(note, 12);
            absence.MaxHeight = 38;
            absence.TextTrimming = TextTrimming.CharacterEllipsis;
            absence.ToolTip = note;
            DockPanel.SetDock(absence, Dock.Bottom);
            panel.Children.Add(absence);
        }
        var grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28)),
            MinRowHeight = 34,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x44)),
            ColumnHeaderHeight = 34,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = rows
        };
        for (var index = 0; index < headers.Count; index++)
        {
            // Column widths are picked by header text, with 165 for any header not listed.
            var width = headers[index] switch { "#" => 40, "Parameter" or "Description" or "Details" => 280, "Unit" => 65, "Value" => 120, "Capture state" => 110, "Status / column" => 140, "Captured at" => 160, _ => 165 };
            // The binding path indexes into each row's string array, so column i shows row[i].
            AddColumn(grid, headers[index], $"[{index}]", width);
        }
        // Filters over the padded rows rather than the grid's current items, so each change of
        // search text starts from the full set. A row matches when any cell contains the text,
        // ignoring case, and empty text matches every row.
        search.TextChanged += (_, _) =>
        {
            var filtered = rows.Where(row => row.Any(value => value.Contains(search.Text, StringComparison.OrdinalIgnoreCase))).ToArray();
            grid.ItemsSource = filtered;
            count.Text = $"{filtered.Length} of {rows.Length} saved rows";
        };
        panel.Children.Add(grid);
        return panel;
    }
}

/// <summary>
/// Lets a data trigger's setters be added inline while the trigger is being built.
/// </summary>
static class TriggerExtensions
{
    /// <summary>
    /// Adds a setter and returns the same trigger, so calls can be chained inside a `Triggers.Add`
    /// argument.
    /// </summary>
    public static DataTrigger With(this DataTrigger trigger, DependencyProperty property, object value)
    {
        trigger.Setters.Add(new Setter(property, value));
        return trigger;
    }
}
