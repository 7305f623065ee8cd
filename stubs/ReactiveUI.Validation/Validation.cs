// Stand-in for the ReactiveUI.Validation package, which no registry serves here: a view model
// base whose property rules feed INotifyDataErrorInfo (so bound fields show their errors) and an
// IsValid() stream. Written from what AlnoTro calls; it is not the package's code.
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Helpers
{
    public abstract class ReactiveValidationObject : ReactiveObject, INotifyDataErrorInfo, IDisposable
    {
        private readonly List<Rule> _rules = new();
        private readonly System.Reactive.Disposables.CompositeDisposable _subscriptions = new();
        private readonly System.Reactive.Subjects.BehaviorSubject<bool> _valid = new(true);

        private sealed class Rule
        {
            public string Property;
            public string Message;
            public bool Holds = true;
        }

        public bool HasErrors => _rules.Any(r => !r.Holds);

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
            => _rules.Where(r => !r.Holds && (string.IsNullOrEmpty(propertyName) || r.Property == propertyName))
                .Select(r => r.Message).ToList();

        internal IObservable<bool> Valid => _valid.DistinctUntilChanged();

        internal void AddRule(string property, IObservable<bool> holds, string message)
        {
            var rule = new Rule { Property = property, Message = message };
            _rules.Add(rule);
            _subscriptions.Add(holds.Subscribe(ok =>
            {
                rule.Holds = ok;
                _valid.OnNext(!HasErrors);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(property));
                this.RaisePropertyChanged(nameof(HasErrors));
            }));
        }

        /// <summary>Stops the rules from following their properties.</summary>
        public void Dispose() => _subscriptions.Dispose();
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidationRuleExtensions
    {
        /// <summary>The property must satisfy <paramref name="isValid"/>; otherwise it shows <paramref name="message"/>.</summary>
        public static void ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
            Expression<Func<TViewModel, TProperty>> property, Func<TProperty, bool> isValid, string message)
            where TViewModel : ReactiveValidationObject
            => viewModel.AddRule(PropertyName(property), viewModel.WhenAnyValue(property).Select(isValid), message);

        /// <summary>The property is valid while <paramref name="holds"/> says so.</summary>
        public static void ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
            Expression<Func<TViewModel, TProperty>> property, IObservable<bool> holds, string message)
            where TViewModel : ReactiveValidationObject
            => viewModel.AddRule(PropertyName(property), holds, message);

        /// <summary>True while every rule of the view model holds.</summary>
        public static IObservable<bool> IsValid<TViewModel>(this TViewModel viewModel)
            where TViewModel : ReactiveValidationObject
            => viewModel.Valid;

        private static string PropertyName<TViewModel, TProperty>(Expression<Func<TViewModel, TProperty>> property)
            => (property.Body as MemberExpression)?.Member.Name ?? "";
    }
}
