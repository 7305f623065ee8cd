/*
 * One coloured span on a line, given by a Start and a Length as doubles.
 */
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class Segment
    {
        public IBrush Color { get; set; }

        public double Length { get; set; }

        public double Start { get; set; }
    }
}
