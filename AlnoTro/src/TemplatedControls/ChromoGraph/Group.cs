/*
 * One titled group of lines with an integer Length; Lines starts empty.
 */
using System.Collections.Generic;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class Group
    {
        public int Length { get; set; }

        public IEnumerable<Line> Lines { get; set; } = new List<Line>();

        public string Title { get; set; }
    }
}
