using DNAParse.TreeComparison;
using DNAParse.Wato;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlnoTro.Tests.TreeComparison;

/// <summary>WATO: ranking where the test kit sits under an ancestor, and the JSON export of that tree.</summary>
public sealed class WatoTests
{
    private static MergedTreeNode N(string name, int gen, params MergedTreeNode[] children)
        => new() { DisplayName = name, GenerationsFromAncestor = gen, Years = "1800 - 1870", Children = children.ToList() };

    private static MergedTreeNode M(string guid, int gen, decimal cm)
        => new() { DisplayName = guid, GenerationsFromAncestor = gen, IsMatch = true, MatchGuid = guid, MatchSharedCm = cm, Gender = "female" };

    /// <summary>Root → A → A2 → match M1 (75 cM); Root → B → B2 → match M2 (cM only in the lookup).</summary>
    private static (MergedTreeNode Root, MergedTreeNode M1) Tree()
    {
        var m1 = M("M1", 3, 75m);
        var root = N("Root", 0, N("A", 1, N("A2", 2, m1)), N("B", 1, N("B2", 2, M("M2", 3, 0m))));
        return (root, m1);
    }

    [Fact]
    public void Candidates_are_ranked_once_two_matches_have_shared_cM()
    {
        var (root, _) = Tree();

        var none = WatoCalculator.Calculate(root);
        Assert.True(none.InsufficientData);
        Assert.Equal(1, none.UsableMatchCount);

        var result = WatoCalculator.Calculate(root, new Dictionary<string, decimal> { ["M2"] = 80m }, topK: 3);
        Assert.False(result.InsufficientData);
        Assert.Equal((2, 5), (result.UsableMatchCount, result.CandidateCount));
        Assert.Equal(new[] { 1, 2, 3 }, result.Ranked.Select(r => r.Payload.Rank));
        Assert.True(result.Ranked.Select(r => r.Payload.Probability).SequenceEqual(result.Ranked.Select(r => r.Payload.Probability).OrderByDescending(p => p)));
        Assert.All(result.Ranked, r => Assert.False(string.IsNullOrEmpty(r.Payload.ImpliedRelationship)));
        Assert.Contains(result.FitQuality, new[] { "Strong", "Moderate", "Weak" });
        var all = WatoCalculator.Calculate(root, new Dictionary<string, decimal> { ["M2"] = 80m }, topK: 5);
        Assert.Equal(1.0, all.Ranked.Sum(r => r.Payload.Probability), 6);
    }

    [Fact]
    public void The_export_links_each_node_to_its_parent_and_lists_a_shared_node_once()
    {
        var (root, m1) = Tree();
        root.Children[1].Children[0].Children.Add(m1);   // M1 also under B2

        var json = JObject.Parse(WatoExporter.BuildJson(root, "Ann", "1950"));

        Assert.Equal(("Ann", "1950", "1800", "1870"), ((string)json["subjectname"], (string)json["birthyear"], (string)json["by"], (string)json["dy"]));
        var all = json.DescendantsAndSelf().OfType<JObject>().Where(o => o["id"] != null).ToList();
        Assert.Equal(7, all.Count);
        Assert.All(all.Skip(1), o => Assert.Equal((string)o.Parent.Parent.Parent["id"], (string)o["parentid"]));
        var match = Assert.Single(all, o => (string)o["name"] == "M1");
        Assert.Equal((true, 75.0, "F"), ((bool)match["match"], (double)match["cms"], (string)match["gender"]));
        Assert.Null(all.Single(o => (string)o["name"] == "A")["cms"]);
        Assert.Null(all.Single(o => (string)o["name"] == "A")["question"]);
    }
}
