using System.Collections.Generic;
using System.Threading.Tasks;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Kit rows for the vendors the main kit query has no branch for: LivingDNA (kits keyed by
        /// barcode) and Genomelink (kits keyed by the owner's user id), with the same counts. With a
        /// kit identifier only that kit is read.
        /// </summary>
        private Task<List<DNA_KitSummary>> LoadLivingDnaGenomelinkKits(string kitIdentifier)
        {
            string one = kitIdentifier == null ? "" : " where KitIdentifier = ?";
            var sql = @"select * from (
                    select 'LivingDNA' as Company, ifnull(k.name, m.barcode) as KitName, m.barcode as KitIdentifier,
                        0 as SurnameCount, 0 as AncestorCount, 0 as TreeCount,
                        m.MatchCount, 0 as ICWCount, ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                        datetime('now') as LastUpdated
                    from (select barcode, count(distinct matchBarcode) as MatchCount from LivingDNA_Matches group by barcode) m
                    left join DNA_Kits k on k.guid = m.barcode and k.company = 'LivingDNA'
                    left join (select barcode, count(*) as ChromosomeCount from LivingDNA_Segments group by barcode) c on c.barcode = m.barcode
                    union all
                    select 'Genomelink' as Company, ifnull(k.name, m.owner) as KitName, m.owner as KitIdentifier,
                        0, 0, 0,
                        m.MatchCount, ifnull(i.ICWCount, 0), 0,
                        datetime('now')
                    from (select cast(ownerUserId as text) as owner, count(distinct userId) as MatchCount from Genomelink_Matches group by ownerUserId) m
                    left join DNA_Kits k on k.guid = m.owner and k.company = 'Genomelink'
                    left join (select cast(ownerUserId as text) as owner, count(*) as ICWCount from Genomelink_ICW group by ownerUserId) i on i.owner = m.owner
                )" + one;
            return kitIdentifier == null
                ? dbConnection.QueryAsync<DNA_KitSummary>(sql)
                : dbConnection.QueryAsync<DNA_KitSummary>(sql, kitIdentifier);
        }
    }
}
