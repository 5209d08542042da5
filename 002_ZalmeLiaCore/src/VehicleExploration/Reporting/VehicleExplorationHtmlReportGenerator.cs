/*
 * Turns a vehicle exploration report document into one self-contained HTML page, and can also
 * write that page to disk. Render first builds the controller views: each gets a stable anchor and
 * an attention flag, and the list is sorted with attention items first. It then appends the page
 * from top to bottom through the section helpers, which all share one StringBuilder, so the order
 * of the calls is the order of the page. Every data value goes through E, which turns null or
 * blank into "Not observed" and HTML-encodes everything else. The inline script at the end filters
 * the controller index and the live-data tables using the data-* attributes these helpers write,
 * and it opens every details block for printing.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Holds no instance state. Every helper is static, and the output depends only on the arguments
/// passed in, so the instance methods only give callers an object to call through.
/// </summary>
public sealed class VehicleExplorationHtmlReportGenerator
{
    /// <summary>
    /// Shown as a timing note in every controller's live-data section, including controllers with
    /// no captures, because rows in one table were read at different moments.
    /// </summary>
    private const string LiveDataCaveat = "Rows were observed over the displayed capture interval and are not a synchronized instant.";
    // -- CSS / JS ---------------------------------------------------------
    // The dark theme is applied without JavaScript (the report opens correctly
    // from a cached or offline file). The style block and the small filtering
    // script are inlined so the HTML file remains a single self-contained
    // artifact suitable for technician sharing and print-to-PDF.
    private const string ReportCss = """
<style>
:root {
  color-scheme: dark;
  --bg: #0A101E;
  --top: #0A0F1C;
  --side: #070C16;
  --card: #101828;
  --card-alt: #0D1422;
  --hover: #152036;
  --border: #1E2A44;
  --input: #0B1322;
  --input-border: #28395C;
  --accent: #2563EB;
  --accent-hover: #3B82F6;
  --accent-soft: #14233F;
  --accent-text: #93C5FD;
  --text: #F1F5F9;
  --secondary: #94A3B8;
  --muted: #64748B;
  --success: #22C55E;
  --success-soft: #0B2A1C;
  --warning: #F59E0B;
  --warning-soft: #2E2008;
  --danger: #F87171;
  --danger-soft: #2E1212;
  --radius: 10px;
  font-family: "Segoe UI", system-ui, sans-serif;
}
* { box-sizing: border-box; }
html { scroll-behavior: smooth; }
body { margin: 0; background: var(--bg); color: var(--text); line-height: 1.5; }
a { color: var(--accent-text); text-underline-offset: .2em; }
a:hover { color: #BFDBFE; }
a:focus-visible, button:focus-visible, input:focus-visible, select:focus-visible, summary:focus-visible {
  outline: 3px solid #60A5FA; outline-offset: 3px; border-radius: 4px;
}
.skip-link { position: fixed; z-index: 1000; left: 1rem; top: -6rem; background: white; color: #111827; padding: .75rem 1rem; border-radius: 6px; }
.skip-link:focus { top: 1rem; }
.shell { width: min(1180px, calc(100% - 32px)); margin-inline: auto; }
.hero { background: linear-gradient(135deg, #0A0F1C 0%, #101D35 70%, #14233F 100%); border-bottom: 1px solid var(--border); }
.hero__inner { display: grid; grid-template-columns: 1fr auto; gap: 1.4rem; padding-block: 2rem 1.5rem; }
.hero h1 { margin: .15rem 0; font-size: clamp(1.7rem, 3vw, 2.65rem); line-height: 1.1; }
.hero__status { align-self: start; }
.hero__facts, .inline-facts, .raw-fields { grid-column: 1 / -1; display: grid; grid-template-columns: repeat(auto-fit, minmax(140px, 1fr)); gap: .75rem; margin: 0; }
.hero__facts div, .inline-facts div, .raw-fields div { min-width: 0; }
dt { color: var(--secondary); font-size: .72rem; text-transform: uppercase; letter-spacing: .06em; font-weight: 650; }
dd { margin: .14rem 0 0; overflow-wrap: anywhere; }
.hero__detail { grid-column: 1 / -1; margin: 0; color: var(--secondary); }
.vin, .mono { font-family: Consolas, "Cascadia Mono", ui-monospace, monospace; }
.vin { margin: .55rem 0 0; color: var(--accent-text); letter-spacing: .04em; overflow-wrap: anywhere; }
.eyebrow { margin: 0 0 .28rem; color: var(--accent-text); font-size: .72rem; font-weight: 750; letter-spacing: .11em; }
.section-nav { position: sticky; top: 0; z-index: 20; background: rgba(7, 12, 22, .96); border-bottom: 1px solid var(--border); backdrop-filter: blur(10px); }
.section-nav__inner { display: flex; gap: .2rem; overflow-x: auto; padding-block: .45rem; scrollbar-width: thin; }
.section-nav a { flex: 0 0 auto; padding: .5rem .7rem; border-radius: 7px; color: var(--secondary); text-decoration: none; font-size: .82rem; }
.section-nav a:hover, .section-nav a:focus-visible { color: var(--text); background: var(--accent-soft); }
.report-section { padding-block: 2.3rem .4rem; scroll-margin-top: 4rem; }
h2 { margin: 0 0 1rem; font-size: clamp(1.35rem, 2.5vw, 1.8rem); }
h3, h4, h5 { color: var(--text); }
h4 { margin: 1.5rem 0 .65rem; }
h5 { display: inline-block; margin: 0 .7rem .6rem 0; }
.section-heading, .controller-card__header, .card-header { display: flex; justify-content: space-between; align-items: flex-start; gap: 1rem; }
.count-bubble { display: grid; place-items: center; min-width: 2.2rem; height: 2.2rem; padding-inline: .5rem; border-radius: 999px; background: var(--danger-soft); border: 1px solid #7F1D1D; color: var(--danger); font-weight: 750; }
.card { background: var(--card); border: 1px solid var(--border); border-radius: var(--radius); padding: 1rem; }
.metric-grid { display: grid; grid-template-columns: repeat(4, 1fr); gap: .75rem; }
.metric { display: flex; flex-direction: column; }
.metric strong { font-size: 1.85rem; color: var(--accent-text); }
.metric span { font-weight: 700; }
.metric small { color: var(--muted); margin-top: .2rem; }
.coverage-summary { margin-top: .8rem; }
.health-check-summary { margin-top: .8rem; }
.coverage-summary h3 { margin-top: 0; }
.state-grid { display: grid; grid-template-columns: repeat(4, minmax(0, 1fr)); gap: .55rem; margin-top: .8rem; }
.state-grid div { display: flex; align-items: center; justify-content: space-between; gap: .5rem; background: var(--card-alt); padding: .55rem; border-radius: 7px; }
.badge { display: inline-flex; align-items: center; width: max-content; max-width: 100%; padding: .22rem .55rem; border: 1px solid; border-radius: 6px; font-size: .73rem; line-height: 1.2; font-weight: 700; overflow-wrap: anywhere; }
.badge--success { color: #86EFAC; background: var(--success-soft); border-color: #14532D; }
.badge--warning { color: #FCD34D; background: var(--warning-soft); border-color: #78350F; }
.badge--permanent { color: #93C5FD; background: #0C2A4D; border-color: #1D4ED8; }
.badge--danger { color: var(--danger); background: var(--danger-soft); border-color: #7F1D1D; }
.badge--muted { color: var(--secondary); background: #16213B; border-color: #27375C; }
.attention-list { list-style: none; margin: 0; padding: 0; display: grid; gap: .6rem; }
.attention-item { display: grid; grid-template-columns: auto 1fr auto; gap: .8rem; align-items: center; }
.attention-item p { margin: .16rem 0 0; color: var(--secondary); }
.deep-link { white-space: nowrap; }
.empty-state { display: flex; align-items: center; gap: .75rem; color: var(--secondary); }
.empty-state strong { color: var(--text); }
.empty-state span { display: block; }
.empty-state--success { border-color: #14532D; }
.filter-card { display: grid; grid-template-columns: 2fr 1fr; gap: .7rem 1rem; margin-bottom: .8rem; }
.filter-card div { display: flex; flex-direction: column; gap: .3rem; }
label { color: var(--secondary); font-size: .78rem; font-weight: 700; }
input, select { width: 100%; min-height: 2.55rem; padding: .55rem .7rem; color: var(--text); background: var(--input); border: 1px solid var(--input-border); border-radius: 7px; font: inherit; }
.filter-help { margin: 0; font-size: .8rem; }
.filter-status { align-self: end; justify-self: end; color: var(--accent-text); font-size: .82rem; }
.table-scroll { overflow-x: auto; }
.table-scroll.card { padding: .35rem .7rem .7rem; }
table { width: 100%; border-collapse: collapse; font-size: .86rem; }
.table-scroll table { min-width: 680px; }
.live-capture .table-scroll table { min-width: 900px; }
caption { padding: .5rem 0; color: var(--secondary); text-align: left; font-size: .78rem; }
th, td { padding: .65rem .55rem; border-bottom: 1px solid var(--border); text-align: left; vertical-align: top; overflow-wrap: break-word; word-break: normal; }
thead th { color: var(--secondary); font-size: .72rem; text-transform: uppercase; letter-spacing: .04em; }
tbody tr:last-child > * { border-bottom: 0; }
tbody tr:hover { background: var(--card-alt); }
.mismatch { color: var(--danger); font-size: .72rem; white-space: nowrap; }
.controller-details { display: grid; gap: .8rem; min-width: 0; }
.controller-details > h2 { margin-bottom: 0; }
.controller-card { scroll-margin-top: 4rem; min-width: 0; width: 100%; max-width: 100%; }
.controller-card__header > div { min-width: 0; }
.controller-card__header h3 { margin: 0; font-size: 1.25rem; }
.inline-facts { margin-top: .9rem; padding: .7rem; background: var(--card-alt); border-radius: 8px; }
.outcome-detail { color: var(--secondary); }
.dtc-code { color: #FCA5A5; }
.dtc-footnote { margin: .75rem 0 0; padding: .7rem; color: var(--secondary); background: #0B203A; border-left: 3px solid #3B82F6; border-radius: 0 6px 6px 0; font-size: .82rem; }
.detail-block { margin-top: .75rem; border: 1px solid var(--border); border-radius: 8px; background: var(--card-alt); }
.detail-block summary { display: flex; justify-content: space-between; align-items: center; gap: .7rem; padding: .7rem; cursor: pointer; font-weight: 700; }
.detail-block > :not(summary) { margin-inline: .75rem; }
.detail-block > .table-scroll { margin-bottom: .75rem; }
.summary-count { display: grid; place-items: center; min-width: 1.65rem; height: 1.65rem; border-radius: 999px; background: var(--accent-soft); color: var(--accent-text); font-size: .74rem; }
.source-note { padding: .65rem; color: var(--secondary); background: #0B1526; border-left: 3px solid var(--accent); border-radius: 0 6px 6px 0; }
.nested-section { padding: .75rem 0; border-top: 1px solid var(--border); }
.empty-inline, .muted { color: var(--secondary); }
.live-capture { margin-top: .75rem; padding: .75rem; border: 1px solid var(--border); border-radius: 8px; background: var(--card-alt); }
.capture-meta { display: flex; flex-wrap: wrap; align-items: center; gap: .55rem 1rem; color: var(--secondary); font-size: .8rem; }
.live-search-label { display: block; margin: .8rem 0 .25rem; }
.live-search { max-width: 34rem; }
.back-link { margin-bottom: 0; text-align: right; font-size: .82rem; }
.card-grid { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: .75rem; }
.card-header h3 { margin: 0; }
.node-list { list-style: none; margin: .8rem 0 0; padding: 0; }
.node-list li { display: flex; justify-content: space-between; gap: 1rem; padding: .45rem 0; border-top: 1px solid var(--border); }
.provenance-grid { display: grid; grid-template-columns: 1.3fr 1fr; gap: 1rem; margin-bottom: .8rem; }
.provenance-grid dl { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: .65rem; margin: 0; }
.provenance-grid h3 { margin-top: 0; }
.hash { max-width: 24rem; word-break: break-all; }
.legal-note { color: var(--muted); font-size: .78rem; }
.report-footer { margin-top: 2.5rem; padding: 1.2rem 0; background: var(--top); border-top: 1px solid var(--border); }
.report-footer .shell { display: flex; justify-content: space-between; gap: 1rem; color: var(--secondary); }
.report-footer strong { color: var(--text); }
.sr-only { position: absolute !important; width: 1px !important; height: 1px !important; padding: 0 !important; margin: -1px !important; overflow: hidden !important; clip: rect(0, 0, 0, 0) !important; white-space: nowrap !important; border: 0 !important; }
[hidden] { display: none !important; }
@media (max-width: 760px) {
  .hero__inner { grid-template-columns: 1fr; }
  .hero__status, .hero__facts, .hero__detail { grid-column: 1; }
  .metric-grid, .state-grid, .card-grid { grid-template-columns: repeat(2, minmax(0, 1fr)); }
  .filter-card, .provenance-grid { grid-template-columns: 1fr; }
  .filter-status { justify-self: start; }
  .attention-item { grid-template-columns: 1fr; }
  .attention-item .deep-link { justify-self: start; }
  .provenance-grid dl { grid-template-columns: 1fr; }
}
@media (max-width: 460px) {
  .shell { width: min(100% - 20px, 1180px); }
  .metric-grid, .state-grid, .card-grid { grid-template-columns: 1fr; }
  .hero__facts, .inline-facts, .raw-fields { grid-template-columns: 1fr 1fr; }
  .report-footer .shell { flex-direction: column; }
}
@media (prefers-reduced-motion: reduce) { html { scroll-behavior: auto; } }
@page { size: auto; margin: 12mm; }
@media print {
  :root { color-scheme: light; --bg: #fff; --card: #fff; --card-alt: #F8FAFC; --border: #CBD5E1; --text: #0F172A; --secondary: #334155; --muted: #475569; --accent-text: #1D4ED8; --success-soft: #DCFCE7; --warning-soft: #FEF3C7; --danger-soft: #FEE2E2; }
  html { scroll-behavior: auto; }
  body { background: white; color: #0F172A; font-size: 9.5pt; }
  .skip-link, .section-nav, .filter-card, .live-search-label, .live-search, .back-link, .report-footer { display: none !important; }
  .hero { background: white; border: 2px solid #1E3A8A; border-radius: 8px; }
  .hero__inner { padding: 10mm; }
  .report-section { width: 100%; padding-top: 8mm; }
  .card, .detail-block, .live-capture { background: white; box-shadow: none; break-inside: avoid; }
  .controller-card { break-before: page; }
  .controller-card:first-of-type { break-before: auto; }
  details > * { display: block !important; }
  summary { color: #0F172A; }
  .table-scroll { overflow: visible; }
  table { min-width: 0 !important; font-size: 8pt; }
  thead { display: table-header-group; }
  tr { break-inside: avoid; }
  a { color: #0F172A; text-decoration: none; }
  a[href]::after { content: none; }
  .badge--success { color: #166534; }
  .badge--warning { color: #92400E; }
  .badge--permanent { color: #1D4ED8; background: #EFF6FF; border-color: #60A5FA; }
  .badge--danger { color: #991B1B; }
  .badge--muted { color: #334155; background: #E2E8F0; border-color: #94A3B8; }
  .dtc-footnote { color: #334155; background: #EFF6FF; }
  .source-note { background: #EFF6FF; }
}
</style>
""";

    /// <summary>
    /// Runs once, when the end of the body is parsed, because AppendDocumentEnd places it after all
    /// markup. It collects the controller rows and wires the search input and state select by their
    /// ids. It hides rows through the hidden attribute, which the CSS forces to display:none. The
    /// live-search inputs find their table through data-table. The print handlers save the open
    /// state of each details block by its index, open them all, and restore them afterwards, so the
    /// index order must not change between the two events.
    /// </summary>
    private const string ReportScript = """
<script>
(() => {
  'use strict';
  const normalize = value => (value || '').toLocaleLowerCase();
  const search = document.getElementById('controller-search');
  const state = document.getElementById('controller-state-filter');
  const rows = Array.from(document.querySelectorAll('[data-controller-row]'));
  const status = document.getElementById('controller-filter-status');
  const filterControllers = () => {
    const term = normalize(search && search.value);
    const wanted = state ? state.value : 'all';
    let shown = 0;
    rows.forEach(row => {
      const matchesText = !term || normalize(row.dataset.search).includes(term);
      const matchesState = wanted === 'all' ||
        (wanted === 'attention' && row.dataset.attention === 'true') ||
        row.dataset.state === wanted;
      row.hidden = !(matchesText && matchesState);
      if (!row.hidden) shown += 1;
    });
    if (status) status.textContent = `${shown} controller${shown === 1 ? '' : 's'} shown`;
  };
  if (search) search.addEventListener('input', filterControllers);
  if (state) state.addEventListener('change', filterControllers);

  document.querySelectorAll('[data-live-search]').forEach(input => {
    input.addEventListener('input', () => {
      const table = document.getElementById(input.dataset.table);
      const term = normalize(input.value);
      if (!table) return;
      table.querySelectorAll('[data-live-row]').forEach(row => {
        row.hidden = !!term && !normalize(row.dataset.search).includes(term);
      });
    });
  });

  let detailsState = [];
  window.addEventListener('beforeprint', () => {
    detailsState = Array.from(document.querySelectorAll('details')).map(item => item.open);
    document.querySelectorAll('details').forEach(item => { item.open = true; });
  });
  window.addEventListener('afterprint', () => {
    document.querySelectorAll('details').forEach((item, index) => {
      item.open = detailsState[index] || false;
    });
  });
})();
</script>
""";

    /// <summary>
    /// Builds the full page in one pass. The helper calls below emit the page in source order, and
    /// the section ids they write must match the navigator links and the attention-item anchors.
    /// </summary>
    public string Render(VehicleExplorationReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The anchor comes from the controller's position in the document before sorting, so
        // "controller-1" is always the first input controller, wherever it appears after sorting.
        // OrderByDescending on the bool puts attention controllers first. The stable ThenBy then
        // sorts by name, ignoring case, and keeps input order for equal names.
        var controllers = document.Controllers
            .Select((controller, index) => new ControllerView(controller, $"controller-{index + 1}", ControllerNeedsAttention(controller)))
            .OrderByDescending(view => view.NeedsAttention)
            .ThenBy(view => view.Controller.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The initial 64 KiB capacity only cuts down on reallocations. The builder grows past it
        // for large reports.
        var html = new StringBuilder(64 * 1024);
        AppendDocumentStart(html, document);
        AppendHero(html, document);
        AppendNavigator(html);
        // tabindex -1 lets the skip link move focus onto main even though main is not normally
        // focusable.
        html.AppendLine("<main id=\"main-content\" tabindex=\"-1\">");
        // Controller-level attention items come from the already sorted views, so they appear in
        // the same order as in the controller index.
        AppendNeedsAttention(html, document, controllers);
        AppendExecutiveSummary(html, document);
        AppendControllerIndex(html, controllers);
        AppendControllerDetails(html, controllers);
        AppendCanBuses(html, document.CanBuses);
        AppendVehicleControlHistory(html, document.VehicleControlHistory);
        AppendStoredData(html, document.StoredData);
        AppendReconciliation(html, document.Reconciliations);
        AppendCompleteness(html, document.Completeness);
        AppendProvenance(html, document);
        html.AppendLine("</main>");
        AppendDocumentEnd(html);
        return html.ToString();
    }

    /// <summary>
    /// Convenience overload that lets the adapter build the document. reportDirectory defaults to
    /// null here, unlike the WriteAsync run overload, which passes the output folder.
    /// </summary>
    public string Render(
        ExplorationRun run,
        string? reportDirectory = null,
        DateTimeOffset? generatedAt = null) => Render(
        VehicleExplorationReportAdapter.FromRun(
            run,
            reportDirectory,
            generatedAt));

    /// <summary>
    /// Renders the whole page into memory, then writes it in one call and returns the absolute path
    /// that was written. Null or blank paths throw before the policy check runs.
    /// </summary>
    public async Task<string> WriteAsync(
        VehicleExplorationReportDocument document,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // The path policy runs on the caller's raw path, before GetFullPath resolves it, so it
        // rejects values by their original form.
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(outputPath);
        var fullPath = Path.GetFullPath(outputPath);
        // GetDirectoryName returns null only for a root path, so the fallback is then the working
        // directory. CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? ".");
        // UTF8Encoding(false) writes no byte-order mark, which matches the page's own meta charset
        // declaration of utf-8.
        await File.WriteAllTextAsync(
            fullPath,
            Render(document),
            new UTF8Encoding(false),
            cancellationToken);
        return fullPath;
    }

    /// <summary>
    /// Resolves the output path first and passes its folder to the adapter as the report directory,
    /// then hands off to the document overload. That overload repeats the argument checks and
    /// applies the path policy to the absolute path.
    /// </summary>
    public Task<string> WriteAsync(
        ExplorationRun run,
        string outputPath,
        DateTimeOffset? generatedAt = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var fullPath = Path.GetFullPath(outputPath);
        var document = VehicleExplorationReportAdapter.FromRun(
            run,
            Path.GetDirectoryName(fullPath),
            generatedAt);
        return WriteAsync(document, fullPath, cancellationToken);
    }

    // -- HTML shell, header, sticky section navigator ---------------------
    private static void AppendDocumentStart(StringBuilder html, VehicleExplorationReportDocument document)
    {
        // The same vehicle text feeds both the title and the h1. A vehicle with no year, make or
        // model gives "Vehicle not observed".
        var title = VehicleDisplay(document.Vehicle);
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        html.AppendLine("<meta name=\"color-scheme\" content=\"dark light\">");
        // The policy allows only the inline style and script blocks and data: images. It blocks
        // external fetches, forms, plugins and base changes, so anything added later as an
        // external file or network call will not load when the page is opened.
        html.AppendLine("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; img-src data:; object-src 'none'; base-uri 'none'; form-action 'none'; connect-src 'none'\">");
        html.Append("<title>AutOEMate Vehicle Exploration — ").Append(E(title)).AppendLine("</title>");
        html.AppendLine(ReportCss);
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        // Positioned off-screen until it gets focus, then slides in. It targets the main element's
        // id.
        html.AppendLine("<a class=\"skip-link\" href=\"#main-content\">Skip to report content</a>");
    }

    /// <summary>
    /// The header facts all go through AppendDefinition, so a missing odometer, voltage, version or
    /// source shows "Not observed" rather than an empty cell.
    /// </summary>
    private static void AppendHero(StringBuilder html, VehicleExplorationReportDocument document)
    {
        html.AppendLine("<header class=\"hero\">");
        html.AppendLine("<div class=\"shell hero__inner\">");
        html.AppendLine("<div>");
        html.AppendLine("<p class=\"eyebrow\">AUTOEMATE · VEHICLE EXPLORATION</p>");
        html.Append("<h1>").Append(E(VehicleDisplay(document.Vehicle))).AppendLine("</h1>");
        // E is applied to the VIN, so a missing VIN reads "VIN Not observed", never a bare "VIN".
        html.Append("<p class=\"vin\" aria-label=\"Vehicle identification number\">VIN ").Append(E(document.Vehicle.Vin)).AppendLine("</p>");
        html.AppendLine("</div>");
        // The overall badge colour comes from StateClass and its text from StateLabel. These are
        // the same pair used for every state badge in the page.
        html.Append("<div class=\"hero__status\"><span class=\"badge ").Append(StateClass(document.OverallState)).Append("\">").Append(E(StateLabel(document.OverallState))).AppendLine("</span></div>");
        html.AppendLine("<dl class=\"hero__facts\">");
        AppendDefinition(html, "Odometer", document.Vehicle.Odometer);
        AppendDefinition(html, "Voltage", document.Vehicle.Voltage);
        // Session timestamps that are default or null both show "Not observed". Otherwise they use
        // the fixed invariant format that includes the offset.
        AppendDefinition(html, "Started", FormatTimestamp(document.Session.StartedAt));
        AppendDefinition(html, "Completed", FormatTimestamp(document.Session.CompletedAt));
        AppendDefinition(html, "GTS+", document.Provenance.GtsVersion);
        AppendDefinition(html, "Source", document.Provenance.CaptureSource);
        html.AppendLine("</dl>");
        // The status detail paragraph is left out entirely when blank, instead of showing a "Not
        // observed" placeholder.
        if (!string.IsNullOrWhiteSpace(document.Session.StatusDetail))
        {
            html.Append("<p class=\"hero__detail\">").Append(E(document.Session.StatusDetail)).AppendLine("</p>");
        }

        html.AppendLine("</div>");
        html.AppendLine("</header>");
    }

    /// <summary>
    /// Every href here must match a section id written by a later helper. The controller detail
    /// section has no id, so it has no link.
    /// </summary>
    private static void AppendNavigator(StringBuilder html)
    {
        html.AppendLine("""
<nav class="section-nav" aria-label="Report sections">
  <div class="shell section-nav__inner">
    <a href="#needs-attention">Needs Attention</a>
    <a href="#summary">Summary</a>
    <a href="#controllers">Controllers</a>
    <a href="#can-bus">CAN</a>
    <a href="#vch">VCH</a>
    <a href="#stored-data">Stored Data</a>
    <a href="#reconciliation">Reconciliation</a>
    <a href="#completeness">Coverage</a>
    <a href="#provenance">Provenance</a>
  </div>
</nav>
""");
    }

    // -- Needs attention / executive summary / coverage -------------------
    private static void AppendNeedsAttention(
        StringBuilder html,
        VehicleExplorationReportDocument document,
        IReadOnlyList<ControllerView> controllers)
    {
        // Permanent-only DTCs remain visible in the tables below, but they are
        // not counted as technician priorities here.
        var items = new List<AttentionItem>();
        // One controller can add up to three items: actionable DTCs, a coverage-failure outcome,
        // and a count mismatch. These are the same three tests that ControllerNeedsAttention
        // applies.
        foreach (var view in controllers)
        {
            var controller = view.Controller;
            var permanentCount = controller.Dtcs.Count(dtc => dtc.IsPermanentOnly);
            // Example: 3 DTC rows with 1 permanent-only gives 2 actionable. The detail then reads
            // "2 captured DTCs to review; 1 additional permanent-only DTC retained for
            // information". A controller whose DTCs are all permanent-only adds no item here.
            var actionableCount = controller.Dtcs.Count - permanentCount;
            if (actionableCount > 0)
            {
                items.Add(new AttentionItem(
                    Display(controller.Name),
                    $"{actionableCount} captured DTC{Plural(actionableCount)} to review" +
                    (permanentCount > 0 ? $"; {permanentCount} additional permanent-only DTC{Plural(permanentCount)} retained for information" : string.Empty),
                    view.Anchor,
                    VehicleExplorationReportState.Failed,
                    BadgeLabel: "DTC present"));
            }

            // Partial, Unavailable, TimedOut and Failed count as failures. PolicySkipped and
            // NotObserved do not, so those outcomes never appear in this list.
            if (IsCoverageFailure(controller.State))
            {
                items.Add(new AttentionItem(
                    Display(controller.Name),
                    "Controller outcome: " + StateLabel(controller.State) + ". " + Display(controller.OutcomeDetail),
                    view.Anchor,
                    controller.State));
            }

            if (controller.DisplayedDtcCount is { } displayed)
            {
                // Example: displayed 2, with 3 rows of which 1 is permanent-only, on a reconciled
                // controller, counts as a supplement, so no mismatch item is added. If displayed
                // were 1, or the controller were unreconciled, the mismatch item would be added.
                if (displayed != controller.Dtcs.Count &&
                    !IsPermanentOnlySupplement(controller, displayed))
                {
                    items.Add(new AttentionItem(
                        Display(controller.Name),
                        $"DTC count mismatch: GTS displayed {displayed}; {controller.Dtcs.Count} detail record{Plural(controller.Dtcs.Count)} captured.",
                        view.Anchor,
                        VehicleExplorationReportState.Failed,
                        BadgeLabel: "Count mismatch"));
                }
            }
        }

        // Bus, reconciliation and coverage items link to their section ids rather than to a
        // controller, so these strings must track the ids used by the later sections.
        foreach (var bus in document.CanBuses.Where(bus => IsCoverageFailure(bus.State)))
        {
            items.Add(new AttentionItem("CAN · " + Display(bus.Name), StateLabel(bus.State) + ". " + Display(bus.Detail), "can-bus", bus.State));
        }

        foreach (var comparison in document.Reconciliations.Where(item => IsCoverageFailure(item.State)))
        {
            items.Add(new AttentionItem("Reconciliation · " + Display(comparison.Surface), Display(comparison.Detail), "reconciliation", comparison.State));
        }

        foreach (var entry in document.Completeness.Where(entry => IsCoverageFailure(entry.State)))
        {
            items.Add(new AttentionItem("Coverage · " + Display(entry.Surface), StateLabel(entry.State) + ". " + Display(entry.Detail), "completeness", entry.State));
        }

        html.AppendLine("<section id=\"needs-attention\" class=\"shell report-section\" aria-labelledby=\"needs-attention-heading\">");
        html.AppendLine("<div class=\"section-heading\">");
        html.AppendLine("<div><p class=\"eyebrow\">TRIAGE</p><h2 id=\"needs-attention-heading\">Needs Attention</h2></div>");
        // The aria-label repeats the count with a noun, so screen readers announce, for example,
        // "4 attention items" rather than a bare number.
        html.Append("<span class=\"count-bubble\" aria-label=\"").Append(items.Count.ToString(CultureInfo.InvariantCulture)).Append(" attention items\">").Append(items.Count.ToString(CultureInfo.InvariantCulture)).AppendLine("</span>");
        html.AppendLine("</div>");
        // An empty list states only what was captured and points to Coverage. It never says the
        // vehicle is healthy.
        if (items.Count == 0)
        {
            html.AppendLine("<div class=\"card empty-state empty-state--success\"><strong>No captured DTCs requiring review or communication failures require attention.</strong><span>Permanent-only DTCs, if present, remain listed as information. This statement is limited to captured evidence; review Coverage for anything not observed.</span></div>");
        }
        else
        {
            html.AppendLine("<ol class=\"attention-list\">");
            foreach (var item in items)
            {
                html.Append("<li class=\"card attention-item\"><span class=\"badge ").Append(StateClass(item.State)).Append("\">").Append(E(item.BadgeLabel ?? StateLabel(item.State))).Append("</span><div><strong>").Append(E(item.Label)).Append("</strong><p>").Append(E(item.Detail)).Append("</p></div>");
                // The anchor is checked because AttentionItem allows a null anchor. Every item
                // built above does set one, so the Review link currently always appears.
                if (!string.IsNullOrWhiteSpace(item.Anchor))
                {
                    html.Append("<a class=\"deep-link\" href=\"#").Append(E(item.Anchor)).Append("\">Review<span class=\"sr-only\"> ").Append(E(item.Label)).Append("</span></a>");
                }

                html.AppendLine("</li>");
            }

            html.AppendLine("</ol>");
        }

        html.AppendLine("</section>");
    }

    private static void AppendExecutiveSummary(StringBuilder html, VehicleExplorationReportDocument document)
    {
        // Keep executive counts faithful to all captured evidence while making
        // the fault list directly answer the technician question. Permanent-only
        // rows remain present in each controller table and in the totals below.
        var totalDtcs = document.Controllers.Sum(controller => controller.Dtcs.Count);
        var permanentDtcs = document.Controllers.Sum(controller => controller.Dtcs.Count(dtc => dtc.IsPermanentOnly));
        // Total minus permanent-only gives the review count. Example: totals of 7 and 2 give 5
        // DTCs to review, and all three numbers are shown side by side.
        var actionableDtcs = totalDtcs - permanentDtcs;
        // Counts observation rows across every capture of every controller. It is not a count of
        // distinct parameters.
        var liveObservations = document.Controllers.Sum(controller => controller.LiveDataCaptures.Sum(capture => capture.Observations.Count));
        // Only the completeness ledger feeds this metric. Failing buses, controllers or
        // reconciliations are not counted here even though they appear under Needs Attention.
        var problemCoverage = document.Completeness.Count(entry => IsCoverageFailure(entry.State));
        html.AppendLine("<section id=\"summary\" class=\"shell report-section\" aria-labelledby=\"summary-heading\">");
        html.AppendLine("<p class=\"eyebrow\">RUN OVERVIEW</p><h2 id=\"summary-heading\">Executive Summary</h2>");
        html.AppendLine("<div class=\"metric-grid\">");
        AppendMetric(html, document.Controllers.Count, "Controllers", "Current-run inventory");
        AppendMetric(html, actionableDtcs, "DTCs to review", "Current, pending, confirmed, history, or ambiguous status");
        AppendMetric(html, permanentDtcs, "Permanent-only DTCs*", "Additional informational records");
        AppendMetric(html, totalDtcs, "DTCs total", "All controller-attributed detail retained");
        AppendMetric(html, liveObservations, "Live-data observations", "Captured cells across sampled columns");
        AppendMetric(html, problemCoverage, "Coverage issues", "Unavailable, timed out, or failed");
        html.AppendLine("</div>");
        AppendHealthCheckSummary(html, document.HealthCheck);
        html.AppendLine("<div class=\"card coverage-summary\">");
        html.AppendLine("<h3>Explicit result states</h3>");
        html.AppendLine("<p class=\"muted\">Missing evidence is never interpreted as healthy or no DTCs.</p>");
        html.AppendLine("<div class=\"state-grid\">");
        // Loops over every enum value, so states with zero entries still get a tile showing 0 and
        // the grid's shape does not depend on the data.
        foreach (var state in Enum.GetValues<VehicleExplorationReportState>())
        {
            var count = document.Completeness.Count(entry => entry.State == state);
            html.Append("<div><span class=\"badge ").Append(StateClass(state)).Append("\">").Append(E(StateLabel(state))).Append("</span><strong>").Append(count.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
        }

        html.AppendLine("</div></div>");
        html.AppendLine("</section>");
    }

    private static void AppendHealthCheckSummary(
        StringBuilder html,
        VehicleExplorationReportHealthCheck? healthCheck)
    {
        html.AppendLine("<div class=\"card health-check-summary\">");
        html.AppendLine("<div class=\"card-header\"><h3>Health Check</h3>");
        // A missing health check gets a muted badge and an early return. The string closes both
        // the header div and the card div that were opened above.
        if (healthCheck is null)
        {
            html.AppendLine("<span class=\"badge badge--muted\">Not observed</span></div><p class=\"empty-inline\">Health Check summary was not captured.</p></div>");
            return;
        }

        html.Append("<span class=\"badge ").Append(StateClass(healthCheck.State)).Append("\">").Append(E(StateLabel(healthCheck.State))).AppendLine("</span></div>");
        html.AppendLine("<dl class=\"inline-facts\">");
        AppendDefinition(html, "Overall status", healthCheck.OverallStatus);
        AppendDefinition(html, "Started", FormatTimestamp(healthCheck.StartedAt));
        AppendDefinition(html, "Completed", FormatTimestamp(healthCheck.CompletedAt));
        AppendDefinition(
            html,
            "Additional information",
            BooleanLabel(healthCheck.AdditionalInformationRetrieved));
        AppendDefinition(html, "Campaign open", BooleanLabel(healthCheck.CampaignOpen));
        AppendDefinition(
            html,
            "Permanent DTC present",
            BooleanLabel(healthCheck.PermanentDtcPresent));
        // CountPair shows "Not observed" once when both counts are missing. Otherwise it marks
        // each side on its own, for example "12 / Not observed".
        AppendDefinition(
            html,
            "Controllers displayed / captured",
            CountPair(
                healthCheck.DisplayedControllerCount,
                healthCheck.CapturedControllerCount));
        AppendDefinition(
            html,
            "Health Check DTCs displayed / report DTC rows",
            CountPair(healthCheck.DisplayedDtcCount, healthCheck.CapturedDtcCount));
        // Extra summary fields are sorted by key, ignoring case, so their order on the page does
        // not depend on dictionary order.
        foreach (var field in healthCheck.SummaryFields.OrderBy(
                     field => field.Key,
                     StringComparer.OrdinalIgnoreCase))
        {
            AppendDefinition(html, field.Key, field.Value);
        }
        html.AppendLine("</dl></div>");
    }

    // -- Controller inventory --------------------------------------------
    private static void AppendControllerIndex(StringBuilder html, IReadOnlyList<ControllerView> controllers)
    {
        html.AppendLine("<section id=\"controllers\" class=\"shell report-section\" aria-labelledby=\"controllers-heading\">");
        html.AppendLine("<p class=\"eyebrow\">SYSTEM SELECT</p><h2 id=\"controllers-heading\">Controller Index</h2>");
        html.AppendLine("<div class=\"card filter-card\" role=\"search\" aria-label=\"Filter controllers\">");
        html.AppendLine("<div><label for=\"controller-search\">Search controllers</label><input id=\"controller-search\" type=\"search\" autocomplete=\"off\" placeholder=\"Name, address, DTC, status…\" aria-describedby=\"controller-filter-help\"></div>");
        // The values "all" and "attention" are special cases in the script. Every other option
        // value is a StateKey, which must match the data-state written on each row.
        html.AppendLine("<div><label for=\"controller-state-filter\">Result state</label><select id=\"controller-state-filter\"><option value=\"all\">All states</option><option value=\"attention\">Needs attention</option>");
        foreach (var state in Enum.GetValues<VehicleExplorationReportState>())
        {
            html.Append("<option value=\"").Append(StateKey(state)).Append("\">").Append(E(StateLabel(state))).AppendLine("</option>");
        }

        html.AppendLine("</select></div>");
        html.AppendLine("<p id=\"controller-filter-help\" class=\"muted filter-help\">Results update as you type. Press Enter on a controller name to jump to its detail.</p>");
        // This server-rendered count is correct until the first filter event. After that the
        // script rewrites the text with the number of visible rows.
        html.Append("<output id=\"controller-filter-status\" class=\"filter-status\" aria-live=\"polite\">").Append(controllers.Count.ToString(CultureInfo.InvariantCulture)).AppendLine(" controllers shown</output>");
        html.AppendLine("</div>");
        html.AppendLine("<div class=\"table-scroll card\"><table id=\"controller-table\"><caption>Current-run controller inventory; attention items are listed first</caption><thead><tr><th scope=\"col\">Controller</th><th scope=\"col\">Address</th><th scope=\"col\">Communication</th><th scope=\"col\">DTCs</th><th scope=\"col\">Result</th></tr></thead><tbody>");
        foreach (var view in controllers)
        {
            var controller = view.Controller;
            // Blank fields are dropped before joining, so they do not add "Not observed" text to
            // the search data. DTC fields inside the interpolation become empty strings when null.
            // If every field is blank, the joined string is empty and E turns it into "Not
            // observed".
            var searchable = string.Join(' ', new[] { controller.Name, controller.Address, controller.CommunicationStatus, controller.OutcomeDetail, string.Join(' ', controller.Dtcs.Select(dtc => $"{dtc.Code} {dtc.Description} {dtc.Status}")) }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // data-state and data-attention drive the select filter, and data-search drives the
            // text filter. The anchor is appended unencoded because it is always the generated
            // "controller-N".
            html.Append("<tr data-controller-row data-search=\"").Append(E(searchable)).Append("\" data-state=\"").Append(StateKey(controller.State)).Append("\" data-attention=\"").Append(view.NeedsAttention ? "true" : "false").Append("\"><th scope=\"row\"><a href=\"#").Append(view.Anchor).Append("\">").Append(E(controller.Name)).Append("</a></th><td class=\"mono\">").Append(E(controller.Address)).Append("</td><td>").Append(E(controller.CommunicationStatus)).Append("</td><td>");
            html.Append(controller.Dtcs.Count.ToString(CultureInfo.InvariantCulture));
            // The mismatch marker follows the same rule as the attention list, so a permanent-only
            // supplement shows the captured count without a "displayed" marker.
            if (controller.DisplayedDtcCount is { } displayedCount &&
                displayedCount != controller.Dtcs.Count &&
                !IsPermanentOnlySupplement(controller, displayedCount))
            {
                html.Append(" <span class=\"mismatch\" title=\"Displayed count differs from captured detail\">displayed ").Append(displayedCount.ToString(CultureInfo.InvariantCulture)).Append("</span>");
            }

            html.Append("</td><td><span class=\"badge ").Append(StateClass(controller.State)).Append("\">").Append(E(StateLabel(controller.State))).AppendLine("</span></td></tr>");
        }

        html.AppendLine("</tbody></table></div>");
        html.AppendLine("</section>");
    }

    // -- Controller detail -----------------------------------------------
    private static void AppendControllerDetails(StringBuilder html, IReadOnlyList<ControllerView> controllers)
    {
        html.AppendLine("<section class=\"shell report-section controller-details\" aria-labelledby=\"controller-details-heading\">");
        html.AppendLine("<h2 id=\"controller-details-heading\">Controller Detail</h2>");
        foreach (var view in controllers)
        {
            AppendController(html, view);
        }

        html.AppendLine("</section>");
    }

    private static void AppendController(StringBuilder html, ControllerView view)
    {
        var controller = view.Controller;
        // The article id is the target of the index link, the attention deep link and the prefix
        // for every nested heading id inside this card.
        html.Append("<article id=\"").Append(view.Anchor).AppendLine("\" class=\"card controller-card\">");
        html.AppendLine("<header class=\"controller-card__header\"><div>");
        html.Append("<p class=\"eyebrow\">CONTROLLER · ").Append(E(controller.Address)).Append("</p><h3>").Append(E(controller.Name)).AppendLine("</h3></div>");
        html.Append("<span class=\"badge ").Append(StateClass(controller.State)).Append("\">").Append(E(StateLabel(controller.State))).AppendLine("</span></header>");
        html.AppendLine("<dl class=\"inline-facts\">");
        AppendDefinition(html, "Communication", controller.CommunicationStatus);
        AppendDefinition(html, "Calibration ID", controller.CalibrationId);
        AppendDefinition(html, "Update", controller.UpdateStatus);
        // A null displayed count goes through the null-conditional and then AppendDefinition,
        // which shows "Not observed".
        AppendDefinition(html, "Displayed DTC count", controller.DisplayedDtcCount?.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("</dl>");
        if (!string.IsNullOrWhiteSpace(controller.OutcomeDetail))
        {
            html.Append("<p class=\"outcome-detail\">").Append(E(controller.OutcomeDetail)).AppendLine("</p>");
        }

        // Every subsection receives the controller anchor, so that heading ids like
        // "controller-3-dtc-heading" stay unique across the page.
        AppendDtcs(html, controller, view.Anchor);
        AppendMonitors(html, controller, view.Anchor);
        AppendFreezeFrames(html, controller, view.Anchor);
        AppendRob(html, controller, view.Anchor);
        AppendLiveData(html, controller, view.Anchor);
        html.AppendLine("<p class=\"back-link\"><a href=\"#controllers\">Back to controller index</a></p>");
        html.AppendLine("</article>");
    }

    private static void AppendDtcs(StringBuilder html, VehicleExplorationReportController controller, string anchor)
    {
        html.Append("<section aria-labelledby=\"").Append(anchor).AppendLine("-dtc-heading\">");
        html.Append("<h4 id=\"").Append(anchor).AppendLine("-dtc-heading\">Diagnostic Trouble Codes</h4>");
        // An empty DTC list is reported as "no DTCs" only when the controller state is NoDtc. In
        // any other state it is explicitly reported as not captured.
        if (controller.Dtcs.Count == 0)
        {
            var noFaultsObserved = controller.State == VehicleExplorationReportState.NoDtc;
            html.Append("<p class=\"empty-inline\">").Append(noFaultsObserved ? "No DTCs reported for this controller." : "DTC detail was not captured; this is not a no-fault result.").AppendLine("</p></section>");
            return;
        }

        html.AppendLine("<div class=\"table-scroll\"><table><caption>Controller-attributed DTC detail</caption><thead><tr><th scope=\"col\">Code</th><th scope=\"col\">Description</th><th scope=\"col\">Status</th><th scope=\"col\">Source</th></tr></thead><tbody>");
        foreach (var dtc in controller.Dtcs)
        {
            // Permanent-only rows get the blue permanent badge and all other rows get the warning
            // badge. The Status text itself is shown as received.
            html.Append("<tr><th scope=\"row\" class=\"mono dtc-code\">").Append(E(dtc.Code)).Append("</th><td>").Append(E(dtc.Description)).Append("</td><td><span class=\"badge ").Append(dtc.IsPermanentOnly ? "badge--permanent" : "badge--warning").Append("\">").Append(E(dtc.Status)).Append("</span></td><td>").Append(E(dtc.Source)).AppendLine("</td></tr>");
        }

        html.AppendLine("</tbody></table></div>");
        // The footnote is written once per controller, and only if at least one row is
        // permanent-only.
        if (controller.Dtcs.Any(dtc => dtc.IsPermanentOnly))
        {
            html.AppendLine("<p class=\"dtc-footnote\"><strong>* Permanent only:</strong> this emission-related DTC is not Current, Confirmed, Pending, or History. A scan tool cannot clear it; the vehicle clears it after its built-in qualifying conditions and drive cycles are met, and timing varies. It remains in the report as evidence.</p>");
        }

        html.AppendLine("</section>");
    }

    private static void AppendMonitors(StringBuilder html, VehicleExplorationReportController controller, string anchor)
    {
        // The count in the summary is visible while the block is collapsed, so readers can see
        // there are zero monitors without opening it.
        html.Append("<details class=\"detail-block\"><summary><span>Monitors</span><span class=\"summary-count\">").Append(controller.Monitors.Count.ToString(CultureInfo.InvariantCulture)).AppendLine("</span></summary>");
        if (controller.Monitors.Count == 0)
        {
            html.AppendLine("<p class=\"empty-inline\">Monitor detail was not observed.</p></details>");
            return;
        }

        html.Append("<div class=\"table-scroll\"><table><caption class=\"sr-only\">Monitors for ").Append(E(controller.Name)).AppendLine("</caption><thead><tr><th scope=\"col\">Monitor</th><th scope=\"col\">Status</th><th scope=\"col\">Detail</th></tr></thead><tbody>");
        foreach (var monitor in controller.Monitors)
        {
            html.Append("<tr><th scope=\"row\">").Append(E(monitor.Name)).Append("</th><td>").Append(E(monitor.Status)).Append("</td><td>").Append(E(monitor.Detail)).AppendLine("</td></tr>");
        }

        html.AppendLine("</tbody></table></div></details>");
    }

    private static void AppendFreezeFrames(
        StringBuilder html,
        VehicleExplorationReportController controller,
        string anchor)
    {
        html.Append("<details class=\"detail-block\"><summary><span>Ordinary DTC Freeze Frames</span><span class=\"summary-count\">")
            .Append(controller.FreezeFrames.Count.ToString(CultureInfo.InvariantCulture))
            .AppendLine("</span></summary>");
        // An empty list closes the details element inside the same string before returning, so the
        // caller never closes it a second time.
        if (controller.FreezeFrames.Count == 0)
        {
            html.AppendLine("<p class=\"empty-inline\">No ordinary DTC freeze-frame record was captured. Top-level PCS FFD Retrieval is policy-skipped and is not represented here.</p></details>");
            return;
        }

        // Headings are numbered from 1 within each controller, for example "controller-2-ffd-1",
        // which keeps each section's aria-labelledby target unique.
        for (var index = 0; index < controller.FreezeFrames.Count; index++)
        {
            var frame = controller.FreezeFrames[index];
            html.Append("<section class=\"nested-section\" aria-labelledby=\"")
                .Append(anchor)
                .Append("-ffd-")
                .Append((index + 1).ToString(CultureInfo.InvariantCulture))
                .Append("\"><h5 id=\"")
                .Append(anchor)
                .Append("-ffd-")
                .Append((index + 1).ToString(CultureInfo.InvariantCulture))
                .Append("\">DTC ")
                .Append(E(frame.DtcCode))
                .Append(" · ")
                .Append(E(FormatTimestamp(frame.CapturedAt)))
                .Append("</h5><span class=\"badge ")
                .Append(StateClass(frame.State))
                .Append("\">")
                .Append(E(StateLabel(frame.State)))
                .AppendLine("</span>");
            if (!string.IsNullOrWhiteSpace(frame.Detail))
            {
                html.Append("<p class=\"muted\">").Append(E(frame.Detail)).AppendLine("</p>");
            }

            // A frame with no parameters still keeps its heading and badge, so a captured frame
            // with an empty body is shown rather than hidden.
            if (frame.Parameters.Count == 0)
            {
                html.AppendLine("<p class=\"empty-inline\">Freeze-frame parameters were not observed.</p>");
            }
            else
            {
                html.AppendLine("<div class=\"table-scroll\"><table><caption>Freeze-frame parameters</caption><thead><tr><th scope=\"col\">Parameter</th><th scope=\"col\">Unit</th><th scope=\"col\">Sample</th><th scope=\"col\">Value</th></tr></thead><tbody>");
                foreach (var parameter in frame.Parameters)
                {
                    html.Append("<tr><th scope=\"row\">").Append(E(parameter.Name)).Append("</th><td>").Append(E(parameter.Unit)).Append("</td><td>").Append(E(parameter.Sample)).Append("</td><td class=\"mono\">").Append(E(parameter.Value)).AppendLine("</td></tr>");
                }

                html.AppendLine("</tbody></table></div>");
            }

            html.AppendLine("</section>");
        }

        html.AppendLine("</details>");
    }

    private static void AppendRob(StringBuilder html, VehicleExplorationReportController controller, string anchor)
    {
        // The source note is written before the empty check, so it appears whether or not any RoB
        // records exist.
        html.Append("<details class=\"detail-block\"><summary><span>RoB (Selrozo source label)</span><span class=\"summary-count\">").Append(controller.RobRecords.Count.ToString(CultureInfo.InvariantCulture)).AppendLine("</span></summary>");
        html.AppendLine("<p class=\"source-note\">RoB is preserved as Selrozo-labeled source data. It is not silently reinterpreted as readiness data or Vehicle Control History.</p>");
        if (controller.RobRecords.Count == 0)
        {
            html.AppendLine("<p class=\"empty-inline\">RoB detail was not observed.</p></details>");
            return;
        }

        for (var index = 0; index < controller.RobRecords.Count; index++)
        {
            var rob = controller.RobRecords[index];
            html.Append("<section class=\"nested-section\" aria-labelledby=\"").Append(anchor).Append("-rob-").Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append("\"><h5 id=\"").Append(anchor).Append("-rob-").Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append("\">").Append(E(rob.Label)).Append("</h5><span class=\"badge ").Append(StateClass(rob.State)).Append("\">").Append(E(StateLabel(rob.State))).AppendLine("</span>");
            // A null displayed count reads "Not observed". A real zero reads "0", so a missing
            // count and a zero count stay distinct.
            html.Append("<p>Displayed count: <strong>").Append(E(rob.DisplayedCount?.ToString(CultureInfo.InvariantCulture) ?? "Not observed")).Append("</strong>. ").Append(E(rob.Detail)).AppendLine("</p>");
            if (rob.RawFields.Count > 0)
            {
                html.AppendLine("<dl class=\"raw-fields\">");
                // Raw fields are sorted by key, ignoring case, so their order does not depend on
                // how the source dictionary was filled.
                foreach (var field in rob.RawFields.OrderBy(field => field.Key, StringComparer.OrdinalIgnoreCase))
                {
                    AppendDefinition(html, field.Key, field.Value);
                }

                html.AppendLine("</dl>");
            }

            html.AppendLine("</section>");
        }

        html.AppendLine("</details>");
    }

    private static void AppendLiveData(StringBuilder html, VehicleExplorationReportController controller, string anchor)
    {
        html.Append("<section class=\"live-data\" aria-labelledby=\"").Append(anchor).AppendLine("-live-heading\">");
        html.Append("<h4 id=\"").Append(anchor).AppendLine("-live-heading\">Complete Live Data</h4>");
        // The caveat is a constant with no markup and is appended without E. Anything added to it
        // must already be valid HTML text.
        html.Append("<p class=\"source-note\"><strong>Timing note:</strong> ").Append(LiveDataCaveat).AppendLine("</p>");
        if (controller.LiveDataCaptures.Count == 0)
        {
            html.AppendLine("<p class=\"empty-inline\">Live data was not observed for this controller.</p></section>");
            return;
        }

        for (var index = 0; index < controller.LiveDataCaptures.Count; index++)
        {
            var capture = controller.LiveDataCaptures[index];
            // tableId links three things: the input's id, its data-table attribute and the table's
            // id. Example: anchor "controller-2" with the first capture gives
            // "controller-2-live-table-1".
            var tableId = $"{anchor}-live-table-{index + 1}";
            html.AppendLine("<div class=\"live-capture\">");
            html.Append("<div class=\"capture-meta\"><span class=\"badge ").Append(StateClass(capture.State)).Append("\">").Append(E(StateLabel(capture.State))).Append("</span><span>").Append(E(FormatTimestamp(capture.StartedAt))).Append(" → ").Append(E(FormatTimestamp(capture.CompletedAt))).Append("</span><span>").Append(capture.Observations.Count.ToString(CultureInfo.InvariantCulture)).AppendLine(" observations</span></div>");
            if (!string.IsNullOrWhiteSpace(capture.Detail))
            {
                html.Append("<p class=\"muted\">").Append(E(capture.Detail)).AppendLine("</p>");
            }

            // The search input is written even when the capture has no observations. The script's
            // getElementById then finds no table and returns without changing anything.
            html.Append("<label class=\"live-search-label\" for=\"").Append(tableId).Append("-search\">Search ").Append(E(controller.Name)).Append(" live data</label><input class=\"live-search\" id=\"").Append(tableId).Append("-search\" type=\"search\" autocomplete=\"off\" data-live-search data-table=\"").Append(tableId).AppendLine("\" placeholder=\"Parameter, value, unit…\">");
            if (capture.Observations.Count == 0)
            {
                html.AppendLine("<p class=\"empty-inline\">No live-data observations were captured; review the result state above.</p>");
            }
            else
            {
                html.Append("<div class=\"table-scroll\"><table id=\"").Append(tableId).Append("\"><caption>Live-data enumeration for ").Append(E(controller.Name)).AppendLine("</caption><thead><tr><th scope=\"col\">#</th><th scope=\"col\">Parameter</th><th scope=\"col\">Value</th><th scope=\"col\">Unit</th><th scope=\"col\">Status / flag</th><th scope=\"col\">Observed</th></tr></thead><tbody>");
                // Rows are shown in Sequence order, not list order, so the "#" column always
                // counts up.
                foreach (var observation in capture.Observations.OrderBy(row => row.Sequence))
                {
                    // Null fields become empty strings in this interpolation, and the text is then
                    // encoded for the attribute. If every field is empty, the resulting whitespace
                    // string becomes "Not observed" through E.
                    var searchable = $"{observation.Parameter} {observation.Value} {observation.Unit} {observation.StatusOrFlag}";
                    html.Append("<tr data-live-row data-search=\"").Append(E(searchable)).Append("\"><td>").Append(observation.Sequence.ToString(CultureInfo.InvariantCulture)).Append("</td><th scope=\"row\">").Append(E(observation.Parameter)).Append("</th><td class=\"mono\">").Append(E(observation.Value)).Append("</td><td>").Append(E(observation.Unit)).Append("</td><td>").Append(E(observation.StatusOrFlag)).Append("</td><td>").Append(E(FormatTimestamp(observation.ObservedAt))).AppendLine("</td></tr>");
                }

                html.AppendLine("</tbody></table></div>");
            }

            html.AppendLine("</div>");
        }

        html.AppendLine("</section>");
    }

    // -- Cross-vehicle sections ------------------------------------------
    private static void AppendCanBuses(StringBuilder html, IReadOnlyList<VehicleExplorationReportCanBus> buses)
    {
        html.AppendLine("<section id=\"can-bus\" class=\"shell report-section\" aria-labelledby=\"can-heading\">");
        html.AppendLine("<p class=\"eyebrow\">PASSIVE NETWORK VIEW</p><h2 id=\"can-heading\">CAN Bus Status</h2>");
        // Each cross-vehicle section writes a muted "Not observed" card when its list is empty,
        // rather than an empty table. It returns early after closing the section itself.
        if (buses.Count == 0)
        {
            AppendNotObservedCard(html, "CAN Bus Check was not observed.");
            html.AppendLine("</section>");
            return;
        }

        html.AppendLine("<div class=\"card-grid\">");
        foreach (var bus in buses)
        {
            html.Append("<article class=\"card\"><header class=\"card-header\"><h3>").Append(E(bus.Name)).Append("</h3><span class=\"badge ").Append(StateClass(bus.State)).Append("\">").Append(E(StateLabel(bus.State))).AppendLine("</span></header>");
            html.Append("<p><strong>").Append(E(bus.Status)).Append("</strong> · ").Append(E(bus.Detail)).AppendLine("</p>");
            // The node list is left out when a bus has no nodes, so only the bus status and detail
            // line is shown.
            if (bus.Nodes.Count > 0)
            {
                html.AppendLine("<ul class=\"node-list\">");
                foreach (var node in bus.Nodes)
                {
                    html.Append("<li><span>").Append(E(node.Name)).Append(" <span class=\"mono muted\">").Append(E(node.Address)).Append("</span></span><strong>").Append(E(node.Status)).AppendLine("</strong></li>");
                }

                html.AppendLine("</ul>");
            }

            html.AppendLine("</article>");
        }

        html.AppendLine("</div></section>");
    }

    private static void AppendVehicleControlHistory(StringBuilder html, IReadOnlyList<VehicleExplorationReportVchEvent> events)
    {
        html.AppendLine("<section id=\"vch\" class=\"shell report-section\" aria-labelledby=\"vch-heading\">");
        html.AppendLine("<p class=\"eyebrow\">DIRECT-MENU CAPTURE</p><h2 id=\"vch-heading\">Vehicle Control History</h2>");
        if (events.Count == 0)
        {
            AppendNotObservedCard(html, "Vehicle Control History was not observed.");
            html.AppendLine("</section>");
            return;
        }

        html.AppendLine("<div class=\"table-scroll card\"><table><caption>Vehicle Control History captured through the direct Main Menu or Hamburger route</caption><thead><tr><th scope=\"col\">Timestamp</th><th scope=\"col\">Controller</th><th scope=\"col\">Event</th><th scope=\"col\">Detail</th><th scope=\"col\">Result</th></tr></thead><tbody>");
        // Events are sorted by timestamp. Events with a default timestamp sort first and show "Not
        // observed".
        foreach (var item in events.OrderBy(item => item.Timestamp))
        {
            html.Append("<tr><td>").Append(E(FormatTimestamp(item.Timestamp))).Append("</td><td>").Append(E(item.Controller)).Append("</td><th scope=\"row\">").Append(E(item.Event)).Append("</th><td>").Append(E(item.Detail)).Append("</td><td><span class=\"badge ").Append(StateClass(item.State)).Append("\">").Append(E(StateLabel(item.State))).AppendLine("</span></td></tr>");
        }

        html.AppendLine("</tbody></table></div></section>");
    }

    private static void AppendStoredData(StringBuilder html, IReadOnlyList<VehicleExplorationReportStoredData> storedData)
    {
        html.AppendLine("<section id=\"stored-data\" class=\"shell report-section\" aria-labelledby=\"stored-heading\">");
        html.AppendLine("<p class=\"eyebrow\">CURRENT SESSION / VEHICLE</p><h2 id=\"stored-heading\">Stored Data</h2>");
        if (storedData.Count == 0)
        {
            AppendNotObservedCard(html, "Current-session Stored Data was not observed.");
            html.AppendLine("</section>");
            return;
        }

        html.AppendLine("<div class=\"table-scroll card\"><table><caption>Current-session Stored Data and local artifacts</caption><thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Type</th><th scope=\"col\">Timestamp</th><th scope=\"col\">Size</th><th scope=\"col\">Result</th><th scope=\"col\">Detail</th></tr></thead><tbody>");
        // Items are sorted by timestamp. The label may become a relative link, depending on
        // whether its path passes TryCreateLocalHref.
        foreach (var item in storedData.OrderBy(item => item.Timestamp))
        {
            html.Append("<tr><th scope=\"row\">");
            AppendLocalArtifactLabel(html, item.Name, item.RelativePath);
            html.Append("</th><td>").Append(E(item.Kind)).Append("</td><td>").Append(E(FormatTimestamp(item.Timestamp))).Append("</td><td>").Append(E(item.Size)).Append("</td><td><span class=\"badge ").Append(StateClass(item.State)).Append("\">").Append(E(StateLabel(item.State))).Append("</span></td><td>").Append(E(item.Detail)).AppendLine("</td></tr>");
        }

        html.AppendLine("</tbody></table></div></section>");
    }

    private static void AppendReconciliation(StringBuilder html, IReadOnlyList<VehicleExplorationReportReconciliation> reconciliations)
    {
        html.AppendLine("<section id=\"reconciliation\" class=\"shell report-section\" aria-labelledby=\"reconciliation-heading\">");
        html.AppendLine("<p class=\"eyebrow\">SOURCE CROSS-CHECK</p><h2 id=\"reconciliation-heading\">UIA vs GTSE Reconciliation</h2>");
        // An empty reconciliation list is described as a coverage gap, so that readers do not take
        // it as a match.
        if (reconciliations.Count == 0)
        {
            AppendNotObservedCard(html, "No UIA-vs-GTSE reconciliation was observed. This is a coverage gap, not a match.");
            html.AppendLine("</section>");
            return;
        }

        html.AppendLine("<div class=\"table-scroll card\"><table><caption>Independent source reconciliation</caption><thead><tr><th scope=\"col\">Surface</th><th scope=\"col\">Primary source</th><th scope=\"col\">Count</th><th scope=\"col\">Comparison source</th><th scope=\"col\">Count</th><th scope=\"col\">Result</th><th scope=\"col\">Detail</th></tr></thead><tbody>");
        // Rows keep the input order. A missing count reads "Not observed", which keeps it distinct
        // from a real zero.
        foreach (var comparison in reconciliations)
        {
            html.Append("<tr><th scope=\"row\">").Append(E(comparison.Surface)).Append("</th><td>").Append(E(comparison.PrimarySource)).Append("</td><td>").Append(E(comparison.PrimaryCount?.ToString(CultureInfo.InvariantCulture))).Append("</td><td>").Append(E(comparison.ComparisonSource)).Append("</td><td>").Append(E(comparison.ComparisonCount?.ToString(CultureInfo.InvariantCulture))).Append("</td><td><span class=\"badge ").Append(StateClass(comparison.State)).Append("\">").Append(E(StateLabel(comparison.State))).Append("</span></td><td>").Append(E(comparison.Detail)).AppendLine("</td></tr>");
        }

        html.AppendLine("</tbody></table></div></section>");
    }

    private static void AppendCompleteness(StringBuilder html, IReadOnlyList<VehicleExplorationReportCompleteness> completeness)
    {
        html.AppendLine("<section id=\"completeness\" class=\"shell report-section\" aria-labelledby=\"completeness-heading\">");
        html.AppendLine("<p class=\"eyebrow\">EVIDENCE LEDGER</p><h2 id=\"completeness-heading\">Coverage &amp; Completeness</h2>");
        if (completeness.Count == 0)
        {
            AppendNotObservedCard(html, "A completeness ledger was not observed; report coverage cannot be asserted.");
            html.AppendLine("</section>");
            return;
        }

        html.AppendLine("<div class=\"table-scroll card\"><table><caption>Every expected exploration surface and its explicit outcome</caption><thead><tr><th scope=\"col\">Surface</th><th scope=\"col\">Controller</th><th scope=\"col\">Result</th><th scope=\"col\">Detail</th><th scope=\"col\">Evidence</th></tr></thead><tbody>");
        // Failures sort first (true is ordered before false when descending), then by surface,
        // then by controller, ignoring case. This is the same failure test that
        // AppendNeedsAttention uses.
        foreach (var entry in completeness
                     .OrderByDescending(entry => IsCoverageFailure(entry.State))
                     .ThenBy(entry => entry.Surface, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(entry => entry.Controller, StringComparer.OrdinalIgnoreCase))
        {
            html.Append("<tr><th scope=\"row\">").Append(E(entry.Surface)).Append("</th><td>").Append(E(entry.Controller)).Append("</td><td><span class=\"badge ").Append(StateClass(entry.State)).Append("\">").Append(E(StateLabel(entry.State))).Append("</span></td><td>").Append(E(entry.Detail)).Append("</td><td class=\"mono\">").Append(E(entry.Evidence)).AppendLine("</td></tr>");
        }

        html.AppendLine("</tbody></table></div></section>");
    }

    private static void AppendProvenance(StringBuilder html, VehicleExplorationReportDocument document)
    {
        html.AppendLine("<section id=\"provenance\" class=\"shell report-section\" aria-labelledby=\"provenance-heading\">");
        html.AppendLine("<p class=\"eyebrow\">AUDIT TRAIL</p><h2 id=\"provenance-heading\">Provenance &amp; Evidence</h2>");
        html.AppendLine("<div class=\"card provenance-grid\"><dl>");
        // Guid.Empty is treated as absent and shows "Not observed". Any other id is shown in the
        // hyphenated "D" form.
        AppendDefinition(html, "Run ID", document.RunId == Guid.Empty ? null : document.RunId.ToString("D"));
        // The schema version is formatted with the invariant culture, so the digits do not change
        // with the machine's locale.
        AppendDefinition(html, "Report schema", document.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        AppendDefinition(html, "Capture source", document.Provenance.CaptureSource);
        AppendDefinition(html, "Transport", document.Provenance.Transport);
        AppendDefinition(html, "GTS+ version", document.Provenance.GtsVersion);
        AppendDefinition(html, "AutOEMate version", document.Provenance.AppVersion);
        AppendDefinition(html, "Generated", FormatTimestamp(document.Provenance.GeneratedAt));
        AppendDefinition(html, "Redaction", document.Provenance.RedactionNote);
        html.AppendLine("</dl>");
        // The notes list and its heading are left out when there are no notes, instead of showing
        // an empty list.
        if (document.Provenance.Notes.Count > 0)
        {
            html.AppendLine("<div><h3>Capture notes</h3><ul>");
            foreach (var note in document.Provenance.Notes)
            {
                html.Append("<li>").Append(E(note)).AppendLine("</li>");
            }

            html.AppendLine("</ul></div>");
        }

        html.AppendLine("</div>");
        html.AppendLine("<div class=\"table-scroll card\"><table><caption>Locally resolved evidence artifacts</caption><thead><tr><th scope=\"col\">Artifact</th><th scope=\"col\">Type</th><th scope=\"col\">Created</th><th scope=\"col\">SHA-256</th></tr></thead><tbody>");
        // With no artifacts, one full-width row explains that nothing was observed, so the table
        // is never empty.
        if (document.Artifacts.Count == 0)
        {
            html.AppendLine("<tr><td colspan=\"4\">No report artifact receipts were observed.</td></tr>");
        }
        else
        {
            foreach (var artifact in document.Artifacts)
            {
                html.Append("<tr><th scope=\"row\">");
                // Artifact labels become links only for relative paths that stay inside the report
                // folder. Other paths show the label and a withheld note.
                AppendLocalArtifactLabel(html, artifact.Label, artifact.RelativePath);
                html.Append("</th><td>").Append(E(artifact.Kind)).Append("</td><td>").Append(E(FormatTimestamp(artifact.CreatedAt))).Append("</td><td class=\"mono hash\">").Append(E(artifact.Sha256)).AppendLine("</td></tr>");
            }
        }

        html.AppendLine("</tbody></table></div>");
        html.AppendLine("<p class=\"legal-note\">Local technician report. Full VIN is intentionally retained locally. Customer/personal fields are excluded. Selrozo and GTS+ names identify the diagnostic source; AutOEMate is independent and not OEM-affiliated.</p>");
        html.AppendLine("</section>");
    }

    private static void AppendDocumentEnd(StringBuilder html)
    {
        html.AppendLine("<footer class=\"report-footer\"><div class=\"shell\"><strong>AutOEMate</strong><span>OEM Diagnostic Automation · Technician Report</span></div></footer>");
        // The script goes after all markup because it reads the controller rows and inputs
        // immediately when it runs. If it were placed earlier, it would find no elements to wire.
        html.AppendLine(ReportScript);
        html.AppendLine("</body></html>");
    }

    /// <summary>
    /// The value is formatted with the invariant culture. The label and detail are encoded, so any
    /// text can be passed in.
    /// </summary>
    private static void AppendMetric(StringBuilder html, int value, string label, string detail)
    {
        html.Append("<div class=\"card metric\"><strong>").Append(value.ToString(CultureInfo.InvariantCulture)).Append("</strong><span>").Append(E(label)).Append("</span><small>").Append(E(detail)).AppendLine("</small></div>");
    }

    /// <summary>
    /// Both label and value go through E, so a null value shows "Not observed". This keeps the
    /// definition grid aligned, with no empty cells.
    /// </summary>
    private static void AppendDefinition(StringBuilder html, string label, string? value)
    {
        html.Append("<div><dt>").Append(E(label)).Append("</dt><dd>").Append(E(value)).AppendLine("</dd></div>");
    }

    /// <summary>
    /// Shared empty-section card used by the cross-vehicle sections. The message is encoded even
    /// though every caller currently passes a fixed string.
    /// </summary>
    private static void AppendNotObservedCard(StringBuilder html, string message)
    {
        html.Append("<div class=\"card empty-state\"><span class=\"badge badge--muted\">Not observed</span><span>").Append(E(message)).AppendLine("</span></div>");
    }

    private static void AppendLocalArtifactLabel(
        StringBuilder html,
        string? label,
        string? relativePath)
    {
        // The href is encoded again for the attribute. TryCreateLocalHref has already
        // percent-escaped it, so E only matters for characters that Uri.EscapeDataString leaves
        // unescaped.
        if (TryCreateLocalHref(relativePath, out var href))
        {
            html.Append("<a href=\"").Append(E(href)).Append("\">")
                .Append(E(label))
                .Append("</a>");
            return;
        }

        html.Append(E(label));
        // When a path was given but refused, the note tells the reader that a link existed. A
        // blank path shows the label alone.
        if (!string.IsNullOrWhiteSpace(relativePath))
        {
            html.Append(" <span class=\"muted\">(non-local link withheld)</span>");
        }
    }
    /// <summary>
    /// Builds a relative href against the report file's folder, or returns false and an empty
    /// string. It is internal, so other code in the assembly can use the same rule.
    /// </summary>
    internal static bool TryCreateLocalHref(string? path, out string href)
    {
        href = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Trimming happens before every check, so leading spaces cannot hide a rooted or "//"
        // prefix.
        var trimmed = path.Trim();
        // Reject rooted, network, parent-relative, and URL-like values instead
        // of attempting to "normalize" them into an apparently local link.
        if (Path.IsPathRooted(trimmed) ||
            trimmed.StartsWith("//", StringComparison.Ordinal) ||
            trimmed.StartsWith("\\\\", StringComparison.Ordinal) ||
            Uri.TryCreate(trimmed, UriKind.Absolute, out _))
        {
            return false;
        }

        // Backslashes become slashes before the traversal check. Example: "..\\x" becomes "../x",
        // so the check sees one separator style only.
        var normalized = trimmed.Replace('\\', '/');
        if (ExplorationLocalPathPolicy.ContainsParentTraversal(normalized))
        {
            return false;
        }

        // Each segment is escaped on its own, so the separators survive. Example: "evidence\\run
        // 1\\a#b.png" becomes "evidence/run%201/a%23b.png". Empty segments from doubled slashes
        // stay empty.
        var encodedSegments = normalized
            .Split('/')
            .Select(Uri.EscapeDataString);
        href = string.Join('/', encodedSegments);
        return true;
    }

    /// <summary>
    /// Must apply the same three tests as AppendNeedsAttention. The sort order and the
    /// data-attention filter depend on this flag, and the visible attention list depends on those
    /// tests.
    /// </summary>
    private static bool ControllerNeedsAttention(VehicleExplorationReportController controller) =>
        controller.Dtcs.Any(dtc => !dtc.IsPermanentOnly) ||
        IsCoverageFailure(controller.State) ||
        (controller.DisplayedDtcCount is { } displayed &&
         displayed != controller.Dtcs.Count &&
         !IsPermanentOnlySupplement(controller, displayed));

    // When the controller's DTC count was reconciled and the displayed count
    // equals the non-permanent rows, the permanent-only rows are shown as
    // supplemental source data rather than a generic DTC-count mismatch.
    private static bool IsPermanentOnlySupplement(
        VehicleExplorationReportController controller,
        int displayedCount)
    {
        // All three conditions are required. An unreconciled controller, or one with no permanent
        // rows, never counts as a supplement. Example: 4 rows, 1 of them permanent, with displayed
        // 3 and reconciled, returns true.
        var permanentCount = controller.Dtcs.Count(dtc => dtc.IsPermanentOnly);
        return controller.DtcCountReconciled &&
               permanentCount > 0 &&
               controller.Dtcs.Count - permanentCount == displayedCount;
    }

    /// <summary>
    /// PolicySkipped is left out, so a deliberately skipped surface gets a warning badge but never
    /// appears in the attention list or the coverage-issue count.
    /// </summary>
    private static bool IsCoverageFailure(VehicleExplorationReportState state) => state is
        VehicleExplorationReportState.Partial or
        VehicleExplorationReportState.Unavailable or
        VehicleExplorationReportState.TimedOut or
        VehicleExplorationReportState.Failed;

    /// <summary>
    /// Year, make and model are trimmed and joined with single spaces, and blank parts are dropped.
    /// Example: only make and model gives "Make Model".
    /// </summary>
    private static string VehicleDisplay(VehicleExplorationReportVehicle vehicle)
    {
        var parts = new[] { vehicle.Year, vehicle.Make, vehicle.Model }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .ToArray();
        return parts.Length == 0 ? "Vehicle not observed" : string.Join(' ', parts);
    }

    /// <summary>
    /// Only multi-word states get custom text. All other states show their enum name, for example
    /// Partial shows "Partial".
    /// </summary>
    private static string StateLabel(VehicleExplorationReportState state) => state switch
    {
        VehicleExplorationReportState.NoDtc => "No DTC",
        VehicleExplorationReportState.TimedOut => "Timed out",
        VehicleExplorationReportState.PolicySkipped => "Policy skipped",
        VehicleExplorationReportState.NotObserved => "Not observed",
        _ => state.ToString(),
    };

    /// <summary>
    /// Lowercases the enum name, for example TimedOut becomes "timedout". The select options and
    /// the rows' data-state must both use this key for the filter to match.
    /// </summary>
    private static string StateKey(VehicleExplorationReportState state) => state.ToString().ToLowerInvariant();

    /// <summary>
    /// Success, warning and danger group the states by colour. NotObserved and any state not listed
    /// here fall through to the muted badge.
    /// </summary>
    private static string StateClass(VehicleExplorationReportState state) => state switch
    {
        VehicleExplorationReportState.Complete or VehicleExplorationReportState.Healthy or VehicleExplorationReportState.NoDtc => "badge--success",
        VehicleExplorationReportState.Partial or VehicleExplorationReportState.Unavailable or VehicleExplorationReportState.TimedOut or VehicleExplorationReportState.PolicySkipped => "badge--warning",
        VehicleExplorationReportState.Failed => "badge--danger",
        _ => "badge--muted",
    };

    /// <summary>
    /// A default value counts as missing. Otherwise the format is a fixed invariant pattern of
    /// date, 24-hour time and UTC offset, so the result does not depend on the machine's culture.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value) =>
        value == default ? "Not observed" : value.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null and default both lead to "Not observed" through the non-nullable overload.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? value) => value is null ? "Not observed" : FormatTimestamp(value.Value);

    /// <summary>
    /// Null maps to "Not observed" rather than "No", so a missing flag is never read as false.
    /// </summary>
    private static string BooleanLabel(bool? value) => value switch
    {
        true => "Yes",
        false => "No",
        null => "Not observed",
    };

    /// <summary>
    /// Both sides missing collapses to a single "Not observed". Otherwise each side is shown on its
    /// own around a slash.
    /// </summary>
    private static string CountPair(int? displayed, int? captured)
    {
        if (displayed is null && captured is null)
        {
            return "Not observed";
        }

        return $"{displayed?.ToString(CultureInfo.InvariantCulture) ?? "Not observed"} / " +
               $"{captured?.ToString(CultureInfo.InvariantCulture) ?? "Not observed"}";
    }

    /// <summary>
    /// Turns null, empty or whitespace into "Not observed" and trims everything else. Almost every
    /// displayed value goes through this, through E.
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "Not observed" : value.Trim();

    /// <summary>
    /// Replaces missing values with the placeholder before encoding, then HTML-encodes the result.
    /// WebUtility.HtmlEncode escapes quotes as well as angle brackets and ampersands, so the output
    /// can go inside double-quoted attributes.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(Display(value));

    /// <summary>
    /// Returns an empty suffix for exactly 1. Zero and every other count get "s", as in "0 DTCs".
    /// </summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    /// <summary>
    /// Pairs a controller with its pre-sort anchor and its precomputed attention flag, so the
    /// index, the details and the attention list all agree on both.
    /// </summary>
    private sealed record ControllerView(VehicleExplorationReportController Controller, string Anchor, bool NeedsAttention);

    /// <summary>
    /// BadgeLabel replaces the state label when it is set, for example "DTC present" on a Failed
    /// badge. A null Anchor would leave out the Review link.
    /// </summary>
    private sealed record AttentionItem(string Label, string Detail, string? Anchor, VehicleExplorationReportState State, string? BadgeLabel = null);
}
