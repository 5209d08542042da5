using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;
using Kind = ZalmeLia.Core.WorkflowStepKind;
using Exec = ZalmeLia.Core.CustomWorkflowExecutableStepKind;

namespace ZalmeLia.Tests.Workflows;

/// <summary>The workflow designer's library (save, edit, reorder, delete, retarget) and the plan a run compiles.</summary>
public sealed class CustomWorkflowDesignerTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private static CustomWorkflow Workflow(params Kind[] kinds) =>
        new() { Name = "Designer test", Steps = kinds.Select(WorkflowStepDefinition.Create).ToList() };

    [Fact]
    public async Task ASavedWorkflowLoadsBackInOrderCompilesToItsStepsAndIsGoneOnceDeleted()
    {
        var store = new CustomWorkflowStore(_folder.Options);
        // Health Check, DTC Clear, Health Check compiles to 4 + 2 + 4 executable steps. Each step
        // carries the 1-based number of the designer step it came from.
        var workflow = Workflow(Kind.HealthCheck, Kind.DtcClear, Kind.HealthCheck);
        await store.SaveAsync(workflow);

        var saved = Assert.Single(await store.LoadAllAsync());
        // Ids and kinds are compared in order, so a reload that reorders or re-ids steps fails
        // here.
        Assert.Equal(workflow.Steps.Select(step => (step.Id, step.Kind)), saved.Steps.Select(step => (step.Id, step.Kind)));
        Assert.True(CustomWorkflowExecutionPlan.TryCreateForApp(saved, out var plan, out _));
        Assert.Equal(CustomWorkflowExecutionPlanKind.HealthCheckDtcClear, plan!.Kind);
        Exec[] healthCheck = [Exec.StartHealthCheck, Exec.AnswerHealthCheckCompletionPrompt, Exec.CaptureStructuredHealthCheckData, Exec.PrintHealthCheckReport];
        Assert.Equal([.. healthCheck, Exec.ClickClearAllDtcs, Exec.AcceptDtcClearPrompts, .. healthCheck], plan.ExecutableSteps.Select(step => step.Kind));
        Assert.Equal([1, 1, 1, 1, 2, 2, 3, 3, 3, 3], plan.ExecutableSteps.Select(step => step.ParentStepNumber));

        // The designer's "step down" swap, saved as an edit of the same workflow, is refused at run time.
        (saved.Steps[0], saved.Steps[1]) = (saved.Steps[1], saved.Steps[0]);
        await store.SaveAsync(saved);
        var edited = Assert.Single(await store.LoadAllAsync());
        // After the swap, DTC Clear comes first and has no Health Check before it.
        Assert.Equal([Kind.DtcClear, Kind.HealthCheck, Kind.HealthCheck], edited.Steps.Select(step => step.Kind));
        Assert.False(CustomWorkflowExecutionPlan.TryCreateForApp(edited, out _, out var reason));
        Assert.Contains("needs a Health Check before it", reason);

        await store.DeleteAsync(edited.Id);
        Assert.Empty(await store.LoadAllAsync());
    }

    [Fact]
    public async Task ARetargetedWorkflowKeepsItsVehicleAndMatchesOnlyThatVin()
    {
        var store = new CustomWorkflowStore(_folder.Options);
        var workflow = Workflow(Kind.HealthCheck, Kind.ModuleLiveData);
        // Module names and keys are stored with stray spaces to check that saving trims them.
        workflow.Steps[1].Modules.Add(new ModuleSelection { ModuleName = " ABS " });
        workflow.Steps[1].Modules.Add(new ModuleSelection { UniversalKey = " Non-Engine " });
        await store.SaveAsync(workflow);

        // The tag is added with a second save of the same workflow, which must update it, not add
        // a copy.
        workflow.VehicleTag = new WorkflowVehicleTag { Year = " 2021 ", Make = "Lexus", Model = "LC500c", VinPrefix = "jthkpaayxma1 " };
        await store.SaveAsync(workflow);

        var saved = Assert.Single(await store.LoadAllAsync());
        var tag = saved.VehicleTag!;
        // Saving trims the year and trims and upper-cases the VIN prefix.
        Assert.Equal(("2021", "JTHKPAAYXMA1", "2021 Lexus LC500c"), (tag.Year, tag.VinPrefix, tag.Describe()));
        Assert.True(tag.MatchesVehicle(VehicleSnapshot.Empty with { Vin = "JTHKPAAYXMA100001" }));
        // The VIN prefix differs here, so a full year, make and model match does not rescue it.
        Assert.False(tag.MatchesVehicle(VehicleSnapshot.Empty with { Vin = "JTHKPAAYXMB100001", Year = "2021", Make = "Lexus", Model = "LC500c" }));
        // A blank module name is stored as "" and the universal key is lower-cased.
        Assert.Equal([("ABS", null), ("", "non-engine")], saved.Steps[1].Modules.Select(module => (module.ModuleName, module.UniversalKey)));
    }

    /// <summary>
    /// Rows: make is compared ignoring case and model ignoring surrounding spaces and a trailing
    /// period. A different year fails. A matching VIN prefix wins over a mismatched year, make and
    /// model. A blank prefix falls back to year, make and model.
    /// </summary>
    [Theory]
    [InlineData("2021", "Lexus", "LC500c", null, "2021", "LEXUS", " LC500c. ", true)]
    [InlineData("2021", "Lexus", "LC500c", null, "2022", "Lexus", "LC500c", false)]
    [InlineData("2021", "Lexus", "LC500c", "JTHKPAAYXMA1", "2022", "Selrozo", "Camry", true)]
    [InlineData("2021", "Lexus", "LC500c", "  ", "2021", "Lexus", "LC500c", true)]
    public void AVehicleTagMatchesByVinPrefixWhenBothHaveOneElseByYearMakeModel(
        string year, string make, string model, string? vinPrefix, string liveYear, string liveMake, string liveModel, bool matches)
    {
        var tag = new WorkflowVehicleTag { Year = year, Make = make, Model = model, VinPrefix = vinPrefix };
        tag.Normalize();
        Assert.Equal(matches, tag.MatchesVehicle(new VehicleSnapshot("JTHKPAAYXMA100001", null, null, liveYear, liveMake, liveModel)));
    }

    [Theory]
    [InlineData(new Kind[0], "", "Workflow has no steps.")]
    [InlineData(new[] { Kind.HealthCheck }, "", null)]
    [InlineData(new[] { Kind.HealthCheck, Kind.RobData }, "", null)]
    [InlineData(new[] { Kind.HealthCheck, Kind.DtcClear }, "", null)]
    [InlineData(new[] { Kind.RobData, Kind.FreezeFrameData }, "", "None of this workflow's steps are automated")]
    [InlineData(new[] { Kind.HealthCheck, Kind.HealthCheck }, "", "Main Menu navigation")]
    [InlineData(new[] { Kind.HealthCheck, Kind.DtcClear, Kind.DtcClear }, "", "Only one DTC Clear")]
    [InlineData(new[] { Kind.HealthCheck, Kind.DtcClear, Kind.HealthCheck }, "no post-clear", "Post-DTC Clear Health Check is Off")]
    [InlineData(new[] { Kind.HealthCheck, Kind.DtcClear }, "no confirm", "auto-accepting the clear confirmation")]
    [InlineData(new[] { Kind.HealthCheck }, "retrieve with rob clear", "RoB clear is unavailable")]
    [InlineData(new[] { Kind.HealthCheck }, "skip with rob clear", null)]
    [InlineData(new[] { Kind.HealthCheck }, "print without save", "Print-only Health Check output")]
    [InlineData(new[] { Kind.HealthCheck }, "unknown choice", "unknown additional-information")]
    public void OnlyTheAutomatedShapesAndOptionsCompileIntoAPlan(Kind[] kinds, string tweak, string? refusal)
    {
        var workflow = Workflow(kinds);
        // This is null for the no-step row, which takes no tweak.
        var first = workflow.Steps.FirstOrDefault()?.HealthCheck;
        switch (tweak)
        {
            case "no post-clear": workflow.Steps[1].DtcClear.PostClearHealthCheck = false; break;
            case "no confirm": workflow.Steps[1].DtcClear.ConfirmClearPrompts = false; break;
            case "retrieve with rob clear": first!.AdditionalInformationChoice = HealthCheckAdditionalInformationChoice.Retrieve; first.RobDataClear = true; break;
            case "skip with rob clear": first!.RobDataClear = true; break;
            case "print without save": first!.SaveReport = false; break;
            // 7 is not a defined choice, so compiling must reject it rather than pass it through.
            case "unknown choice": first!.AdditionalInformationChoice = (HealthCheckAdditionalInformationChoice)7; break;
        }

        var created = CustomWorkflowExecutionPlan.TryCreate(workflow, out var plan, out var reason);

        Assert.Equal(refusal is null, created);
        if (refusal is not null) { Assert.Contains(refusal, reason); Assert.Null(plan); return; }
        // Steps other than Health Check and DTC Clear are listed as unautomated, in order, without
        // blocking the plan.
        Assert.Equal(workflow.Steps.Where(step => step.Kind is not (Kind.HealthCheck or Kind.DtcClear)), plan!.UnautomatedSteps);
        // A clear asking for a refresh gets a synthesized post-clear Health Check.
        Assert.Equal(kinds.Contains(Kind.DtcClear) ? 3 : 1, plan.Steps.Count);
    }

    [Theory]
    [InlineData(HealthCheckAdditionalInformationChoice.Skip, "No")]
    [InlineData(HealthCheckAdditionalInformationChoice.Retrieve, "Yes")]
    public void TheCompletionPromptIsAnsweredAsTheStepChose(HealthCheckAdditionalInformationChoice choice, string button)
    {
        var workflow = Workflow(Kind.HealthCheck);
        workflow.Steps[0].HealthCheck.AdditionalInformationChoice = choice;
        // With printing off, the plan has no print step.
        workflow.Steps[0].HealthCheck.PrintReport = false;
        Assert.True(CustomWorkflowExecutionPlan.TryCreate(workflow, out var plan, out _));

        var answer = Assert.Single(plan!.ExecutableSteps, step => step.Kind == Exec.AnswerHealthCheckCompletionPrompt);
        Assert.Equal((choice.ToString(), button), (answer.Options["additionalInformationChoice"], answer.Options["promptButton"]));
        Assert.DoesNotContain(plan.ExecutableSteps, step => step.Kind == Exec.PrintHealthCheckReport);
    }

    /// <summary>
    /// Rows: invalid JSON, a JSON null, a null entry, two workflows with one id, and a null step.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("[null]")]
    [InlineData("[{\"id\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"name\":\"A\"},{\"id\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"name\":\"B\"}]")]
    [InlineData("[{\"name\":\"A\",\"steps\":[null]}]")]
    public async Task ADamagedLibraryIsRefusedAndPreservedNotOverwritten(string contents)
    {
        var path = Path.Combine(_folder.Options.BaseDirectory, "workflows", "custom-workflows.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, contents);
        var store = new CustomWorkflowStore(_folder.Options);

        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAllAsync());
        // Saving reads the library first, so a damaged file blocks the save instead of being
        // replaced.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(Workflow(Kind.HealthCheck)));
        Assert.Equal(contents, await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task SavingClearsTheDraftOnlyWhenNoNewerAutosaveReplacedIt()
    {
        var store = new CustomWorkflowStore(_folder.Options);
        var workflow = Workflow(Kind.HealthCheck);
        // Each draft save returns a snapshot with a content hash that later clears are checked
        // against.
        var first = await store.SaveDraftAsync(workflow);
        workflow.Name = "Renamed";
        var second = await store.SaveDraftAsync(workflow);

        Assert.Equal(second.ContentSha256, (await store.LoadDraftSnapshotAsync())!.ContentSha256);
        // The draft now holds the renamed content, whose hash differs from the first snapshot, so
        // it survives.
        Assert.False(await store.ClearDraftIfUnchangedAsync(first));
        Assert.Equal("Renamed", (await store.LoadDraftAsync())!.Name);
        Assert.True(await store.ClearDraftIfUnchangedAsync(second));
        Assert.Null(await store.LoadDraftAsync());
    }
}
