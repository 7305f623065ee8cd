/*
 * Holds the match-list filter inputs and turns them into a single observable predicate over Match
 * rows. Each input property feeds a Filters helper, which emits a new predicate whenever the
 * properties it watches change. FullFilter combines the latest predicate from all five filters and
 * passes a match only if every one of them accepts it.
 */
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Validation.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace AlnoTro.ViewModels.Kits.Matches
{
    public partial class FilterViewModel : ReactiveValidationObject
	{
		public FilterViewModel()
		{
			// The helper watches properties on this instance, so each filter reacts to the
			// matching reactive property declared below.
			var filters = new Filters<FilterViewModel, Match>(this);

			NameFilter = filters.StringFilter(x => x.Name, x => x.Name);
			// Decimal cM values are truncated to int before the bounds are checked, so 12.9 is
			// compared as 12.
			ShareCMFilter = filters.IntervalFilter(x => (int)x.SharedCM, x => x.SharedCMMin, x => x.SharedCMMax);
			LargestCMFilter = filters.IntervalFilter(x => (int)x.LargestCM, x => x.LargestCMMin, x => x.LargestCMMax);
            NumberOfSegmentsFilter = filters.IntervalFilter(x => x.NumberOfSegments, x => x.NumberOfSegmentsMin, x => x.NumberOfSegmentsMax);
            ActualRelationshipFilter = filters.StringFilter(x => x.ActualRelationship, x => x.ActualRelationship);

            var allFilters = new[] {
				NameFilter, ShareCMFilter, LargestCMFilter, NumberOfSegmentsFilter, ActualRelationshipFilter};
            // CombineLatest emits only after every filter has produced a value. WhenAnyValue emits
            // the current values straight away, so FullFilter emits as soon as it is subscribed
            // and again on any input change.
            FullFilter = allFilters
                .CombineLatest()
                .Select(list =>
                    new Func<Match, bool>(
                        match =>
                            list.Select(func => func(match))
                                .All(b => b)));
        }

        public IObservable<Func<Match, bool>> FullFilter { get; set; }

        public IObservable<Func<Match, bool>> NameFilter { get; }

        public IObservable<Func<Match, bool>> ActualRelationshipFilter { get; }

        public IObservable<Func<Match, bool>> NumberOfSegmentsFilter { get; }

        public IObservable<Func<Match, bool>> LargestCMFilter { get; }

        public IObservable<Func<Match, bool>> ShareCMFilter { get; }

        [Reactive] public partial string Name { get; set; }

        [Reactive] public partial int? SharedCMMin { get; set; }

        [Reactive] public partial int? SharedCMMax { get; set; }

		[Reactive] public partial int? LargestCMMin { get; set; }

		[Reactive] public partial int? LargestCMMax { get; set; }

		[Reactive] public partial int? NumberOfSegmentsMin { get; set; }

		[Reactive] public partial int? NumberOfSegmentsMax { get; set; }

        [Reactive] public partial string ActualRelationship { get; set; }
    }
}
