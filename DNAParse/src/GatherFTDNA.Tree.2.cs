/*
 * Fetches one match's shared family tree and stores it as rows. The kit key is cut from the
 * match's tree share URL and put into the tree-details request template. The JSON reply becomes
 * one FTDNA_Tree row per returned entry, and each row is written through dbman in reply order.
 * Nothing is stored when the match has no URL, when the URL lacks the share marker, or when the
 * reply cannot be parsed as JSON. The token field is passed to the request and is also checked
 * before each row is built.
 */
using DatabaseCore;
using GeneGenie.Gedcom;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public async Task GatherTreeOld(string testGuid, FTDNA_Matches rl)
        {
            // No tree link on this match means there is nothing to gather, and null and empty
            // links are treated the same way.
            if (rl.familyTreeUrl == null || rl.familyTreeUrl.Length < 1)
                return;
            string treeURL = rl.familyTreeUrl;
            int iPos = treeURL.IndexOf("Share?k=");
            if (iPos < 0)
                return;
            string Share = treeURL.Substring(0, iPos);
            // The offset 8 is the length of "Share?k=", so for ".../Share?k=ABC123" the kit key is
            // "ABC123", which is everything after the marker, including any further query text.
            string strKit = treeURL.Substring(iPos + 8);
            
            // The kit key replaces the FTDNA_EKIT placeholder in the resource URL template.
            string sURL = FTDNAResource.TreeDetails.Replace("FTDNA_EKIT", strKit);
            string sReturn = await DoHttpRequest(sURL, true, token);
            // read response
            dynamic treeRet = null;
            try
            {
                // The reply is deserialized untyped, so each property below is looked up by name
                // at run time rather than checked at compile time.
                treeRet = JsonConvert.DeserializeObject(sReturn);
            }
            catch
            {
                // can't find tree ( not found )
                return;
            }
            // pull tree data
            foreach (var item in treeRet)
            {
                // The cancellation check runs once per entry, so a cancel stops between database
                // writes and leaves the rows already added in place.
                this.token.ThrowIfCancellationRequested();
                FTDNA_Tree treeItem = new FTDNA_Tree();
                treeItem.treeId = item.id; 
                // The kit number comes from the share URL rather than from the entry, so every row
                // of this tree carries the same key.
                treeItem.personKitNum = strKit;
                treeItem.personKitNumDirty = item.personKitNumDirty;
                treeItem.contactId = item.contactId;
                // Each entry must carry a person object, because member access on a null dynamic
                // value throws at run time.
                treeItem.person_prefix = item.person.prefix;
                treeItem.person_firstName = item.person.firstName;
                treeItem.person_middleName = item.person.middleName;
                treeItem.person_lastName = item.person.lastName;
                treeItem.person_suffix = item.person.suffix;
                treeItem.person_gender = item.person.gender;
                treeItem.person_birthDay = item.person.birthDay;
                treeItem.person_birthMonth = item.person.birthMonth;
                treeItem.person_birthYear = item.person.birthYear;
                treeItem.person_birthPlace = item.person.birthPlace;
                treeItem.person_living = item.person.living;
                treeItem.person_deathDay = item.person.deathDay;
                treeItem.person_deathMonth = item.person.deathMonth;
                treeItem.person_deathYear = item.person.deathYear;
                treeItem.person_deathPlace = item.person.deathPlace;
                treeItem.person_email = item.person.email;
                treeItem.person_location = item.person.location;
                treeItem.person_story = item.person.story;
                treeItem.person_pictureUrl = item.person.pictureUrl;
                treeItem.person_newPictureId = item.person.newPictureId;
                treeItem.person_pictureCropX = item.person.pictureCropX;
                treeItem.person_pictureCropY = item.person.pictureCropY;
                treeItem.person_pictureCropW = item.person.pictureCropW;
                treeItem.person_pictureCropH = item.person.pictureCropH;
                treeItem.person_hasSurnamesChanged = item.person.hasSurnamesChanged;
                treeItem.person_surnames = item.person.surnames;
                treeItem.paternalAncestor = item.paternalAncestorName;
                treeItem.maternalAncestor = item.maternalAncestorName;
                treeItem.imageFile = item.imageFile;
                treeItem.notes = item.notes;
                treeItem.motherId = item.motherId;
                treeItem.fatherId = item.fatherId;
                treeItem.spouseId = item.spouseId;
                treeItem.generation = item.generation;
                treeItem.dependsOnId = item.dependsOnId;
                treeItem.isTreeOwner = item.isTreeOwner;
                treeItem.isFamilyPedigree = item.isFamilyPedigree;
                treeItem.yHaploGroup = item.yHaploGroup;
                treeItem.mtHaploGroup = item.mtHaploGroup;
                treeItem.hasFamilyFinder = item.hasFamilyFinder;
                treeItem.isFamilyFinderMatch = item.isFamilyFinderMatch;
                treeItem.hasYTest = item.hasYTest;
                treeItem.isyTestMatch = item.isyTestMatch;
                treeItem.duplicateOfId = item.duplicateOfId;
                treeItem.yTestName = item.yTestName;
                treeItem.hasMtTest = item.hasMtTest;
                treeItem.isMtTestMatch = item.isMtTestMatch;
                treeItem.mtMatchTest = item.mtMatchTest;
                treeItem.isMatch = item.isMatch;
                treeItem.isLinked = item.isLinked;
                treeItem.privacyLevel = item.privacyLevel;
                treeItem.isInspectable = item.isInspectable;
                treeItem.sendLinkNotification = item.sendLinkNotification;
                // The stamp is the local date at gather time in year-month-day form with no time
                // part, so gathers run on the same day share one value.
                treeItem.created_date = System.DateTime.Now.ToString("yyyy-MM-dd");
                // Each write is awaited before the next entry is read, so rows reach the store one
                // at a time in reply order.
                await this.dbman.AddFTDNA_Tree(treeItem);
            }

        }


    }
}
