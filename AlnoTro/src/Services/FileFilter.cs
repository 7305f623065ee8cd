/*
 * Pairs a description with its extension patterns; the dialog service turns these into picker file
 * types.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlnoTro.Services;

public struct FileFilter
{
    public FileFilter(string description, params string[] extensions)
    {
        Description = description;
        Extensions = extensions.ToList();
    }

    public string Description { get; }

    /// <summary>
    /// Null on a default FileFilter value, because the constructor never runs.
    /// </summary>
    public IReadOnlyList<string> Extensions { get; }
}
