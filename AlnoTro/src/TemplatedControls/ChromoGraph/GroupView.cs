/*
 * Templated control exposing one Group and a LineBackground brush as styled properties for its
 * template. Like ChromoView, it holds no logic and only forwards values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class GroupView : TemplatedControl
    {
        /// <summary>
        /// Null until a Group is set or bound.
        /// </summary>
        public static readonly StyledProperty<Group> GroupProperty = AvaloniaProperty.Register<GroupView, Group>(nameof(Group));

        /// <summary>
        /// Registered separately from ChromoView's property of the same name, so each control keeps
        /// its own value.
        /// </summary>
        public static readonly StyledProperty<IBrush> LineBackgroundProperty = AvaloniaProperty.Register<GroupView, IBrush>(nameof(LineBackground),
                                                                                   defaultValue: null);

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
