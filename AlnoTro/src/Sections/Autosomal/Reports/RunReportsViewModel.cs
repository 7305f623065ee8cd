/*
 * Holds the cM range for running reports on one kit, validates both bounds and exposes a task that
 * calls the report builder with them. The task receives this.IsValid() as its condition. Progress
 * from the builder flows through progressSubject to the observer that the task supplies for each
 * run.
 */
using System;
using System.Reactive.Subjects;
using CSharpFunctionalExtensions;
using AlnoTro.ViewModels.Kits;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace AlnoTro.Sections.Autosomal.Reports;

public partial class RunReportsViewModel : ReactiveValidationObject
{
    private readonly ISubject<double> progressSubject = new Subject<double>();
    [Reactive] public partial int? MinCM { get; set; }
    /// <summary>
    /// Upper bound for both fields and the starting value of MaxCM.
    /// </summary>
    private const int MaxCm = 3700;
    [Reactive] public partial int? MaxCM { get; set; }
    public RunReportsViewModel(string kitId, string kitName, IReportBuilder reportBuilder)
    {
        MinCM = 0;
        MaxCM = MaxCm;
        KitId = kitId;
        KitName = kitName;
        this.ValidationRule(model => model.MaxCM,
            i => i is null or >= 0,
            "Cannot be negative");
        this.ValidationRule(model => model.MaxCM,
            i => i is null or <= MaxCm,
            "Value too high");
        this.ValidationRule(model => model.MaxCM,
            i => i is not null,
            "Cannot be empty");
        
        // A null value passes both range rules and fails only the emptiness rule, so an empty
        // field shows just Cannot be empty.
        this.ValidationRule(model => model.MinCM,
            i => i is null or >= 0,
            "Cannot be negative");
        this.ValidationRule(model => model.MinCM,
            i => i is null or <= MaxCm,
            "Value too high");
        this.ValidationRule(model => model.MinCM,
            i => i is not null,
            "Cannot be empty");

        // Cross-field rule attached to MaxCM: Min 50 with Max 20 fails, Min 20 with Max 20 passes,
        // and either value being null fails.
        var maxGreaterThanMinObservable = this.WhenAnyValue(x => x.MinCM, x => x.MaxCM,
            (min, max) => min <= max && min != null && max != null);

        this.ValidationRule(x => x.MaxCM, maxGreaterThanMinObservable, "Should be greater than minimum");
        ReportBuilder = reportBuilder;
        RunCommandsTask = new ProgressReportingTask("", "", $"Reports for '{kitName}' generated successfully", async (ct, observer) =>
        {
            // The subscription lasts only for this run, forwarding each progress value to this
            // run's observer, and is disposed when ForAncestry completes or throws.
            using var _ = progressSubject.Subscribe(observer);
            await reportBuilder.ForAncestry(KitId, kitName, MinCM.Value, MaxCM.Value, ct
                , progressSubject);
        }, Maybe<IObservable<bool>>.From(this.IsValid()));
    }

    public string KitId { get; }
    public IReportBuilder ReportBuilder { get; }

    public ProgressReportingTask RunCommandsTask { get; }

    public string KitName { get; }
}
