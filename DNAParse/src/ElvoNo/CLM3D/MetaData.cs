/*
 * Holds the settings of one clustering run and renders them as a short HTML summary. ToString
 * reads only the cM range, the threshold, the two sort options, IncludeOrphans, TagWeight and the
 * tag and surname lists. The other fields don't appear in the summary.
 */
using System.Collections.Generic;
using System.Text;
using DNAParse.SharedClustering;

namespace ElvoNo.CLM3D
{
    public class MetaData
    {
        public string FileName;
        public string FullFilePath;
        public bool MetaExists;
        public string KitID               = string.Empty;
        public string Title               = string.Empty;
        public SortOption SortBy;
        public ClusterSortOption ClusterSort;
        /// <summary>
        /// Defaults to Standard, which the summary shows as 1/2 inclusion.
        /// </summary>
        public InclusionThreshold Threshold = InclusionThreshold.Standard;
        public bool IncludeOrphans;
        public bool IncludeSingleAncestors;
        public bool HightlightMidline = true;
        public bool IncludeAncestors = true;
        public bool CreateGEDCOM;       
        /// <summary>
        /// Both default to 0, and ToString prints them as they stand, so an unset range reads "cM:
        /// 0 - 0".
        /// </summary>
        public decimal mincM = 0;
        public decimal maxcM = 0;
        public string Company             = string.Empty;
        public List<string> IncludeTags   = new List<string>();
        public List<string> ExcludeTags   = new List<string>();
        public List<string> Surname       = new List<string>();
        public TagWeightOption TagWeight;
        /// <summary>Run filters applied by ClmRunFilter.Apply before clustering.</summary>
        public ParentSideFilter ParentSide;
        public decimal MinIcwCm;
        public List<string> ExcludedMatchIds = new List<string>();
        /// <summary>Whether the heatmap shows each pair's shared cM (tooltip or in the cell).</summary>
        public HeatmapCmDisplay HeatmapCmDisplay;

        /// <summary>
        /// Builds the summary in a fixed order: the cM range and threshold, then the ordering, a
        /// &lt;br/&gt;, and then orphans, tag weighting and the lists. For example mincM 20 and
        /// maxcM 400 with the Standard threshold start the text as "cM: 20 - 400.  1/2 Inclusion."
        /// An enum value with no case adds nothing; for Threshold that also drops the period after
        /// the range.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strb = new StringBuilder();
            strb.Append("cM: ");
            strb.Append(this.mincM.ToString());
            strb.Append(" - ");
            strb.Append(this.maxcM.ToString());

            // Each threshold is shown as a fraction: Lenient 1/3, Standard 1/2, Stringent 2/3.
            switch (this.Threshold)
            {
                case InclusionThreshold.Standard:
                    strb.Append(".  1/2 Inclusion.");
                    break;
                case InclusionThreshold.Lenient:
                    strb.Append(".  1/3 Inclusion.");
                    break;
                case InclusionThreshold.Stringent:
                    strb.Append(".  2/3 Inclusion.");
                    break;
            }
            
            
            // The ordering text and the ClusterSort suffix run together, as in "Clusters ordered
            // by cM, sorted by size."; if SortBy matches no case, the suffix appears on its own.
            switch (this.SortBy)
            {
                case SortOption.ByInclusion:
                    strb.Append("  Clusters ordered by inclusion");
                    break;
                case SortOption.BycM:
                    strb.Append("  Clusters ordered by cM");
                    break;
            }
            switch (this.ClusterSort)
            {
                case ClusterSortOption.BycM:
                    strb.Append(", sorted by cM.");
                    break;
                case ClusterSortOption.BySize:
                    strb.Append(", sorted by size.");
                    break;
                case ClusterSortOption.BycMMulti:
                    strb.Append(", sorted by cM with Superclusters.");
                    break;
                case ClusterSortOption.BySizeMulti:
                    strb.Append(", sorted by size with Superclusters.");
                    break;
            }

            strb.Append("<br/>");
            if (this.IncludeOrphans)
            {
                strb.Append("Unclustered Matches Included.  ");
            }
            switch (this.TagWeight)
            {
                case TagWeightOption.ClusterWeight:
                    strb.Append("Tags Weighted Closer.  ");
                    break;
                case TagWeightOption.ClusterFull:
                    strb.Append("Tag Clustering Forced.  ");
                    break;
                case TagWeightOption.SuperCluster:
                    strb.Append("Tag Superclustering.  ");
                    break;
            }

            // Each list is written as its label followed by its items joined by ", ", and the flag
            // b records whether the label has been written yet. An empty list adds nothing, and
            // the tag and surname lists are appended one after another with no separator between
            // them.
            if (this.IncludeTags.Count > 0)
            {
                bool b = false;
                foreach (var s in this.IncludeTags)
                {
                    if (!b) strb.Append("Included Tags:");
                    else
                        strb.Append(", ");
                    b = true;
                    strb.Append(s);
                }
            }

            if (this.ExcludeTags.Count > 0)
            {
                bool b = false;
                foreach (var s in this.ExcludeTags)
                {
                    if (!b)
                        strb.Append("Excluded Tags:");
                    else
                        strb.Append(", ");
                    b = true;
                    strb.Append(s);
                }
            }
            if (this.Surname.Count > 0)
            {
                bool b = false;
                foreach (var s in this.Surname)
                {
                    if (!b)
                        strb.Append("Surname:");
                    else
                        strb.Append(", ");
                    b = true;
                    strb.Append(s);
                }
            }
            
            return strb.ToString();
            
        }
    }
}
