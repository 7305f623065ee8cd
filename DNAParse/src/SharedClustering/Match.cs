using System.Collections.Generic;

namespace DNAParse.SharedClustering;

/// <summary>
/// Represents a genetic match with associated metadata
/// </summary>
public class Match {
    /// <summary>
    /// Test GUID - unique identifier for this match
    /// </summary>
    public string TestGuid { get; set; } = string.Empty;

    /// <summary>
    /// Match name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Total shared centimorgans
    /// </summary>
    public double SharedCentimorgans { get; set; }

    /// <summary>
    /// Number of shared DNA segments
    /// </summary>
    public int SharedSegments { get; set; }

    /// <summary>
    /// Largest single shared segment in centimorgans
    /// </summary>
    public double LongestBlock { get; set; }

    /// <summary>
    /// Size of the match's family tree (number of people)
    /// </summary>
    public int TreeSize { get; set; }

    /// <summary>
    /// URL to the match's public tree
    /// </summary>
    public string TreeUrl { get; set; } = string.Empty;

    /// <summary>
    /// Whether the match's tree is private
    /// </summary>
    public bool TreePrivate { get; set; }

    /// <summary>
    /// Whether this match has common ancestors
    /// </summary>
    public bool HasCommonAncestors { get; set; }

    /// <summary>
    /// URL to the match's DNA page
    /// </summary>
    public string MatchUrl { get; set; } = string.Empty;

    /// <summary>
    /// List of common ancestor names
    /// </summary>
    public List<string> CommonAncestors { get; set; } = new();

    /// <summary>
    /// Personal notes about this match
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Whether this match is starred/favorited
    /// </summary>
    public bool Starred { get; set; }

    /// <summary>
    /// List of tag IDs associated with this match
    /// </summary>
    public List<int> TagIds { get; set; } = new();

    /// <summary>
    /// Whether this match has ThruLines hints
    /// </summary>
    public bool HasHint { get; set; }

    /// <summary>
    /// Whether this match is on the paternal side
    /// </summary>
    public bool Paternal { get; set; }

    /// <summary>
    /// Independent of Paternal: both flags may be true, or both false, because nothing here keeps
    /// them exclusive. The adapter copies both straight from the stored match without comparing
    /// them. Code that groups matches by side must therefore handle both the both-sides case and
    /// the unassigned case itself.
    /// </summary>
    public bool Maternal { get; set; }
}
