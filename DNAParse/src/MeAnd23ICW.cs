/*
 * Plain data record linking two people to a chromosome range, with every value kept as text.
 */
namespace DNAParse
{
	public class MeAnd23ICW
	{
		public string Person1 { get; set; }
		public string Person2 { get; set; }
		public string Chromosome { get; set; }
		public string StartPoint { get; set; }
		public string EndPoint { get; set; }
		public string GeneticDistance { get; set; }
		public string SNPs { get; set; }
		/// <summary>
		/// Only the two share IDs may be null.
		/// </summary>
		public string? ShareID1 { get; set; }
		public string? ShareID2 { get; set; }
	}
}
