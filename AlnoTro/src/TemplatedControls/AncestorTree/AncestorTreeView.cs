/*
 * Defines a templated control that only holds data for an ancestor diagram: a match and the user,
 * each with a name and relationship, and a mother and father, each with a presence flag, name,
 * years text and a "potential" flag, plus a couple flag. The control has no layout or drawing code
 * of its own; its control template reads these styled properties. The constructor supplies a dark
 * green foreground and a pale green background whenever no brush is already set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace AlnoTro.TemplatedControls.AncestorTree
{
    public class AncestorTreeView : TemplatedControl
    {
        /// <summary>
        /// Displayed names default to "Match" here and "You" for UserName; relationship texts
        /// default to null.
        /// </summary>
        public static readonly StyledProperty<string?> MatchNameProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(MatchName), defaultValue: "Match");

        public static readonly StyledProperty<string?> MatchRelationshipProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(MatchRelationship), defaultValue: null);

        public static readonly StyledProperty<string?> UserNameProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(UserName), defaultValue: "You");

        public static readonly StyledProperty<string?> UserRelationshipProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(UserRelationship), defaultValue: null);

        /// <summary>
        /// Both parent presence flags start false, so a template keyed on them treats an
        /// unconfigured control as having no known parents.
        /// </summary>
        public static readonly StyledProperty<bool> HasMotherProperty =
            AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(HasMother), defaultValue: false);

        public static readonly StyledProperty<bool> HasFatherProperty =
            AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(HasFather), defaultValue: false);

        /// <summary>
        /// Parent names default to "Unknown" rather than null, so they always have text even when
        /// the parent is not set.
        /// </summary>
        public static readonly StyledProperty<string?> MotherNameProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(MotherName), defaultValue: "Unknown");

        public static readonly StyledProperty<string?> FatherNameProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(FatherName), defaultValue: "Unknown");

        /// <summary>
        /// Years are free-form strings with a null default, not parsed dates.
        /// </summary>
        public static readonly StyledProperty<string?> MotherYearsProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(MotherYears), defaultValue: null);

        public static readonly StyledProperty<string?> FatherYearsProperty =
            AvaloniaProperty.Register<AncestorTreeView, string?>(nameof(FatherYears), defaultValue: null);

        /// <summary>
        /// Potential flags are independent of HasMother and HasFather; nothing here ties them
        /// together.
        /// </summary>
        public static readonly StyledProperty<bool> MotherPotentialProperty =
            AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(MotherPotential), defaultValue: false);

        public static readonly StyledProperty<bool> FatherPotentialProperty =
            AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(FatherPotential), defaultValue: false);

        /// <summary>
        /// IsCouple defaults to false and has no other logic in this class.
        /// </summary>
        public static readonly StyledProperty<bool> IsCoupleProperty =
            AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(IsCouple), defaultValue: false);

        /// <summary>
        /// Each CLR property goes through GetValue and SetValue so that styles, bindings and
        /// template bindings observe changes.
        /// </summary>
        public string? MatchName
        {
            get => GetValue(MatchNameProperty);
            set => SetValue(MatchNameProperty, value);
        }

        public string? MatchRelationship
        {
            get => GetValue(MatchRelationshipProperty);
            set => SetValue(MatchRelationshipProperty, value);
        }

        public string? UserName
        {
            get => GetValue(UserNameProperty);
            set => SetValue(UserNameProperty, value);
        }

        public string? UserRelationship
        {
            get => GetValue(UserRelationshipProperty);
            set => SetValue(UserRelationshipProperty, value);
        }

        public bool HasMother
        {
            get => GetValue(HasMotherProperty);
            set => SetValue(HasMotherProperty, value);
        }

        public bool HasFather
        {
            get => GetValue(HasFatherProperty);
            set => SetValue(HasFatherProperty, value);
        }

        public string? MotherName
        {
            get => GetValue(MotherNameProperty);
            set => SetValue(MotherNameProperty, value);
        }

        public string? FatherName
        {
            get => GetValue(FatherNameProperty);
            set => SetValue(FatherNameProperty, value);
        }

        public string? MotherYears
        {
            get => GetValue(MotherYearsProperty);
            set => SetValue(MotherYearsProperty, value);
        }

        public string? FatherYears
        {
            get => GetValue(FatherYearsProperty);
            set => SetValue(FatherYearsProperty, value);
        }

        public bool MotherPotential
        {
            get => GetValue(MotherPotentialProperty);
            set => SetValue(MotherPotentialProperty, value);
        }

        public bool FatherPotential
        {
            get => GetValue(FatherPotentialProperty);
            set => SetValue(FatherPotentialProperty, value);
        }

        public bool IsCouple
        {
            get => GetValue(IsCoupleProperty);
            set => SetValue(IsCoupleProperty, value);
        }

            public AncestorTreeView()
        {
            // These null checks only see values present at construction time. A brush assigned
            // here is a local value, which in Avalonia takes priority over style setters, so a
            // theme style setting Foreground or Background would not replace it.
            if (Foreground == null)
            {
                Foreground = new SolidColorBrush(Color.Parse("#1B4332"));
            }
            if (Background == null)
            {
                Background = new SolidColorBrush(Color.Parse("#F0F7F5"));
            }
        }
    }
}
