/*
 * Flattens a nested, dynamically typed pedigree into flat Ancestry_matchTrees rows, visiting each
 * person before their father's line and then their mother's line, depth first, and numbering each
 * row with a sosa-style relation id.
 */
namespace DNAParse.Gather;

using DatabaseCore;
using AlnoTro;
using global::CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;

public partial class AncestryProcessor : IBrowserProcessor
{
    /// <summary>
    /// Appends into the caller's shared list; with a root relid of 1, the root's mother gets 3 and
    /// her mother gets 7.
    /// </summary>
    private void CollectPedigreeRecursive(dynamic person, string matchid, int relid, string gender, List<Ancestry_matchTrees> results)
    {
        // A missing parent ends that branch, and a null root adds no rows.
        if (person == null) return;

        // The parent ids come from the same parent objects that are recursed into below.
        results.Add(new Ancestry_matchTrees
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
        });

        // male sosa number: 2n; female: 2n+1
        CollectPedigreeRecursive(person.parents?.father, matchid, 2 * relid, "M", results);
        CollectPedigreeRecursive(person.parents?.mother, matchid, 2 * relid + 1, "F", results);
    }
}
