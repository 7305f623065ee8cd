/*
 * Walks a dynamically typed family-tree person and its ancestors, turning each one into an
 * Ancestry_matchTrees record tagged with the match identifier and an Ahnentafel position.
 * SavePerson copies names, birth and death details and the person id, then recurses into the
 * father and the mother before writing the current record, so ancestors are stored ahead of their
 * descendants. Each field read has its own try block, so a missing or unconvertible value leaves
 * that field unset instead of aborting the save. Writes go through dbman while dbMutex is held.
 */
using System;
using System.Threading.Tasks;
using HtmlAgilityPack;
using DatabaseCore;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        /// <summary>
        /// af is stored as relid on the record, and the parents receive 2*af and 2*af+1.
        /// </summary>
        public async Task SavePerson(dynamic person, int af, string matchGuid)
        {
            Ancestry_matchTrees ps = new Ancestry_matchTrees();
            ps.matchid = matchGuid;
            // check for last name


            if (person.lastName != null)
            {
                try
                {
                    // The replacements run in this order: a newline becomes a literal backslash-n,
                    // carriage returns and double quotes are dropped, and backslashes become
                    // forward slashes. If anything throws, surname stays unset.
                    ps.surname = person.lastName.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "").Replace("\\", "/");
                }
                catch { }
            }

            if (person.firstName != null)
            {
                try
                {
                    ps.given = person.firstName.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "").Replace("\\", "/");
                }
                catch { }
            }

            dynamic birth;
            dynamic birthPlace;
            try
            {
                if (person.birth != null)
                {
                    birth = person.birth;

                    if (birth.date != null)
                    {
                        try
                        {
                            // After trimming, each space becomes a hyphen, so a date written as
                            // three space-separated parts is stored as three hyphen-joined parts.
                            ps.birthdate = birth.date.ToString().Trim().Replace(' ', '-');
                        }
                        catch { }
                    }

                    birthPlace = birth.location;
                    if (birthPlace != null && birthPlace.name != null)
                    {
                        // Unlike the name fields, the place keeps its backslashes.
                        ps.birthplace = birthPlace.name.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                    }
                }
            }
            catch { }




            // death
            try
            {

                // Death is read the same way as birth: an optional date, then an optional location
                // name.
                if (person.death != null)
                {
                    dynamic fam = person.death;

                    if (fam.date != null)
                    {
                        try
                        {
                            dynamic marriageDate = fam.date;
                            ps.deathdate = marriageDate.ToString().Trim().Replace(' ', '-');
                        }
                        catch { }
                    }

                    dynamic marriageLoc = fam.location;

                    if (marriageLoc != null && marriageLoc.name != null)
                    {
                        dynamic marriageName = marriageLoc.name;
                        ps.deathplace = marriageName.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                    }
                }

            }
            catch { }



            try
            {
                //link people

                ps.personId = person.id;
            }
            catch { }

            dynamic parents = person.parents;

            if (parents != null)
            {
                // check for father

                try
                {
                    // An exception here is swallowed, including one thrown while saving the
                    // father's ancestors, so the mother branch still runs.
                    dynamic father = parents.father;
                    if (father != null)
                    {
                        ps.fatherId = father.id;
                        // Ahnentafel numbering: a person at position af has the father at 2*af and
                        // the mother at 2*af+1, e.g. af 3 gives 6 and 7. Parent saves finish before
                        // this one is written.
                        await SavePerson(father, 2 * af, matchGuid);
                    }
                }
                catch { }

                try
                {
                    dynamic mother = parents.mother;
                    if (mother != null)
                    {
                        ps.motherId = mother.id;

                        await SavePerson(mother, (2 * af) + 1, matchGuid);
                    }
                }
                catch { }

                // save person
                ps.relid = af.ToString();
                ps.source = string.Empty;

                // The record is stamped with the current local date in month/day/year form.
                ps.created_date = System.DateTime.Now.ToString("MM/dd/yyyy");
                // Holding dbMutex serializes this write with any other code that takes the same
                // mutex. The finally block releases it even when AddMatchTreeItem throws.
                dbMutex.WaitOne();
                try
                {
                    await dbman.AddMatchTreeItem(ps);
                }
                finally
                {
                    dbMutex.ReleaseMutex();
                }
            }
        }
    }
}
