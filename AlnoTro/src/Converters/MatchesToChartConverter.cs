/*
 * Builds a chromosome chart from matches. Each match's segments are grouped by chromosome and then
 * by match name, left-joined onto a fixed table of chromosome lengths, and colored with one brush
 * per match name. The same brushes fill the Chart.Names legend, so the legend and the bars agree
 * in color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DatabaseCore;
using AlnoTro.TemplatedControls.ChromoGraph;
using MoreLinq.Extensions;

namespace AlnoTro.Converters;

public class MatchesToChartConverter
{
    /// <summary>
    /// Entry i holds the length of chromosome i + 1, with 23 entries in all; these numbers become
    /// the group titles 1 to 23 and the keys that segment chromosome numbers join on.
    /// </summary>
    private static int[] chromosomesTotalLengths =
    [
        248956422, 242193529, 198295559, 190214555, 181538259, 170805979, 159345973, 145138636,
        138394717, 133797422, 135086622, 133275309, 114364328, 107043718, 101991189, 90338345,
        83257441, 80373285, 58617616, 64444167, 45709983, 50818468, 156040895
    ];

    /// <summary>
    /// Each read of this property builds a new converter; null or empty input gives a null Chart
    /// rather than an empty one.
    /// </summary>
    public static FuncValueConverter<IEnumerable<CB_Match>?, Chart?> Instance
    {
        get
        {
            return new FuncValueConverter<IEnumerable<CB_Match>?, Chart?>(matches =>
            {
                if (matches is null)
                {
                    return null;
                }

                var list = matches.ToList();
                if (!list.Any())
                {
                    return null;
                }

                return CreateChart(list);
            });
        }
    }

    public static Chart CreateChart(IEnumerable<CB_Match> matches)
    {
        var sizes =
            chromosomesTotalLengths.Select((length, index) => (ChromoName: index + 1, Length: length));

        var segments = matches.SelectMany(m => m.Chromo,
                (m, chromo) => new
                {
                    m.Name,
                    chromo.Chromosome,
                    chromo.Start,
                    chromo.End
                });

        var groups = segments
            .GroupBy(r => r.Chromosome)
            .Select(g => new
            {
                ChromoId = g.Key,
                ByName = g.GroupBy(n => n.Name)
                    .Select(gn => new { Name = gn.Key, Segments = gn.Select(arg => new { arg.Start, arg.End }) })
            });

        // Distinct keeps first-seen order, so the i-th new name gets color index i, and the
        // dictionary never sees a duplicate key.
        var names = segments.Select(s => s.Name).Distinct().ToList();
        var nameToBrush = names.Select((name, i) => (name, brush: new SolidColorBrush(GenerateDistinctColor(i))))
            .ToDictionary(x => x.name, x => x.brush);

        // Every chromosome in the table is kept. One with no segments gets two empty Lines, and
        // one with segments gets one Line per match name, where each Segment stores End - Start as
        // its Length (1000 to 5000 gives 4000). Segments on chromosome numbers outside 1 to 23
        // have no left row and are dropped.
        var lines = sizes.LeftJoin(groups,
                x => x.ChromoName,
                x => x.ChromoId,
                tuple => new Group
                {
                    Title = tuple.ChromoName.ToString(),
                    Length = tuple.Length,
                    Lines = Enumerable.Range(1, 2).Select(_ => new Line())
                },
                (tuple, @group) => new Group
                {
                    Title = tuple.ChromoName.ToString(),
                    Length = tuple.Length,
                    Lines = @group.ByName.Select(r => new Line
                    {
                        Segments = r.Segments.Select(x => new Segment
                        {
                            Color = nameToBrush[r.Name],
                            Start = x.Start,
                            Length = (x.End - x.Start)
                        })
                    })
                }).ToList();

        // Maximum is the longest chromosome, so every group is drawn against the same scale.
        return new Chart
        {
            Groups = lines,
            Maximum = chromosomesTotalLengths.Max(),
            Names = names.Select(s => new Name { Text = s, Color = nameToBrush[s] })
        };
    }

    private static Color GenerateDistinctColor(int index)
    {
        // Hue steps by 137.508 degrees per index and wraps at 360. Index 1 gives 137.508 and index
        // 3 gives 412.524 mod 360 = 52.524, so neighbouring indices land far apart on the color
        // wheel.
        var hue = (index * 137.508);
        return HslToRgb(hue % 360, 0.65, 0.45);
    }

    private static Color HslToRgb(double h, double s, double l)
    {
        // c is the chroma, x is the second-largest component and m is the lift added to all three.
        // For h 0, s 0.65 and l 0.45, c = 0.585, x = 0 and m = 0.1575, which gives RGB 189, 40,
        // 40. Each 60-degree sector below decides which channel gets c, which gets x and which
        // gets 0.
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        double m = l - c / 2;

        double r1, g1, b1;
        if (h < 60)
        {
            r1 = c;
            g1 = x;
            b1 = 0;
        }
        else if (h < 120)
        {
            r1 = x;
            g1 = c;
            b1 = 0;
        }
        else if (h < 180)
        {
            r1 = 0;
            g1 = c;
            b1 = x;
        }
        else if (h < 240)
        {
            r1 = 0;
            g1 = x;
            b1 = c;
        }
        else if (h < 300)
        {
            r1 = x;
            g1 = 0;
            b1 = c;
        }
        else
        {
            r1 = c;
            g1 = 0;
            b1 = x;
        }

        return Color.FromRgb(
            (byte)Math.Round((r1 + m) * 255),
            (byte)Math.Round((g1 + m) * 255),
            (byte)Math.Round((b1 + m) * 255)
        );
    }
}
