/*
 * Reads the vehicle voltage shown on the target application's screen. It tries a local browser
 * remote-debugging endpoint first and Windows UI Automation second, and returns an "Unknown"
 * reading when neither finds a number. Both sources pass raw text to TryParseVoltageText, which
 * picks the most plausible voltage from regex matches scored by their nearby words. The debugging
 * path shares a two-second budget with the caller's token, while the UI Automation path takes no
 * token. A value that is found becomes a reading whose status depends on the 8.0 V threshold.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsScreenVoltageReader
{
    /// <summary>
    /// Ports are tried in this order, and the first port whose tabs yield a voltage ends the
    /// search.
    /// </summary>
    private static readonly int[] CdpPorts = [9224, 9222, 9223, 9225];
    private static readonly TimeSpan ScreenProbeTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Readings at or above this value report "Connected", and lower ones report "Low voltage".
    /// </summary>
    private const double ConnectedVoltageThreshold = 8.0;

    public async Task<VehicleVoltageReading> ReadAsync(CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The debugging read gets at most two seconds, and the linked source also ends early if
        // the caller cancels.
        timeout.CancelAfter(ScreenProbeTimeout);
        try
        {
            VehicleVoltageReading? cdpReading = await TryReadCdpAsync(timeout.Token);
            if (cdpReading is not null)
            {
                return cdpReading;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Treat a slow GTS page read like an unavailable probe. Live voltage is helpful, not required.
        }
        catch
        {
            // Try the next visible-screen source below before returning an unknown reading.
        }

        try
        {
            // This runs after the debugging read returns null, times out or throws, which makes UI
            // Automation the second source.
            VehicleVoltageReading? uiaReading = TryReadUia();
            if (uiaReading is not null)
            {
                return uiaReading;
            }
        }
        catch
        {
            // Leave the workflow moving with an unknown reading instead of blocking on a failed screen probe.
        }

        // The first and last flags are false and no voltage is set, so callers can tell this apart
        // from a real reading.
        return new VehicleVoltageReading(false, null, "Unknown", "No voltage text was visible through GTS CDP/UIA screen inspection.", null, null, false);
    }

    internal static double? TryParseVoltageText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        int bestScore = int.MinValue;
        double? bestVoltage = null;

        // The regex accepts 0 to 19 with up to two decimals, an optional space and a V in either
        // case. "12.4 V" and "12v" match, while "25V" and "12 Volts" do not, because of the word
        // boundaries.
        foreach (Match match in VoltageRegex().Matches(text))
        {
            if (!double.TryParse(match.Groups["voltage"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double voltage))
            {
                continue;
            }

            // The context runs from 40 characters before the match to 120 after its end, clipped
            // to the text. A 5-character match at index 100 in a long text gives characters 60
            // through 224.
            int contextStart = Math.Max(0, match.Index - 40);
            int contextLength = Math.Min(text.Length - contextStart, match.Index - contextStart + match.Length + 120);
            string context = text.Substring(contextStart, contextLength);
            int score = ScoreVoltageContext(context, voltage);
            // Strict greater-than keeps the earliest match when two matches score the same.
            if (score > bestScore)
            {
                bestScore = score;
                bestVoltage = voltage;
            }
        }

        // Only a positive best score counts. "Battery 12.4 V" scores 10+20=30 and a bare "12V"
        // scores 10, so both are returned, but "Version 12 V" scores 0 and "must be 12 V or
        // higher" scores -90, so both give null.
        return bestScore > 0 ? bestVoltage : null;
    }

    private static async Task<VehicleVoltageReading?> TryReadCdpAsync(CancellationToken cancellationToken)
    {
        using HttpClient http = new()
        {
            Timeout = ScreenProbeTimeout
        };
        // A port that refuses or times out is skipped. A reply that is not JSON makes Parse throw
        // out of this loop, and ReadAsync then moves on to UI Automation.
        foreach (int port in CdpPorts)
        {
            string response;
            try
            {
                response = await http.GetStringAsync(new Uri($"http://127.0.0.1:{port}/json/list"), cancellationToken);
            }
            catch
            {
                continue;
            }

            using JsonDocument document = JsonDocument.Parse(response);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (JsonElement tab in document.RootElement.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? title = TryGetString(tab, "title");
                string? url = TryGetString(tab, "url");
                // Tabs whose title and URL contain none of the screen keywords are skipped before
                // any socket is opened.
                if (!LooksLikeGtsScreen(title + " " + url))
                {
                    continue;
                }

                string? webSocketUrl = TryGetString(tab, "webSocketDebuggerUrl");
                if (string.IsNullOrWhiteSpace(webSocketUrl))
                {
                    continue;
                }

                // A socket failure here throws out of this method instead of moving to the next
                // tab.
                string? pageText = await TryReadCdpPageTextAsync(webSocketUrl, cancellationToken);
                double? voltage = TryParseVoltageText(pageText);
                if (voltage is not null)
                {
                    // The first tab that yields a voltage wins, and the detail records the port
                    // and the tab title.
                    return BuildVoltageReading(voltage.Value, "GTS CDP", $"port {port}: {title}", pageText ?? string.Empty);
                }
            }
        }

        return null;
    }

    private static async Task<string?> TryReadCdpPageTextAsync(string webSocketUrl, CancellationToken cancellationToken)
    {
        using ClientWebSocket socket = new();
        await socket.ConnectAsync(new Uri(webSocketUrl), cancellationToken);
        // The anonymous object's @params serializes as "params", because the @ only escapes the C#
        // keyword. returnByValue makes the reply carry the joined string itself instead of a
        // remote object reference.
        string request = JsonSerializer.Serialize(new
        {
            id = 1,
            method = "Runtime.evaluate",
            @params = new
            {
                expression = "(() => [document.title, location.href, document.body ? document.body.innerText : ''].join('\\n'))()",
                returnByValue = true
            }
        });
        byte[] requestBytes = Encoding.UTF8.GetBytes(request);
        await socket.SendAsync(new ArraySegment<byte>(requestBytes), WebSocketMessageType.Text, true, cancellationToken);

        using MemoryStream stream = new();
        byte[] buffer = new byte[16384];
        WebSocketReceiveResult result;
        // Frames are appended until EndOfMessage, so a reply larger than the 16 KB buffer is still
        // read whole. Only the first message received is read and parsed as the reply.
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        using JsonDocument document = JsonDocument.Parse(stream.ToArray());
        // The evaluated string sits at result.result.value, and any other reply shape yields null.
        if (document.RootElement.TryGetProperty("result", out JsonElement value) &&
            value.TryGetProperty("result", out JsonElement evalResult) &&
            evalResult.TryGetProperty("value", out JsonElement textValue) &&
            textValue.ValueKind == JsonValueKind.String)
        {
            return textValue.GetString();
        }

        return null;
    }

    private static VehicleVoltageReading? TryReadUia()
    {
        // Windows are tried in the order the desktop lists them, and the first one yielding a
        // voltage wins.
        foreach (AutomationElement window in FindCandidateTopLevelWindows())
        {
            VehicleVoltageReading? reading = TryReadUiaWindow(window);
            if (reading is not null)
            {
                return reading;
            }
        }

        return null;
    }

    private static VehicleVoltageReading? TryReadUiaWindow(AutomationElement window)
    {
        string windowName = SafeName(window);
        // The window title is checked before any child element, so a voltage in the title beats
        // one in the content.
        double? voltageFromWindowName = TryParseVoltageText(windowName);
        if (voltageFromWindowName is not null)
        {
            return BuildVoltageReading(voltageFromWindowName.Value, "GTS UIA", windowName, windowName);
        }

        foreach (AutomationElement element in FindDescendantsWithCachedNames(window))
        {
            string name;
            try
            {
                // Cached.Name reads the value fetched by the cache request, so no per-element
                // cross-process call is made here. An element whose cached read fails is skipped.
                name = element.Cached.Name;
            }
            catch
            {
                continue;
            }

            double? voltage = TryParseVoltageText(name);
            if (voltage is not null)
            {
                return BuildVoltageReading(voltage.Value, "GTS UIA", windowName, name);
            }
        }

        return null;
    }

    private static IReadOnlyList<AutomationElement> FindCandidateTopLevelWindows()
    {
        List<AutomationElement> windows = [];
        AutomationElementCollection children;
        try
        {
            children = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
        }
        catch
        {
            return windows;
        }

        foreach (AutomationElement child in children)
        {
            try
            {
                int processId = child.Current.ProcessId;
                // Skips this process's own windows and any window that is offscreen or has an
                // empty bounding rectangle.
                if (processId == Environment.ProcessId ||
                    child.Current.IsOffscreen ||
                    child.Current.BoundingRectangle.IsEmpty)
                {
                    continue;
                }

                // The process name gives a second way to recognize the application when the window
                // title carries no keyword.
                Process process = Process.GetProcessById(processId);
                if (LooksLikeGtsWindow(child.Current.Name, process.ProcessName))
                {
                    windows.Add(child);
                }
            }
            catch
            {
                // Ignore windows that disappear while Windows Automation is querying them.
            }
        }

        return windows;
    }

    private static IEnumerable<AutomationElement> FindDescendantsWithCachedNames(AutomationElement root)
    {
        AutomationElementCollection descendants;
        try
        {
            CacheRequest cacheRequest = new();
            cacheRequest.Add(AutomationElement.NameProperty);
            // The cache request must stay active while FindAll runs so that names come back with
            // the elements.
            using (cacheRequest.Activate())
            {
                descendants = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            }
        }
        catch
        {
            // The collection is fetched inside the try and enumerated outside it, because C#
            // forbids yield return in a try block that has a catch. Any failure yields nothing,
            // and as an iterator the search runs only when enumeration starts.
            yield break;
        }

        foreach (AutomationElement descendant in descendants)
        {
            yield return descendant;
        }
    }

    private static VehicleVoltageReading BuildVoltageReading(double voltage, string source, string detail, string rawOutput)
    {
        // For example, 12.4 gives "Connected" with the message "... detected: 12.4 V.", while 7.9
        // gives "Low voltage".
        string status = voltage >= ConnectedVoltageThreshold ? "Connected" : "Low voltage";
        return new VehicleVoltageReading(true, voltage, status, $"{source} voltage detected: {voltage:0.0} V.", source, detail + Environment.NewLine + rawOutput, true);
    }

    private static bool LooksLikeGtsWindow(string windowName, string processName)
    {
        return LooksLikeGtsScreen(windowName + " " + processName) ||
               processName.Equals("GTSPlus", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("GtsPlus-InfoCenter", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("GTSPlusArbitration", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeGtsScreen(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Any one term suffices and case is ignored, while null or blank text never matches.
        return ContainsAny(text, "GTS", "GTSPlus", "gtsplus.selrozo.com", "GetResource/gts", "Selrozo", "Techstream",
            "Health Check", "Vehicle Connection", "Connect to Vehicle", "Main Menu", "Login", "Sign in", "sso-login");
    }

    [GeneratedRegex(@"\b(?<voltage>(?:[0-9]|1[0-9])(?:\.\d{1,2})?)\s?V\b", RegexOptions.IgnoreCase)]
    private static partial Regex VoltageRegex();

    private static int ScoreVoltageContext(string context, double voltage)
    {
        // Every value the regex can produce is below 20, so each parsed match starts from 10.
        int score = voltage >= 0.0 && voltage < 20.0 ? 10 : -100;
        if (ContainsAny(context, "voltage", "battery", "batt", "DLC", "VCI", "vehicle"))
        {
            score += 20;
        }

        if (ContainsAny(context, "Version", "copyright", "license"))
        {
            score -= 10;
        }

        // Threshold wording such as "must be" or "or higher" costs 100, which sinks a match even
        // with the +20 keyword bonus.
        if (ContainsAny(context, "or higher", "above", "at least", "less than", "lower than", "below", "or more", "greater than", "exceeds", "must be", "should be", "minimum", "required"))
        {
            score -= 100;
        }

        return score;
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string SafeName(AutomationElement element)
    {
        try
        {
            return element.Current.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool ContainsAny(string text, params string[] terms)
    {
        return terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
