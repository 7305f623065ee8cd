/*
 * Templated control with no logic of its own, holding twelve styled properties that its template
 * reads. A parent sets or binds a name, years and two flags for each of a father and a mother, a
 * match name, two relationship labels and an IsCouple flag. Every string defaults to null and
 * every flag to false, so a fresh control carries no data until its values are set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace AlnoTro.TemplatedControls.AncestorTree
{
    public class AncestorTreeView : TemplatedControl
    {
        /// <summary>
        /// Styled properties take values from local sets, bindings or styles, and raise change
        /// notifications that the template bindings follow.
        /// </summary>
        public static readonly StyledProperty<string> FatherNameProperty = AvaloniaProperty.Register<AncestorTreeView, string>(nameof(FatherName),
                                                                               defaultValue: null);

        /// <summary>
        /// Plain text, so the control applies no format of its own; null unless set.
        /// </summary>
        public static readonly StyledProperty<string> FatherYearsProperty = AvaloniaProperty.Register<AncestorTreeView, string>(nameof(FatherYears),
                                                                                defaultValue: null);

        /// <summary>
        /// False by default, so the father data counts as absent until this is set.
        /// </summary>
        public static readonly StyledProperty<bool> HasFatherProperty = AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(HasFather), defaultValue: false);

        /// <summary>
        /// A separate flag from HasFather; both can be set independently.
        /// </summary>
        public static readonly StyledProperty<bool> FatherPotentialProperty = AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(FatherPotential),
                                                                                  defaultValue: false);

        /// <summary>
        /// The mother properties mirror the father ones with the same defaults.
        /// </summary>
        public static readonly StyledProperty<string> MotherNameProperty = AvaloniaProperty.Register<AncestorTreeView, string>(nameof(MotherName),
                                                                               defaultValue: null);

        public static readonly StyledProperty<string> MotherYearsProperty = AvaloniaProperty.Register<AncestorTreeView, string>(nameof(MotherYears),
                                                                                defaultValue: null);

        /// <summary>
        /// False by default, matching HasFather.
        /// </summary>
        public static readonly StyledProperty<bool> HasMotherProperty = AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(HasMother), defaultValue: false);

        /// <summary>
        /// Independent of HasMother, like FatherPotential on the father side.
        /// </summary>
        public static readonly StyledProperty<bool> MotherPotentialProperty = AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(MotherPotential),
                                                                                  defaultValue: false);

        /// <summary>
        /// Both relationship labels are free text and default to null.
        /// </summary>
        public static readonly StyledProperty<string> UserRelationshipProperty = AvaloniaProperty.Register<AncestorTreeView, string>(
                                                                                     nameof(UserRelationship),
                                                                                     defaultValue: null);

        public static readonly StyledProperty<string> MatchRelationshipProperty = AvaloniaProperty.Register<AncestorTreeView, string>(
                                                                                      nameof(MatchRelationship),
                                                                                      defaultValue: null);

        /// <summary>
        /// Null unless set, like the other text values.
        /// </summary>
        public static readonly StyledProperty<string> MatchNameProperty = AvaloniaProperty.Register<AncestorTreeView, string>(nameof(MatchName),
                                                                              defaultValue: null);

        /// <summary>
        /// False by default; nothing in the control itself reacts to it.
        /// </summary>
        public static readonly StyledProperty<bool> IsCoupleProperty = AvaloniaProperty.Register<AncestorTreeView, bool>(nameof(IsCouple),
                                                                           defaultValue: false);


        /// <summary>
        /// Each wrapper below only forwards to GetValue and SetValue on its registered property.
        /// Setting one in code takes the same path as a binding, so the template sees the change.
        /// </summary>
        public string FatherName
        {
            get => GetValue(FatherNameProperty);
            set => SetValue(FatherNameProperty, value);
        }

        public string FatherYears
        {
            get => GetValue(FatherYearsProperty);
            set => SetValue(FatherYearsProperty, value);
        }

        /// <summary>
        /// Reads the styled value, which is false until set or bound.
        /// </summary>
        public bool HasFather
        {
            get => GetValue(HasFatherProperty);
            set => SetValue(HasFatherProperty, value);
        }

        public bool FatherPotential
        {
            get => GetValue(FatherPotentialProperty);
            set => SetValue(FatherPotentialProperty, value);
        }

        /// <summary>
        /// Same forwarding pattern as the father wrappers.
        /// </summary>
        public string MotherName
        {
            get => GetValue(MotherNameProperty);
            set => SetValue(MotherNameProperty, value);
        }

        public string MotherYears
        {
            get => GetValue(MotherYearsProperty);
            set => SetValue(MotherYearsProperty, value);
        }

        public bool HasMother
        {
            get => GetValue(HasMotherProperty);
            set => SetValue(HasMotherProperty, value);
        }

        public bool MotherPotential
        {
            get => GetValue(MotherPotentialProperty);
            set => SetValue(MotherPotentialProperty, value);
        }

        /// <summary>
        /// Returns null until a label is set or bound.
        /// </summary>
        public string UserRelationship
        {
            get => GetValue(UserRelationshipProperty);
            set => SetValue(UserRelationshipProperty, value);
        }

        public string MatchRelationship
        {
            get => GetValue(MatchRelationshipProperty);
            set => SetValue(MatchRelationshipProperty, value);
        }

        public string MatchName
        {
            get => GetValue(MatchNameProperty);
            set => SetValue(MatchNameProperty, value);
        }

        /// <summary>
        /// The last wrapper; it forwards to IsCoupleProperty like the others.
        /// </summary>
        public bool IsCouple
        {
            get => GetValue(IsCoupleProperty);
            set => SetValue(IsCoupleProperty, value);
        }
    }
}
