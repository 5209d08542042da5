namespace ZalmeLia.Core;

public static class WorkflowStepKindInfo
{
    public static string DisplayName(this WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.HealthCheck => "Health Check",
        WorkflowStepKind.DtcClear => "DTC Clear",
        WorkflowStepKind.ModuleLiveData => "Module Snapshot",
        WorkflowStepKind.RobData => "RoB Data",
        WorkflowStepKind.FreezeFrameData => "Freeze Frame Data",
        _ => kind.ToString()
    };

    public static string Description(this WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.HealthCheck => "Run Health Check and handle the completion prompt.",
        WorkflowStepKind.DtcClear => "Clear Diagnostic Trouble Codes.",
        WorkflowStepKind.ModuleLiveData => "Capture controller DTCs and monitors, with selected Data List and ordinary FFD; save RoB as a future request.",
        WorkflowStepKind.RobData => "Plan Selrozo RoB capture (executor not yet available).",
        WorkflowStepKind.FreezeFrameData => "Plan ordinary DTC Freeze Frame capture (executor not yet available; never PCS FFD Retrieval).",
        _ => string.Empty
    };

    public static string DisplayName(this HealthCheckAdditionalInformationChoice choice) => choice switch
    {
        HealthCheckAdditionalInformationChoice.Retrieve => "Yes - retrieve additional information",
        HealthCheckAdditionalInformationChoice.Skip => "No - skip additional checks",
        _ => choice.ToString()
    };

    /// <summary>
    /// Gives the button label on the completion prompt: only Skip answers "No"; Retrieve and any
    /// undefined value answer "Yes".
    /// </summary>
    public static string PromptButtonName(this HealthCheckAdditionalInformationChoice choice)
        => choice == HealthCheckAdditionalInformationChoice.Skip ? "No" : "Yes";
}

public sealed class HealthCheckStepConfig
{
    /// <summary>
    /// Selects the confirmed ROB_Data_SEQ row on the Additional Information page. It is ignored unless the
    /// selected completion prompt choice is retrieve.
    /// </summary>
    public bool RobDataClear { get; set; }

    public HealthCheckAdditionalInformationChoice AdditionalInformationChoice { get; set; }
        = HealthCheckAdditionalInformationChoice.Skip;

    public static HealthCheckStepConfig CreateDefault() => new();

    /// <summary>
    /// Used for the check that follows a DTC clear in the two-step template; apart from the label
    /// it matches the default configuration.
    /// </summary>
    public static HealthCheckStepConfig CreatePostDtcClearDefault() => new()
    {
        AdditionalInformationChoice = HealthCheckAdditionalInformationChoice.Skip,
        PrintReport = true,
        SaveReport = true,
        CaptureStructuredData = true,
        ReportLabel = "Post-clear Health Check"
    };

    public bool PrintReport { get; set; } = true;
    public bool SaveReport { get; set; } = true;
    public bool CaptureStructuredData { get; set; } = true;
    public string ReportLabel { get; set; } = "Health Check";

    /// <summary>
    /// Mutates and returns the same instance; a null config becomes a fresh default, so callers can
    /// always assign the result back.
    /// </summary>
    public static HealthCheckStepConfig Normalize(HealthCheckStepConfig config)
    {
        config ??= CreateDefault();
        // A blank label falls back to the default so reports never go out unnamed.
        if (string.IsNullOrWhiteSpace(config.ReportLabel)) config.ReportLabel = "Health Check";
        // Saving a report only happens after printing it, so an unprinted report is never saved,
        // whatever the stored SaveReport value.
        if (!config.PrintReport) config.SaveReport = false;
        // ROB clear applies ONLY to the SELECTABLE_LIST row 0 on the Additional Information page; the
        // skip / no-additional-information path has no such prompt. Drop a stray persisted value (set while
        // the skip option was chosen), and thereby keep it out of an executed plan.
        if (config.AdditionalInformationChoice != HealthCheckAdditionalInformationChoice.Retrieve)
            config.RobDataClear = false;
        return config;
    }
}

public sealed class DtcClearStepConfig
{
    public bool ConfirmClearPrompts { get; set; } = true;
    public bool RequireHealthCheckResultVisible { get; set; } = true;
    public bool PostClearHealthCheck { get; set; } = true;

    public static DtcClearStepConfig CreateDefault() => new();
    public static DtcClearStepConfig Normalize(DtcClearStepConfig config) => config ?? CreateDefault();
}

/// <summary>
/// A specific vehicle-specific module and its per-module retrieval choices.
/// <para>Once a workflow has been created for a model, each module line has its own RoB button (and,
/// for modules that support it, its own FFD button). A line whose button was enabled retrieves that
/// data; a line whose button was disabled is skipped. A workflow step selects ONE universal pane
/// scope — all non-engine, all engines, or all CAN networks — that enumerates its modules from the
/// current vehicle. No `*_Option` is included, and no legacy universal pane is retained.</para>
/// </summary>
public sealed class ModuleSelection
{
    public string ModuleName { get; set; } = string.Empty;
    public bool CaptureLiveData { get; set; } = true;
    public bool RequestRobData { get; set; }
    public bool RequestFreezeFrame { get; set; }

    /// <summary>
    /// When set, this line is a universal category module scope — Non-Engine, Engines, or CAN. The scope
    /// key is casebase-invariant, so a `-NonEngine` and a `-non-engine` legacy key name the same scope
    /// (see <see cref="VehicleScopeCatalog.TryNormalizeScope"/>) and the executor matches it against the
    /// selectable card. Null for a named vehicle-specific module.
    /// </summary>
    public string? UniversalKey { get; set; }

    public bool IsUniversal => !string.IsNullOrWhiteSpace(UniversalKey);
}

/// <summary>
/// A saved tag identifying the vehicle the workflow was created for. Months or years matter: OEM
/// module listings change, so a module that was selectable then may not be now.
/// </summary>
public sealed class WorkflowVehicleTag
{
    public string Year { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string? VinPrefix { get; set; }

    public string Describe() => $"{Year} {Make} {Model}".Trim();

    public bool IsEmpty => string.IsNullOrWhiteSpace(Year)
        && string.IsNullOrWhiteSpace(Make)
        && string.IsNullOrWhiteSpace(Model);

    /// <summary>
    /// True when the connected vehicle is plausibly the one this workflow was created for.
    /// VIN prefix is the strongest signal (it identifies a real trim and market); otherwise compare
    /// Year/Make/Model case-insensitively with trimmed punctuation — matching the scheme used by the
    /// vehicle module knowledge store.
    /// </summary>
    public bool MatchesVehicle(Core.VehicleSnapshot vehicle)
    {
        if (!string.IsNullOrWhiteSpace(VinPrefix) && !string.IsNullOrWhiteSpace(vehicle.Vin))
        {
            var live = VehicleModuleKnowledgeStore.ExtractVinPrefix(vehicle.Vin);
            // When both the tag and the live vehicle carry a VIN, only the prefix decides;
            // Year/Make/Model are not consulted even if they disagree.
            return string.Equals(live, VinPrefix.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        // Null vehicle fields count as empty, so an empty tag field matches a vehicle with no
        // value; only the live model goes through the knowledge store's model normalizer.
        return string.Equals(Year.Trim(), (vehicle.Year ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Make.Trim(), (vehicle.Make ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Model.Trim(), VehicleModuleKnowledgeStore.NormalizeModel(vehicle.Model),
                StringComparison.OrdinalIgnoreCase);
    }

    public void Normalize()
    {
        Year = (Year ?? string.Empty).Trim();
        Make = (Make ?? string.Empty).Trim();
        Model = (Model ?? string.Empty).Trim();
        // An empty or whitespace prefix becomes null so MatchesVehicle falls through to the
        // Year/Make/Model comparison.
        VinPrefix = string.IsNullOrWhiteSpace(VinPrefix) ? null : VinPrefix.Trim().ToUpperInvariant();
    }
}

public sealed class WorkflowStepDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public WorkflowStepKind Kind { get; set; }
    public string? DisplayName { get; set; }

    public HealthCheckStepConfig HealthCheck { get; set; } = HealthCheckStepConfig.CreateDefault();
    public DtcClearStepConfig DtcClear { get; set; } = DtcClearStepConfig.CreateDefault();
    public List<ModuleSelection> Modules { get; set; } = [];

    /// <summary>
    /// Config objects already get defaults from the initializers; this just resets the one matching
    /// the kind to a fresh default.
    /// </summary>
    public static WorkflowStepDefinition Create(WorkflowStepKind kind)
    {
        var step = new WorkflowStepDefinition { Kind = kind };
        if (kind == WorkflowStepKind.HealthCheck) step.HealthCheck = HealthCheckStepConfig.CreateDefault();
        else if (kind == WorkflowStepKind.DtcClear) step.DtcClear = DtcClearStepConfig.CreateDefault();
        return step;
    }

    public void Normalize()
    {
        // An empty Guid would collide between workflows, and duplicate Ids make the library fail
        // to load, so a fresh one is issued.
        if (Id == Guid.Empty) Id = Guid.NewGuid();
        DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName.Trim();
        // Renames old default labels to the current ones; a custom name the user typed is left
        // untouched.
        if (Kind == WorkflowStepKind.ModuleLiveData && string.Equals(DisplayName, "Module Live Data", StringComparison.OrdinalIgnoreCase))
            DisplayName = "Module Snapshot";
        else if (Kind == WorkflowStepKind.RobData && string.Equals(DisplayName, "ROB Data", StringComparison.OrdinalIgnoreCase))
            DisplayName = "RoB Data";
        HealthCheck = HealthCheckStepConfig.Normalize(HealthCheck);
        DtcClear = DtcClearStepConfig.Normalize(DtcClear);
        Modules ??= [];
        foreach (var module in Modules)
        {
            module.ModuleName = (module.ModuleName ?? string.Empty).Trim();
            // Universal keys are stored lower-case and trimmed, so comparisons against them can be
            // ordinal.
            module.UniversalKey = string.IsNullOrWhiteSpace(module.UniversalKey)
                ? null : module.UniversalKey.Trim().ToLowerInvariant();
        }
    }
}

public sealed class CustomWorkflow
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New Workflow";
    public List<WorkflowStepDefinition> Steps { get; set; } = [];

    /// <summary>
    /// Design-time note (PRD §6.6 "Include Freeze Frame Data on DTC present"): when true, the executor
    /// should attempt FFD for each vehicle-specific module that reported a DTC. Note the PRD places the
    /// REAL FreezeFrameData request on the module step itself; this workflow-level flag is a convenience
    /// that the per-module RequestFreezeFrame boxes can OR with.
    /// </summary>
    public bool IncludeFreezeFrameIfDtcPresent { get; set; } = true;

    /// <summary>
    /// The vehicle this workflow was created for, so it can be re-used on another car of the same model
    /// without re-discovering which modules exist. Null for workflows saved before this existed.
    /// </summary>
    public WorkflowVehicleTag? VehicleTag { get; set; }

    public bool PinnedToHome { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public override string ToString() => Name;

    /// <summary>
    /// Runs on every load and save; idempotent, so reapplying it to stored data changes nothing
    /// further.
    /// </summary>
    public void Normalize()
    {
        if (Id == Guid.Empty) Id = Guid.NewGuid();
        Steps ??= [];
        foreach (var step in Steps) step.Normalize();
        VehicleTag?.Normalize();
        // A tag whose Year, Make and Model are all blank is dropped, even if it carried a VIN
        // prefix.
        if (VehicleTag is { IsEmpty: true }) VehicleTag = null;
    }

    /// <summary>True when this workflow acts on modules, which only exist once the vehicle has been read.</summary>
    public bool HasVehicleSpecificModules()
        => Steps.Any(step => step.Modules.Any(module => !module.IsUniversal));
}

public static class CustomWorkflowTemplates
{
    public static CustomWorkflow HealthCheckOnly() => new() { Name = "Health Check", Steps = [WorkflowStepDefinition.Create(WorkflowStepKind.HealthCheck)] };
    public static CustomWorkflow HealthCheckDtcClear() => new()
    {
        Name = "Health Check / DTC Clear",
        Steps =
        [
            WorkflowStepDefinition.Create(WorkflowStepKind.HealthCheck),
            WorkflowStepDefinition.Create(WorkflowStepKind.DtcClear),
            new WorkflowStepDefinition { Kind = WorkflowStepKind.HealthCheck, DisplayName = "Health Check After Clear", HealthCheck = HealthCheckStepConfig.CreatePostDtcClearDefault() }
        ]
    };
}

public sealed record CustomWorkflowDraftSnapshot(CustomWorkflow Workflow, string ContentSha256);

public sealed class CustomWorkflowStore
{
    private readonly string _path;
    private readonly string _draftPath;

    public CustomWorkflowStore(LocalStorageOptions options)
    {
        _path = Path.GetFullPath(Path.Combine(options.BaseDirectory, "workflows", "custom-workflows.json"));
        _draftPath = Path.GetFullPath(Path.Combine(options.BaseDirectory, "workflows", "custom-workflow-draft.json"));
    }
    public async Task<List<CustomWorkflow>> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        var gate = LocalJsonFile.Gate(_path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadLibraryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<List<CustomWorkflow>> ReadLibraryAsync(CancellationToken cancellationToken)
    {
        // Reading stops here while a publish left a recovery pending, so a half-written library is
        // never parsed or overwritten.
        LocalJsonFile.RefusePendingRecovery(_path);
        if (!File.Exists(_path)) return [];
        try
        {
            await using var stream = LocalJsonFile.OpenRead(_path);
            var workflows = await System.Text.Json.JsonSerializer.DeserializeAsync<List<CustomWorkflow>>(
                    stream, JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Workflow library contains null instead of a list. The file was preserved.");
            // Shape checks run before Normalize because Normalize would throw
            // NullReferenceException on a null step or module instead of the clear message.
            foreach (var workflow in workflows) { ValidateWorkflowShape(workflow); workflow.Normalize(); }
            // Duplicate Ids would make SaveAsync replace only the first match, so the whole file
            // is refused instead.
            if (workflows.Select(w => w.Id).Distinct().Count() != workflows.Count)
                throw new InvalidDataException("Workflow library contains duplicate identities. The file was preserved.");
            return workflows;
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidDataException(
                "Workflow library is damaged. The file was preserved; repair it before reading or changing the library.", ex);
        }
    }

    public async Task<CustomWorkflow> SaveAsync(CustomWorkflow workflow, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(workflow.Name)) throw new ArgumentException("Workflow name is required.", nameof(workflow));
        ValidateWorkflowShape(workflow);
        workflow.Normalize();
        // The stored copy is a detached clone, so later edits to the caller's object cannot alter
        // what was published.
        var snapshot = Snapshot(workflow);
        var gate = LocalJsonFile.Gate(_path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read-modify-write happens entirely under the gate, so two concurrent saves cannot
            // lose each other's change.
            var all = await ReadLibraryAsync(cancellationToken).ConfigureAwait(false);
            snapshot.UpdatedAt = DateTimeOffset.Now;
            var index = all.FindIndex(existing => existing.Id == snapshot.Id);
            if (index >= 0) all[index] = snapshot;
            else all.Add(snapshot);
            await LocalJsonFile.PublishAsync(_path, System.Text.Json.JsonSerializer.Serialize(all, JsonDefaults.Options),
                cancellationToken).ConfigureAwait(false);
            // Only UpdatedAt is copied back; the caller keeps its own instance rather than the
            // stored clone.
            workflow.UpdatedAt = snapshot.UpdatedAt;
            return workflow;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var gate = LocalJsonFile.Gate(_path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadLibraryAsync(cancellationToken).ConfigureAwait(false);
            // When no entry matches, the file is not rewritten.
            if (all.RemoveAll(w => w.Id == id) > 0)
                await LocalJsonFile.PublishAsync(_path, System.Text.Json.JsonSerializer.Serialize(all, JsonDefaults.Options),
                    cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CustomWorkflowDraftSnapshot> SaveDraftAsync(
        CustomWorkflow workflow, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateWorkflowShape(workflow, requireName: false);
        workflow.Normalize();
        var snapshot = Snapshot(workflow);
        // The hash is taken over these exact serialized bytes, which is what
        // ReadDraftSnapshotAsync later hashes from disk, so an untouched draft yields the same
        // value.
        var contents = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonDefaults.Options);
        var gate = LocalJsonFile.Gate(_draftPath);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The result is ignored; the read only serves to throw if the existing draft is
            // damaged or awaiting recovery, so such a file is never silently overwritten.
            await ReadDraftSnapshotAsync(cancellationToken).ConfigureAwait(false);
            await LocalJsonFile.PublishAsync(_draftPath, contents, cancellationToken)
                .ConfigureAwait(false);
            return new(snapshot, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(contents))));
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CustomWorkflow?> LoadDraftAsync(CancellationToken cancellationToken = default)
        => (await LoadDraftSnapshotAsync(cancellationToken).ConfigureAwait(false))?.Workflow;

    public async Task<CustomWorkflowDraftSnapshot?> LoadDraftSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var gate = LocalJsonFile.Gate(_draftPath);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadDraftSnapshotAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<CustomWorkflowDraftSnapshot?> ReadDraftSnapshotAsync(
        CancellationToken cancellationToken)
    {
        LocalJsonFile.RefusePendingRecovery(_draftPath);
        if (!File.Exists(_draftPath)) return null;
        try
        {
            await using var stream = LocalJsonFile.OpenRead(_draftPath);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            // Bytes are kept before parsing so the hash covers the raw file, not a
            // re-serialization.
            var bytes = buffer.ToArray();
            buffer.Position = 0;
            var workflow = await System.Text.Json.JsonSerializer.DeserializeAsync<CustomWorkflow>(
                    buffer, JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Workflow draft contains null instead of an object. The file was preserved.");
            ValidateWorkflowShape(workflow, requireName: false);
            workflow.Normalize();
            return new(workflow, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidDataException(
                "Workflow draft is damaged. The file was preserved; repair it or explicitly discard the draft before saving.", ex);
        }
    }

    public async Task<bool> ClearDraftIfUnchangedAsync(
        CustomWorkflowDraftSnapshot expectedDraft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expectedDraft);
        cancellationToken.ThrowIfCancellationRequested();
        var expected = expectedDraft.ContentSha256;
        var gate = LocalJsonFile.Gate(_draftPath);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadDraftSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // Deletes only when the draft on disk is byte-identical to the one the caller saw; a
            // newer autosave is kept and false is returned.
            if (current is null || current.ContentSha256 != expected) return false;
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(_draftPath);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ClearDraftAsync()
    {
        var gate = LocalJsonFile.Gate(_draftPath);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Unlike the conditional clear, this discards a damaged draft too, since it never
            // reads it.
            if (File.Exists(_draftPath)) File.Delete(_draftPath);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Copies the persisted DTO shape without retaining references to the workflow being edited.</summary>
    private static CustomWorkflow Snapshot(CustomWorkflow workflow) =>
        System.Text.Json.JsonSerializer.Deserialize<CustomWorkflow>(
            System.Text.Json.JsonSerializer.Serialize(workflow, JsonDefaults.Options),
            JsonDefaults.Options)!;

    private static void ValidateWorkflowShape(CustomWorkflow? workflow, bool requireName = true)
    {
        // Drafts may be unnamed; library entries must have a name.
        if (workflow is null || requireName && string.IsNullOrWhiteSpace(workflow.Name))
            throw new InvalidDataException(
                "Workflow data contains a null entry or missing saved name. Existing files were preserved.");
        foreach (var step in workflow.Steps ?? [])
            if (step is null || step.Modules?.Any(module => module is null) == true)
                throw new InvalidDataException(
                    "Workflow data contains a null step or module. Existing files were preserved.");
    }
}
