/*
 * Holds the data bound to a ChromoView: groups, a maximum value and named colour entries.
 */
using System.Collections.Generic;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class Chart
    {
        /// <summary>
        /// Starts as an empty list, so it is not null unless set to null.
        /// </summary>
        public IEnumerable<Group> Groups { get; set; } = new List<Group>();

        public double Maximum { get; set; }

        public IEnumerable<Name> Names { get; set; } = new List<Name>();
    }
}
