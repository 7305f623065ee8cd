/*
 * Content control that shows its content under a title and, when a documentation URL is set,
 * offers a link button that opens that URL in the browser. HasDocUrl is a read-only value derived
 * from DocUrl. A class handler raises its change notification whenever DocUrl changes, so template
 * bindings on it update. OnApplyTemplate finds the button named PART_DocLink and moves the click
 * handler onto it each time a template is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using AlnoTro.Utilities;

namespace AlnoTro.TemplatedControls
{
    /// <summary>
    ///     Per-page help with an optional documentation link. IsExpandedByDefault is retained as a bindable property for
    ///     callers that still set it.
    /// </summary>
    public class HelpSection : ContentControl
    {
        /// <summary>
        /// The title falls back to "Help" when none is set.
        /// </summary>
        public static readonly StyledProperty<string> HelpTitleProperty = AvaloniaProperty.Register<HelpSection, string>(nameof(HelpTitle), "Help");

        public static readonly StyledProperty<string> DocUrlProperty = AvaloniaProperty.Register<HelpSection, string>(
                                                                           nameof(DocUrl),
                                                                           defaultValue: null);

        /// <summary>
        /// Default caption for the link button when DocLinkText is not set.
        /// </summary>
        public static readonly StyledProperty<string> DocLinkTextProperty = AvaloniaProperty.Register<HelpSection, string>(
                                                                                nameof(DocLinkText),
                                                                                "Learn more at alnotro.example/help");

        public static readonly StyledProperty<bool> IsExpandedByDefaultProperty = AvaloniaProperty.Register<HelpSection, bool>(nameof(IsExpandedByDefault),
                                                                                      defaultValue: false);

        /// <summary>
        /// Direct property with only a getter, so it has no stored value, cannot be set and is
        /// recomputed from DocUrl on each read.
        /// </summary>
        public static readonly DirectProperty<HelpSection, bool> HasDocUrlProperty =
                AvaloniaProperty.RegisterDirect<HelpSection, bool>(nameof(HasDocUrl), o => o.HasDocUrl);

        private Button _docLink;

        /// <summary>
        /// Runs once for the class and attaches one handler that fires on every HelpSection
        /// instance whenever its DocUrl changes.
        /// </summary>
        static HelpSection()
            => DocUrlProperty.Changed.AddClassHandler<HelpSection>(
                                                                   (s, _) =>
                                                                   {
                                                                       // Passes false as the old value regardless of the
                                                                       // previous URL, with the new value recomputed from
                                                                       // the current DocUrl.
                                                                       s.RaisePropertyChanged(HasDocUrlProperty, false, s.HasDocUrl);

                                                                       return;
                                                                   });

        public string HelpTitle
        {
            get => GetValue(HelpTitleProperty);
            set => SetValue(HelpTitleProperty, value);
        }

        public string DocUrl
        {
            get => GetValue(DocUrlProperty);
            set => SetValue(DocUrlProperty, value);
        }

        public string DocLinkText
        {
            get => GetValue(DocLinkTextProperty);
            set => SetValue(DocLinkTextProperty, value);
        }

        public bool IsExpandedByDefault
        {
            get => GetValue(IsExpandedByDefaultProperty);
            set => SetValue(IsExpandedByDefaultProperty, value);
        }

        /// <summary>
        /// Whitespace counts as no URL, so a value of " " gives false.
        /// </summary>
        public bool HasDocUrl => !string.IsNullOrWhiteSpace(DocUrl);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // Detach from the previous template's button first, so reapplying a template leaves no
            // handler on the old button.
            if (_docLink != null)
            {
                _docLink.Click -= DocLinkOnClick;
            }

            // Null when the template has no button with this name; the click hook is then skipped.
            _docLink = e.NameScope.Find<Button>("PART_DocLink");

            if (_docLink != null)
            {
                _docLink.Click += DocLinkOnClick;
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. The URL is checked again at click
        /// time, since DocUrl may have changed after the template was applied.
        /// </summary>
        private async void DocLinkOnClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(DocUrl))
            {
                await IoHelpers.OpenBrowserAsync(DocUrl);
            }
        }
    }
}
