namespace AlnoTro.Sections.Autosomal.Reports;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;

/// <summary>
/// Runs the DNAParse report pipelines. Report production lives in the DNAParse library; this
/// class only adapts them to the UI contract in <see cref="IReportBuilder"/>.
/// </summary>
public class ReportBuilder : IReportBuilder
{
    /// <summary>Initializes a new instance of the <see cref="ReportBuilder"/> class.</summary>
    public ReportBuilder()
    {
    }

    /// <inheritdoc/>
    public Task ForAncestry(string kitIdentifier, string kitName, double minCM, double maxCM, CancellationToken cancellationToken = default, IObserver<double>? progress = null)
    {
        // Progress posts to the context captured when it is built, so UI observers get values on
        // that context.
        var result = new Progress<ProgressClass>(progressClass =>
        {
            // A zero total reports 0 instead of dividing by zero; for example 25 of 200 reports
            // 0.125.
            progress?.OnNext(progressClass.tot > 0 ? (double)progressClass.cnt / progressClass.tot : 0);
        });

        // Built per call, as ForGdat's extractor is, so a run reads the database open now.
        // RunICW and RunTree are set, so every ancestry run includes both.
        var ga = new GatherAncestry(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token)
        {
            RunICW = true,
            RunTree = true,
        };

        // cM limits become decimal; a null name becomes empty.
        return ga.RunReports(kitIdentifier, cancellationToken, result, kitName ?? string.Empty, (decimal)minCM, (decimal)maxCM);
    }

    /// <inheritdoc/>
    public Task ForGdat(string company, string kitIdentifier, string kitName, string outputDir, CancellationToken cancellationToken = default, IObserver<double>? progress = null)
    {
        // A new extractor per call keeps export folders from leaking between runs.
        var ge = new GdatExtract(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);

        // A blank folder keeps the extractor's default; CreateDirectory does nothing if the folder
        // exists.
        if (!string.IsNullOrWhiteSpace(outputDir))
        {
            Directory.CreateDirectory(outputDir);
            ge.ExportDir = outputDir;
        }

        var result = new Progress<ProgressClass>(progressClass =>
        {
            progress?.OnNext(progressClass.tot > 0 ? (double)progressClass.cnt / progressClass.tot : 0);
        });

        return ge.RunForKit(company, kitIdentifier, kitName, cancellationToken, result);
    }
}
