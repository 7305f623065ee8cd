using System;
using System.Linq;

namespace AlnoTro.People
{
	/// <summary>
	/// Translation between Gather's per-kit compound keys and gDAT's
	/// (Source, Key) identity. 
	///
	/// Two things differ between the schemas:
	///   - Source integer spaces: Gather 1=23andMe, 2=FTDNA, 3=Genesis/GEDmatch,
	///     5=AncestryDNA, 6=MyHeritage, 7=Genomelink, 8=LivingDNA. gDAT 1=23andMe,
	///     2=FTDNA, 3=GEDmatch, 5=AncestryDNA, 6=MyHeritage.
	///   - MyHeritage kit guids carry a "dnakit-" prefix in Gather and a "D-"
	///     prefix in gDAT. We bridge this by swapping the prefix for source=6 only.
	/// </summary>
	public static class KitCrosswalk
	{
		public const int Src23andMe = 1;
		public const int SrcFtdna = 2;
		public const int SrcGedmatch = 3;
		public const int SrcAncestry = 5;
		public const int SrcMyHeritage = 6;
		public const int SrcGenomelink = 7;
		public const int SrcLivingDna = 8;

		/// <summary>Manual-entry marker. Arbitrary segments
		/// without a kit anchor; high-risk for coincidence matches but
		/// useful for testing/edge-case imports.</summary>
		public const string ManualCompany = "Manual";

		/// <summary>Map a free-form Gather Company name (e.g. "Ancestry",
		/// "AncestryDNA", "FamilyTreeDNA", "MyHeritage", "Genesis") to its
		/// gDAT Source integer. Matching is case-insensitive and ignores
		/// anything but letters and digits. Returns null for anything unmapped so the
		/// caller can decide whether to skip the row.</summary>
		public static int? Source(string? company)
		{
			// Keeps only letters and digits, then lowercases, so "Family Tree DNA" and
			// "FamilyTreeDNA" both become "familytreedna". A null or empty name reaches the
			// default and yields null.
			string normalized = new string((company ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
			switch (normalized)
			{
				case "ancestry":
				case "ancestrydna":
					return SrcAncestry;
				case "ftdna":
				case "familytreedna":
					return SrcFtdna;
				case "myheritage":
					return SrcMyHeritage;
				case "gedmatch":
				case "genesis":
					return SrcGedmatch;
				case "23andme":
				case "meand23":
					return Src23andMe;
				case "genomelink":
					return SrcGenomelink;
				case "livingdna":
					return SrcLivingDna;
				default:
					return null;
			}
		}

		/// <summary>Human display name for a gDAT source integer. Used by
		/// matrix/kit headers and detail dialogs that should never show a
		/// raw numeric Source to the user. Sources of 100 and above are
		/// manual entries; other unknown sources fall back to
		/// "Source N" so an unexpected value is still readable.</summary>
		public static string Company(int source)
		{
			switch (source)
			{
				case Src23andMe: return "23andMe";
				case SrcFtdna: return "FTDNA";
				case SrcGedmatch: return "GEDmatch";
				case SrcAncestry: return "Ancestry";
				case SrcMyHeritage: return "MyHeritage";
				case SrcGenomelink: return "Genomelink";
				case SrcLivingDna: return "LivingDNA";
				// Every named source is below 100, so this arm never shadows them.
				case >= 100: return ManualCompany;
				// Covers 4, 9 to 99, zero and negatives, e.g. "Source 4".
				default: return $"Source {source}";
			}
		}

		/// <summary>Convert a Gather kitGuid into the gDAT Key form for
		/// the given source. Identity except for MyHeritage, where the
		/// "dnakit-" prefix becomes "D-".</summary>
		public static string ToGdatKey(int source, string gatherKitGuid)
		{
			// Null input becomes an empty string, so this never returns null.
			string s = gatherKitGuid ?? "";
			// The prefix match ignores case, but the output prefix is always "D-", so
			// "DNAKIT-ab12" and "dnakit-ab12" both give "D-ab12". Other sources, and MyHeritage
			// keys without the prefix, pass through unchanged.
			if (source == SrcMyHeritage && s.StartsWith("dnakit-", StringComparison.OrdinalIgnoreCase))
				return "D-" + s.Substring("dnakit-".Length);
			return s;
		}

		/// <summary>Inverse of ToGdatKey(). Apply at the Gather boundary
		/// when reading a gDAT row back into Gather-shaped code.</summary>
		public static string ToGatherGuid(int source, string gdatKey)
		{
			string s = gdatKey ?? "";
			// Any case of "d-" is matched and comes back as lowercase "dnakit-", so a round trip
			// keeps the rest of the key but normalizes the prefix casing.
			if (source == SrcMyHeritage && s.StartsWith("D-", StringComparison.OrdinalIgnoreCase))
				return "dnakit-" + s.Substring("D-".Length);
			return s;
		}
	}
}
