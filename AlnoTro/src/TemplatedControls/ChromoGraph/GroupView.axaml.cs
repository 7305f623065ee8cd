/*
 * Templated control that holds one Group and the brush its lines are drawn on. App's control theme
 * supplies its visual tree, listing the group's lines as LineViews that bind to LineBackground.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class GroupView : TemplatedControl
    {

        public static readonly StyledProperty<Group> GroupProperty =
            AvaloniaProperty.Register<GroupView, Group>(nameof(Group));

        /// <summary>
        /// When nothing sets it, every GroupView shares this one white brush as its default.
        /// </summary>
        public static readonly StyledProperty<IBrush> LineBackgroundProperty = AvaloniaProperty.Register<GroupView, IBrush>(nameof(LineBackground), defaultValue: new SolidColorBrush(Colors.White));

        public Group Group
        {
            get => GetValue(GroupProperty);
            set => SetValue(GroupProperty, value);
        }

        public IBrush LineBackground
        {
            get => GetValue(LineBackgroundProperty);
            set => SetValue(LineBackgroundProperty, value);
        }
    }
}
