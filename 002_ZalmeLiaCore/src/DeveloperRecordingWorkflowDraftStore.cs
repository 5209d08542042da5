/*
 * Saves a draft as JSON to draft-workflow.json in the session directory, overwriting any earlier
 * draft, and returns the path written.
 */
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed class DeveloperRecordingWorkflowDraftStore
{
    public async Task<string> SaveAsync(DeveloperRecordingSession session, DeveloperRecordingWorkflowDraft draft, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(session.SessionDirectory, "draft-workflow.json");
        // Creates the session directory if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? session.SessionDirectory);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(draft, JsonDefaults.Options), cancellationToken);
        return path;
    }
}
