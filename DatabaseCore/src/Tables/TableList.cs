using System;
using System.Collections.Generic;
using DatabaseCore.People;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Every table InitDB creates or migrates, beside the Ancestry tables of DBAncestry.
        /// KSLoadKits reads most vendors' tables in one query, so each of them must exist.
        /// </summary>
        private static readonly Type[] TableTypes =
        {
            typeof(Settings), typeof(DNA_Login), typeof(DNA_Kits), typeof(DNA_Tag), typeof(DNA_Process), typeof(DNA_Schedule),
            typeof(Gather_History), typeof(DNA_KitSummary),
            typeof(DGTree), typeof(DGIndividual), typeof(DGPlace), typeof(DGMatch),
            typeof(GWPerson), typeof(GWTree), typeof(GWParents), typeof(GWTreePerson), typeof(GWLocation),
            typeof(MH_Match), typeof(MH_ICW), typeof(MH_Triangulate), typeof(MH_Chromo), typeof(MH_Tree), typeof(MH_Ancestors),
            typeof(FTDNA_Matches2), typeof(FTDNA_ICW2), typeof(FTDNA_Chromo2), typeof(FTDNA_Tree), typeof(FTDNA_Matches), typeof(FTDNA_ICW),
            typeof(GM_Kit), typeof(GM_Match), typeof(GM_ICW), typeof(GM_Segment),
            typeof(GM_TriangulatedSegment), typeof(GM_CommonAncestor), typeof(GM_CommonLocation),
            typeof(MeAnd23W_Relatives), typeof(MeAnd23W_FamilyTree), typeof(MeAnd23W_ICW), typeof(MeAnd23W_FIANew),
            typeof(LivingDNA_Matches), typeof(LivingDNA_Segments), typeof(LivingDNA_Dashboard),
            typeof(Genomelink_Matches), typeof(Genomelink_ICW),
            typeof(Kit_TreeAssignment), typeof(Computed_AncestorStatus), typeof(Computed_CommonAncestors),
            typeof(Computed_WikiTreeAnchor), typeof(Computed_WikiTreeCluster), typeof(Computed_WikiTreeClusterMember),
            typeof(Computed_WikiTreeCommonAncestors),
            typeof(DNA_Person), typeof(DNA_PersonKit), typeof(DNA_PersonMatch), typeof(DNA_PersonRelationship),
            typeof(DNA_PersonWikiTreeCandidate), typeof(DNA_WikiTreeQueryStatus), typeof(WikiTreePersonRow),
            typeof(Manual_Match), typeof(Surname_Variant),
        };

        /// <summary>Indexes on those tables: (name, table, columns, unique).</summary>
        private static readonly (string, string, string[], bool)[] TableIndexes =
        {
            ("IDX_DNA_Kits", "DNA_Kits", new[] { "company", "guid" }, false),
            ("IDX_FTDNA_Matches2", "FTDNA_Matches2", new[] { "eKit1", "eKit2" }, false),
            ("IDX_FTDNA_Chromo2", "FTDNA_Chromo2", new[] { "eKit1", "eKit2" }, false),
            ("IDX_FTDNA_ICW2", "FTDNA_ICW2", new[] { "eKitKit" }, false),
            ("IDX_GM_Match", "GM_Match", new[] { "kita", "kitb" }, false),
            ("IDX_GM_Segment", "GM_Segment", new[] { "kita", "kitb" }, false),
            ("IDX_GM_ICW", "GM_ICW", new[] { "kita", "kitb" }, false),
            ("IDX_GM_Kit", "GM_Kit", new[] { "kit_num" }, false),
            ("IDX_MH_Ancestors", "MH_Ancestors", new[] { "treeid" }, false),
            ("IDX_DGIndividual_tree", "DGIndividual", new[] { "treeid" }, false),
            ("IDX_DGTree_match", "DGTree", new[] { "matchID" }, false),
        };
    }
}
