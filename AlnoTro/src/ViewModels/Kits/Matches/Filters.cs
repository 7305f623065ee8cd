/*
 * Builds predicate streams for a reactive owner. Each method watches one or two of the owner's
 * properties and emits a fresh predicate over the model type whenever they change. String filters
 * run a case-insensitive substring test, and interval filters run an inclusive range test in which
 * a missing bound is ignored.
 */
using ReactiveUI;
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace AlnoTro.ViewModels.Kits.Matches
{
    public class Filters<TViewModel, TModel>
		where TViewModel : ReactiveObject
	{
		private readonly TViewModel _owner;

		public Filters(TViewModel owner)
		{
			_owner = owner;
		}


		public IObservable<Func<TModel, bool>> IntervalFilter(Func<TModel, int> selector, Expression<Func<TViewModel, int?>> minSelector, Expression<Func<TViewModel, int?>> maxSelector)
		{
				return _owner.WhenAnyValue(minSelector, maxSelector, (min, max) => Interval(selector, min, max));
		}

		public IObservable<Func<TModel, bool>> StringFilter(Func<TModel, string> propertyToEvaluate, Expression<Func<TViewModel, string>> queryExpression)
		{
			return _owner.WhenAnyValue(queryExpression, query => String(propertyToEvaluate, query));
		}

		private static Func<TModel, bool> String(Func<TModel, string> selector, string query)
		{
			// A null query or one shorter than two characters matches everything; for example, "a"
			// passes every row, while "ab" requires that substring.
			return match => query == null || query.Length < 2 || selector(match).Contains(query, StringComparison.InvariantCultureIgnoreCase);
		}

        /// <summary>
        /// Both bounds are inclusive: with min 10 and max 20, the values 10 and 20 pass and 21
        /// fails. With only one bound set, only that side is checked, and with neither set, every
        /// row passes.
        /// </summary>
        private static Func<TModel, bool> Interval(Func<TModel, int> selector, int? min, int? max)
        {
            return match =>
            {
                var num = selector(match);
                if (min.HasValue && max.HasValue)
                {
                    return num >= min.Value && num <= max.Value;
                }
                else if (min.HasValue)
                {
                    return num >= min.Value;
                }
                else if (max.HasValue)
                {
                    return num <= max.Value;
                }
                else
                {
                    return true;
                }
            };

        }
    }
}
