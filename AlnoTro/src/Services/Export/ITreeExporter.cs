using DatabaseCore;

namespace AlnoTro.Services.Export;

public interface ITreeExporter
{
    /// <summary>
    /// Export a single match as a file. Returns the output file path.
    /// </summary>
    string Export(CommonAncestorMatch match, string outputFolder);

    /// <summary>
    /// Export multiple matches as a single file. Returns the output file path.
    /// </summary>
    string ExportBatch(List<CommonAncestorMatch> matches, string kitName, string outputFolder);

    /// <summary>
    /// Extension shared by Export and ExportBatch output files.
    /// </summary>
    string FileExtension { get; }
}
