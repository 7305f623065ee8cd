/*
 * Builds a self-contained HTML chromosome browser from the `Matches` list. `SerializeMatches`
 * turns the list into JSON, and `BuildFileText` or `BuildFile` put that JSON into the page
 * template, either as a string or as a file. When the page loads in a browser, its script draws
 * one bar per chromosome entry. It then adds one coloured row per match under each bar and places
 * every shared segment on the row for its chromosome. `Matches` must be set before either build
 * method is called, because it is read only at that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ElvoNo.CLM3D
{
    public class ChromoBrowserTool
    {

        public event EventHandler<ProgressEventArgs> ProgressChanged;
        /// <summary>
        /// The script reads AdminName, SharedcM, MatchURL, TreeURL and a Chromo array (Chromosome,
        /// Start, End, cM, SNPs) from each serialized element, so these JSON property names must
        /// stay as they are.
        /// </summary>
        public List<DatabaseCore.CB_Match> Matches;
        public string ExportDir = ".\\";
        private DatabaseCore.DBManager dbM = new DatabaseCore.DBManager();
        private string BodyTemplate = @"
<!doctype html>
<html>
    <head>
<script src=""https://code.jquery.com/jquery-3.3.1.min.js"" crossorigin=""anonymous""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/lodash.js/4.17.11/lodash.min.js"" integrity=""sha256-7/yoZS3548fXSRXqc/xYzjsmuW3sFKzuvOCHd06Pmps="" crossorigin=""anonymous""></script>
<style>
	.chromo-modal-guts {
		position: absolute;
		top: 0;
		left: 0;
		width: calc(100% - 40px);
		height: calc(100% - 40px);
		overflow: auto;
		padding: 20px 20px 20px 20px;
	}

    .chromosome-group {
        vertical-align: top;
        margin-top: 10px;
    }

    .chromosome-inner {
        /*display: inline-flex;*/
        height: 10px;
        margin-top: 1px;
        background-color: #e2e7f8;
        position:relative;
    }

    .chromosome-group .number {
        float: left;
        /*display: inline-flex;*/
        height: 20px;
        width: 25px;
        margin: 5px 0px 5px 0px;
        padding-left: 5px;
        font-family: Gotham, 'Helvetica Neue', Helvetica, Arial, 'sans-serif';
        line-height: 10px;
        text-align: center;
        vertical-align: super;
    }

    .chromosome-group .chromosome {
        float: left;
        width: calc(100% - 25px);
        height: 10px;
        line-height: 10px;
        background: #eee;
        background-image: background: -webkit-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: -o-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: linear-gradient(to top, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
    }

	.chromosome-group .chromosome .gene {
		height: 10px;
		/*background: #FFA500;*/
		position:absolute;
		left:0;
	}
	.soft-border {
		float:left;
		width:33%;
		vertical-align:top;
		overflow:hidden;
	}
	body {
		font-family: -apple-system,BlinkMacSystemFont,""Segoe UI"",Roboto,""Helvetica Neue"", Arial,sans-serif,""Apple Color Emoji"",""Segoe UI Emoji"",""Segoe UI Symbol"";
	}

</style>

<script>
	var NodeKitList = 
%JSON%
;
    var chromoend = 248956422;
    var widthCalc = ""(100% - 45px)"";
    var chromosomes = {
        ""One"": {
            TotalLength: 248956422,
            Data: []
        },
        ""Two"": {
            TotalLength: 242193529,
            Data: []
        },
        ""Three"": {
            TotalLength: 198295559,
            Data: []
        },
        ""Four"": {
            TotalLength: 190214555,
            Data: []
        },
        ""Five"": {
            TotalLength: 181538259,
            Data: []
        },
        ""Six"": {
            TotalLength: 170805979,
            Data: []
        },
        ""Seven"": {
            TotalLength: 159345973,
            Data: []
        },
        ""Eight"": {
            TotalLength: 145138636,
            Data: []
        },
        ""Nine"": {
            TotalLength: 138394717,
            Data: []
        },
        ""Ten"": {
            TotalLength: 133797422,
            Data: []
        },
        ""Eleven"": {
            TotalLength: 135086622,
            Data: []
        },
        ""Twelve"": {
            TotalLength: 133275309,
            Data: []
        },
        ""Thirteen"": {
            TotalLength: 114364328,
            Data: []
        },
        ""Fourteen"": {
            TotalLength: 107043718,
            Data: []
        },
        ""Fifteen"": {
            TotalLength: 101991189,
            Data: []
        },
        ""Sixteen"": {
            TotalLength: 90338345,
            Data: []
        },
        ""Seventeen"": {
            TotalLength: 83257441,
            Data: []
        },
        ""Eighteen"": {
            TotalLength: 80373285,
            Data: []
        },
        ""Nineteen"": {
            TotalLength: 58617616,
            Data: []
        },
        ""Twenty"": {
            TotalLength: 64444167,
            Data: []
        },
        ""Twentyone"": {
            TotalLength: 45709983,
            Data: []
        },
        ""Twentytwo"": {
            TotalLength: 50818468,
            Data: []
        },
        ""Twentythree"": {
            TotalLength: 156040895,
            Data: []
        }
    };
	
	$(function() {
	    LoadChromos();
        populateChromoTable();
	});

   function LoadChromos() {
        $(""#chromo-header"").html("""");
        $(""#chromo-container"").html("""");
        var iteration = 1;
        jQuery.each(chromosomes, function (i, val) {
            var chromosomeLength = val.TotalLength / chromoend;
            var chromosomeNumber = iteration++;

            jQuery(`#chromo-container`).append(`<div class=""chromosome-group"">
                                                                    <div class=""number"">${chromosomeNumber}</div>
                                                                    <div id=""${i}"" class=""chromosome"" style=""width:calc(${widthCalc}* ${chromosomeLength})""></div>
                                                                </div><div style='clear:both'></div>`);
        });
    }
    const populateChromoTable = () => {
	console.log(""In pop cluster"");
        //table building
        var tempKitArray = [];
        var matchList = [];
        var matchColors = [];
        var currentColor = 0;
        var colorList = [
            ""rgba(102, 0, 204, 1)"",
            ""rgba(229, 87, 29, 1)"",
            ""rgba(53, 58, 144, 1)"",
            ""rgba(051, 102, 000, 1)"",
            ""rgba(204, 0, 0, 1)"",
            ""rgba(0, 177, 174, 1)"",
            ""rgba(241, 137, 175, 1)"",
            ""rgba(95, 189, 71, 1)"",
            ""rgba(226, 0, 127, 1)"",
            ""rgba(238, 156, 0, 1)""
        ];
        var curKit = 1000;
        $.each(NodeKitList, (i, val) => {
            curKit++;
            var fullInfoMatch,
                tagTdText = '',
                tagTd = '<td></td>';
            var chromoInfoMatch = val.Chromo;
            var treeLink = '&nbsp;';
            var sharedcM = val.SharedcM;
            var matchUrl = val.MatchURL;
            if (val.TreeURL && val.TreeURL.length > 0 && /^https?:\/\//i.test(val.TreeURL)) {
                treeLink = `<a href='${_.escape(val.TreeURL)}' target='_blank'>&#127795;</a>`;
            }
            matchList.push(curKit);
            $("".chromosome"").height(11 * matchList.length);
            matchColors[curKit] = colorList[currentColor];
            currentColor++;
            if (currentColor > 9)
                currentColor = 0;
			var calcName = _.escape(val.AdminName);
			if(matchUrl && matchUrl.length > 0 && /^https?:\/\//i.test(matchUrl)) {
			calcName = `<a href=""${_.escape(matchUrl)}"">${_.escape(val.AdminName)}</a>`;
			}
            $(""#chromo-header"").append(`<div class='soft-border' id='mh_${curKit}' style='color:${matchColors[curKit]}'><span id='m_${curKit}'>${calcName} (${_.escape(sharedcM)} cM)</span></div>`);

            var iteration = 1;
            var totalLength = 0;
            jQuery.each(chromosomes, function (i, valChromo) {
                var chromosomeNumber = iteration++;
                var chromoStart = totalLength;
                var chromoEnd = valChromo.TotalLength + chromoStart;
                var chromoLength = valChromo.TotalLength;
                totalLength += chromoLength;
                jQuery(`#${i}`).append(`<div id=""mc_${curKit}__${chromosomeNumber}"" class=""chromosome-inner chromosome${curKit}"" style=""width:100%""></div>`);
                jQuery.each(chromoInfoMatch, function (x, v) {
                    if (v.Chromosome / 1 == chromosomeNumber / 1) {
                        //total chromosome length = end position - start postion
                        var totalGeneLength = v.End - v.Start;
                        //bar length in percent = total chromosome length / total bar length
                        var geneLengthInPercent = 100 * (totalGeneLength / chromoLength);
                        //chromosome start in percent = start location / bar length
                        var geneStartLocation = 100 * (v.Start / chromoLength);
                        var gene = `<div class=""gene gene${curKit}"" style=""background-color:${matchColors[curKit]};margin-left:${geneStartLocation}%;width:${geneLengthInPercent}%;"" title=""${_.escape(val.AdminName)} &ensp;[${_.escape(v.Start.toString().replace(/(\d)(?=(\d\d\d)+(?!\d))/g, ""$1,""))} &ndash; ${_.escape(v.End.toString().replace(/(\d)(?=(\d\d\d)+(?!\d))/g, ""$1,""))}] &ensp;cM:${_.escape(v.cM)} &ensp; SNPs:${_.escape(v.SNPs)}"">&nbsp;</div>`
                        $(`#mc_${curKit}__${v.Chromosome}`).append(gene);
                    }
                });
            });
        });
    }
</script>
<h1>AlnoTro Chromosome Browser</h1>
<div id='chromo-header'></div>
<div style='clear:both' />
<br />
<div id='chromo-container'> </div>
</body>
</html>
";
        /// <summary>
        /// Writes the filled-in template to `filename`, replacing any existing file, and returns
        /// true once the text has been written.
        /// </summary>
        public bool BuildFile(string filename)
        {
            // Works on a copy of the template reference, so the `BodyTemplate` field itself keeps
            // the `%JSON%` marker and can be filled again on a later call.
            var goodBody = this.BodyTemplate;
            goodBody = goodBody.Replace(@"%JSON%", SerializeMatches());
            using (var sw = new StreamWriter(filename))
            {
                // Only the `Write` call is inside the try. If it throws, the empty catch swallows
                // the exception and control falls through to the false return below.
                try
                {
                    sw.Write(goodBody);
                    return true;

                }
                catch
                {

                }
            }

            // Reached only when writing the page threw an exception.
            return false;
        }

        /// <summary>
        /// Produces the same page text as `BuildFile` without touching the disk, so callers can
        /// show or save it themselves.
        /// </summary>
        public string BuildFileText()
        {
            var goodBody = this.BodyTemplate;
            goodBody = goodBody.Replace(@"%JSON%", SerializeMatches());
            return goodBody;
        }

        private string SerializeMatches()
        {
            return JsonConvert.SerializeObject(Matches, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
        }

    }




}
