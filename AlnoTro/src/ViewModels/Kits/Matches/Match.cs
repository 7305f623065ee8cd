/*
 * Row model for a kit's match list that copies a KSMatch record into plain settable properties.
 * Link-valued fields become LinkViewModel instances so each one can be opened from the row, and
 * the birth year text is parsed into a nullable number. Only CanCompare raises change
 * notifications; setting the other properties raises none.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection.Metadata;
using DatabaseCore;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace AlnoTro.ViewModels.Kits.Matches
{
    public partial class Match : ReactiveObject
    {
        /// <summary>
        /// Leaves every property at its default, including null link wrappers.
        /// </summary>
        public Match()
        {

        }
        public Match(KSMatch match)
        {
            Id = match.Id;
            MatchId = match.MatchId;
            Name = match.Name;
            SharedCM = match.SharedCM;
            LargestCM = match.LargestCM;
            NumberOfSegments = match.NumberOfSegments;
            ActualRelationship = match.ActualRelationship;
            CompanyRelationship = match.CompanyRelationship;
            // For example, "1950" becomes 1950, while "abt 1950", an empty string or null becomes
            // null.
            MatchBirthYear = int.TryParse(match.MatchBirthYear, out var bYear) ? bYear : null;
            // The relationship value is wrapped as a link, so text that is not an http or https
            // address yields a disabled Open command.
            CalculatedRelationship = new LinkViewModel(match.CalculatedRelationship);
            FamilyTree = new LinkViewModel(match.FamilyTree);
            Contact = new LinkViewModel(match.Contact);
            Notes = match.Notes;
            ChromoBrowser = match.ChromoBrowser;
            Tags = match.Tags;
            TreeCount = match.TreeCount;
            MatchLink = new LinkViewModel(match.MatchLink);
        }
        public string Id { get; set; }

        public string MatchId { get; set; }

        public string Name { get; set; }

        public decimal SharedCM { get; set; }

        public decimal LargestCM { get; set; }

        public int NumberOfSegments { get; set; }

        public string ActualRelationship { get; set; }

        public string CompanyRelationship { get; set; }

        public int? MatchBirthYear { get; set; }

        public LinkViewModel CalculatedRelationship { get; set; }

        public LinkViewModel FamilyTree { get; set; }

        public LinkViewModel Contact { get; set; }

        public string Notes { get; set; }

        public string ChromoBrowser { get; set; }

        public string[] Tags { get; set; }

        public int TreeCount { get; set; }

        public LinkViewModel MatchLink { get; set; }

        [Reactive]
        public partial bool CanCompare { get; set; }
    }
}
