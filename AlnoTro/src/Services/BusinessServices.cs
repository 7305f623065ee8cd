/*
 * Holds the report builder shared by callers, reached through a static Instance built once with a
 * new ReportBuilder.
 */
using AlnoTro.Sections.Autosomal.Reports;

namespace AlnoTro.Services
{
    public class BusinessServices
    {
        public static BusinessServices Instance = new BusinessServices(reportBuilder: new ReportBuilder());

        public BusinessServices(IReportBuilder reportBuilder) => ReportBuilder = reportBuilder;

        public IReportBuilder ReportBuilder { get; }
    }
}
