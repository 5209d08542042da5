namespace ZalmeLia.Core;

/// <summary>
/// Intent ids that Health Check steps name in their data ("intentId") when they answer a reviewed
/// prompt, so a later wait can tell from the run's records that the prompt was already answered.
/// </summary>
internal static class DestinationDtcHealthCheckSystemAuthority
{
    /// <summary>Named by the pre-scan data-selection step once its OK was dispatched.</summary>
    internal const string GtsHealthCheckScanStartPromptIntentId = "gts-health-check-scan-start-prompt";
}
