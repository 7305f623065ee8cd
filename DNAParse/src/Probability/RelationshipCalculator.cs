using System;

namespace DNAParse.Probability
{
    /// <summary>
    /// Computes the relationship label between two individuals from their generational depths
    /// relative to a common ancestor.
    /// </summary>
    public static class RelationshipCalculator
    {
        /// <summary>
        /// Given the generational depth of two people relative to their common ancestor,
        /// returns their relationship as a canonical label:
        ///
        ///   0,0  -> null  (same person)
        ///   0,1/1,0 -> parent-child
        ///   0,2  -> grandparent
        ///   0,3  -> great-grandparent
        ///   0,4  -> great-great-grandparent
        ///   1,1  -> sibling
        ///   1,2  -> aunt/uncle
        ///   1,3  -> great-aunt/uncle
        ///   1,4  -> great-great-aunt/uncle
        ///   1,5  -> great-great-great-aunt/uncle
        ///
        /// Otherwise:  xCyR  where  x = Min(A,B) - 1,  y = |A - B|  (y = 0 gives "xC"),
        /// returned only when the Shared cM table has an entry for it.
        /// </summary>
        public static string GetRelationship(int depthA, int depthB)
        {
            // Negative depths are not valid input; they yield null instead of throwing.
            if (depthA < 0 || depthB < 0)
                return null;

            // One is an ancestor (or the same person) - direct ancestor line
            if (depthA == 0 || depthB == 0)
            {
                // One depth is zero here, so Max is the other one. Depth 5 or more on a direct
                // line yields null because the table has no such label.
                int generation = Math.Max(depthA, depthB);
                return generation switch
                {
                    0 => null,                  // same person
                    1 => "parent-child",
                    2 => "grandparent",
                    3 => "great-grandparent",
                    4 => "great-great-grandparent",
                    _ => null,
                };
            }

            // Both are relatives downstream of the common ancestor
            if (depthA == 1 && depthB == 1) return "sibling";
            // Each pair is checked in both orders, so swapping the arguments never changes the
            // label.
            if (depthA == 1 && depthB == 2) return "aunt/uncle";
            if (depthA == 2 && depthB == 1) return "aunt/uncle";
            if (depthA == 1 && depthB == 3) return "great-aunt/uncle";
            if (depthA == 3 && depthB == 1) return "great-aunt/uncle";
            if (depthA == 1 && depthB == 4) return "great-great-aunt/uncle";
            if (depthA == 4 && depthB == 1) return "great-great-aunt/uncle";
            if (depthA == 1 && depthB == 5) return "great-great-great-aunt/uncle";
            if (depthA == 5 && depthB == 1) return "great-great-great-aunt/uncle";

            // xCyR general cousin formula.
            int minDepth = Math.Min(depthA, depthB);
            // Example: depths 3 and 4 give minDepth 3, x = 2 and removed = 1, so the label is
            // "2C1R". Depths 2 and 2 give "1C".
            int removed = Math.Abs(depthA - depthB);
            int xRaw = minDepth - 1;               // cousins degree
            // Only minDepth 1 reaches this, meaning 1 against 6 or more, which has no label.
            if (xRaw < 1) return null;              // direct line through a sibling beyond the handled cases

            string baseLabel = xRaw.ToString() + "C";
            // A label missing from the table is returned as null. For example, depths 8 and 8 give
            // "7C" and depths 6 and 8 give "5C2R".
            string label = removed == 0 ? baseLabel : baseLabel + removed.ToString() + "R";

            // Only emit the relationship if we have priors for it - the caller still gets null
            // if the calculator produces labels outside the supported set.
            return SharedCmDistributions.TryGet(label, out _, out _) ? label : null;
        }
    }
}
