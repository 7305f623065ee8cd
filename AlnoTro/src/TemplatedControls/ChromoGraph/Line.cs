/*
 * A line made of segments; Segments starts as an empty list.
 */
using System.Collections.Generic;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class Line
    {
        public IEnumerable<Segment> Segments { get; set; } = new List<Segment>();
    }
}
