/*
 * Flattens a nested pedigree object into a list of tree rows by visiting each person and then,
 * recursively, their father and mother. Each row carries the match id and a relationship number in
 * which a person's parents get twice the person's number and twice plus one.
 */
using DatabaseCore;
using AlnoTroLogger;
using HtmlAgilityPack;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http;


namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private void CollectPedigreeRecursive(dynamic person, string matchid, int relid, string gender, List<Ancestry_matchTrees> results)
        {
            // A missing person ends that branch, so a person with no recorded parents is a leaf.
            if (person == null) return;

            Ancestry_matchTrees trees = new Ancestry_matchTrees()
            {
                matchid = matchid,
                personId = person.id,
                surname = person.lastName,
                given = person.firstName,
                subjectGender = gender,
                birthdate = person.birth?.date,
                birthplace = person.birth?.location?.name,
                deathdate = person.death?.date,
                deathplace = person.death?.location?.name,
                fatherId = person.parents?.father != null ? person.parents.father.id : null,
                motherId = person.parents?.mother != null ? person.parents.mother.id : null,

                source = "Ancestry",
                created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                relid = relid.ToString(),
                loginUsername = _dbAdmin.Username,
                sync = "0"

            };
            // The row is added before recursing, so the list runs person, whole father's line,
            // then mother's line.
            results.Add(trees);

            // Recurse: Father's line = 2 * relid, Mother's line = 2 * relid + 1
            CollectPedigreeRecursive(person.parents?.father, matchid, 2 * relid, "M", results);
            // For example, a mother numbered 3 gives her father 6 and her mother 7.
            CollectPedigreeRecursive(person.parents?.mother, matchid, 2 * relid + 1, "F", results);
        }

    }
}
