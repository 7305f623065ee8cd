/*
 * Templated control describing one menu entry: a logo, a title and a caption plus four state flags
 * that its template can bind to. FeatureEnabled starts true while IsPremium, IsComingSoon and
 * IsWorkInProgress start false. An item with only a title set therefore reads as an enabled
 * feature with none of the other three flags raised. The control has no logic; every member
 * forwards to a styled property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls
{
    public class MenuPageItem : TemplatedControl
    {
        /// <summary>
        /// The only flag that defaults to true; set it to false to mark the feature as off.
        /// </summary>
        public static readonly StyledProperty<bool> FeatureEnabledProperty = AvaloniaProperty.Register<MenuPageItem, bool>(nameof(FeatureEnabled),
                                                                                 defaultValue: true);

        /// <summary>
        /// False by default, like IsComingSoon and IsWorkInProgress.
        /// </summary>
        public static readonly StyledProperty<bool> IsPremiumProperty = AvaloniaProperty.Register<MenuPageItem, bool>(nameof(IsPremium), defaultValue: false);

        /// <summary>
        /// Independent of FeatureEnabled, so an item can be enabled and marked coming soon at once.
        /// </summary>
        public static readonly StyledProperty<bool> IsComingSoonProperty = AvaloniaProperty.Register<MenuPageItem, bool>(nameof(IsComingSoon),
                                                                               defaultValue: false);

        /// <summary>
        /// False by default; no code here ties it to the other flags.
        /// </summary>
        public static readonly StyledProperty<bool> IsWorkInProgressProperty = AvaloniaProperty.Register<MenuPageItem, bool>(
                                                                                   nameof(IsWorkInProgress),
                                                                                   defaultValue: false);

        /// <summary>
        /// Any IImage can be used; null unless set.
        /// </summary>
        public static readonly StyledProperty<IImage> LogoProperty = AvaloniaProperty.Register<MenuPageItem, IImage>(nameof(Logo), defaultValue: null);

        /// <summary>
        /// Title and caption are plain text that default to null.
        /// </summary>
        public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<MenuPageItem, string>(nameof(Title), defaultValue: null);

        public static readonly StyledProperty<string> CaptionProperty = AvaloniaProperty.Register<MenuPageItem, string>(nameof(Caption),
                                                                            defaultValue: null);


        /// <summary>
        /// Each wrapper forwards to its styled property, so setting it in code notifies template
        /// bindings just as a binding would.
        /// </summary>
        public bool FeatureEnabled
        {
            get => GetValue(FeatureEnabledProperty);
            set => SetValue(FeatureEnabledProperty, value);
        }

        public bool IsPremium
        {
            get => GetValue(IsPremiumProperty);
            set => SetValue(IsPremiumProperty, value);
        }

        public bool IsComingSoon
        {
            get => GetValue(IsComingSoonProperty);
            set => SetValue(IsComingSoonProperty, value);
        }

        public bool IsWorkInProgress
        {
            get => GetValue(IsWorkInProgressProperty);
            set => SetValue(IsWorkInProgressProperty, value);
        }

        /// <summary>
        /// Returns null until an image is set or bound.
        /// </summary>
        public IImage Logo
        {
            get => GetValue(LogoProperty);
            set => SetValue(LogoProperty, value);
        }

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Caption
        {
            get => GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }
    }
}
