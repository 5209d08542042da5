/*
 * Records a custom workflow run that is not executed. StartAsync writes one "start" event as the
 * first line of events.jsonl, then writes metadata.json with status "running". FinishAsync
 * requires the run to be already marked Failed with a completion time, then replaces the metadata
 * with status "failed". Both report zero connected ports.
 */
using System.Text.Json;

namespace ZalmeLia.Core;

public static class UnsupportedWorkflowReceipt
{
    public static async Task StartAsync(CustomWorkflow workflow, WorkflowRun run, bool simulationMode, string appVersion)
    {
        var start = new
        {
            type = "start",
            at = run.StartedAt,
            runId = run.Id,
            workflowName = workflow.Name,
            workflowId = workflow.Id,
            steps = workflow.Steps.Select(s => new { id = s.Id, kind = s.Kind.ToString() }),
            execution = "unsupported-workflow",
            connectedOpenPorts = 0
        };

        // CreateNew throws if events.jsonl already exists, so a run directory cannot receive a
        // second start record; FileShare.Read lets readers open it meanwhile.
        await using var stream = new FileStream(
            Path.Combine(run.RunDirectory, "events.jsonl"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);
        await JsonSerializer.SerializeAsync(stream, start, JsonDefaults.Options);
        // The newline ends the record, as the JSON Lines format requires.
        await stream.WriteAsync("\n"u8.ToArray());
        await stream.FlushAsync();
        // Flush(true) also asks the OS to write its buffers to disk.
        stream.Flush(true);

        await WriteMetadataAsync(run, simulationMode, appVersion, "running");
    }

    public static Task FinishAsync(WorkflowRun run, bool simulationMode, string appVersion)
    {
        // Callers must set Failed and CompletedAt before calling.
        if (run.Status != WorkflowRunStatus.Failed || run.CompletedAt is null)
            throw new InvalidOperationException("An unsupported workflow must finish with an explicit failure.");

        return WriteMetadataAsync(run, simulationMode, appVersion, "failed");
    }

    private static async Task WriteMetadataAsync(WorkflowRun run, bool simulationMode, string appVersion, string status)
    {
        // The end time is stamped at each write, so the "running" metadata also carries one.
        var metadata = new
        {
            runId = run.Id,
            start = run.StartedAt,
            end = DateTimeOffset.Now,
            toolName = "custom-workflow",
            authorization = status,
            result = run.Summary,
            simulationMode,
            appVersion,
            execution = "unsupported-workflow",
            connectedOpenPorts = 0,
            directory = run.RunDirectory
        };
        var path = Path.Combine(run.RunDirectory, "metadata.json");
        // The random temp name keeps concurrent writers apart, and metadata.json is replaced by
        // one move, not written in place.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(
                temporaryPath,
                JsonSerializer.Serialize(metadata, JsonDefaults.Options));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The temp file remains only if the write or the move failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
