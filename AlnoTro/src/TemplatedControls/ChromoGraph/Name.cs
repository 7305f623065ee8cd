/*
 * Pairs a text with a solid colour brush; both are null unless set.
 */
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class Name
    {
        public SolidColorBrush Color { get; set; }

        public string Text { get; set; }
    }
}
