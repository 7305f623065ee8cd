/*
 * Declares asynchronous report building for a kit, either bounded by a minimum and maximum value
 * or written to an output directory, with optional cancellation and progress.
 */
namespace AlnoTro.Sections.Autosomal.Reports;

public interface IReportBuilder
{
    Task ForAncestry(string kitIdentifier, string kitName, double minCM, double maxCM,
        CancellationToken cancellationToken = default, IObserver<double>? progress = null);

    Task ForGdat(string company, string kitIdentifier, string kitName, string outputDir,
        CancellationToken cancellationToken = default, IObserver<double>? progress = null);
}
