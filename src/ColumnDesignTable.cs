/*
 * Reads ETABS's concrete column design summary table through the DatabaseTables API and indexes
 * each row's required longitudinal steel by frame unique name and by story plus label. Read first
 * locates the table, then fetches its field units, then tries the "All" group and then the blank
 * group, stopping at the first group that yields rows. Column positions are found by matching
 * normalized field keys against lists of accepted names. Areas are scaled to in² from the field's
 * own unit, or else from the caller's length factor squared. Callers then use Find, and Problem
 * holds a message whenever no usable data came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// ETABS's own column designer, as it wrote the "Concrete Column Design Summary" table when it last
/// designed the frames. Each row gives a column's required longitudinal steel, converted to in²,
/// together with its design option, governing combo and design section.
/// </summary>
internal sealed class ColumnDesignTable
{
    /// <summary>
    /// The table key that matched in FindTable, or empty when none matched.
    /// </summary>
    public string Table { get; private set; } = "";
    /// <summary>
    /// Counts every row read, including rows whose keys were blank and so were stored nowhere.
    /// </summary>
    public int Rows { get; private set; }
    public string Problem { get; private set; } = "";

    // The design per frame name, and per story + label for rows that report no name. A frame with
    // more than one row keeps the one with the largest area (a blank area counts as -1).
    private readonly Dictionary<string, Entry> byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are story and label joined by "|", matched without regard to case, while unique names
    /// match exactly.
    /// </summary>
    private readonly Dictionary<string, Entry> byLabel = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A unique-name hit wins, and the story and label pair is consulted only when the name is
    /// unknown, so an empty unique name still finds rows that gave no name.
    /// </summary>
    public Entry? Find(string uniqueName, string story, string label)
        => byName.TryGetValue(uniqueName, out Entry? hit) ? hit
         : byLabel.TryGetValue(story + "|" + label, out Entry? onLabel) ? onLabel : null;

    /// <summary>One frame's design: the longitudinal steel area in in² (null when the row has none),
    /// whether the design option is a check, the governing combo and the design section.</summary>
    public sealed record Entry(double? As, bool Check, string Combo, string Section);

    /// <param name="toIn">The multiplier applied, squared, to an area whose unit the table doesn't
    /// name.</param>
    public static ColumnDesignTable Read(cSapModel sapModel, double toIn)
    {
        var t = new ColumnDesignTable();
        try
        {
            t.Table = FindTable(sapModel);
            if (t.Table == "") { t.Problem = "ETABS lists no \"Concrete Column Design Summary\" table"; return t; }

            var units = DesignForces.FieldUnits(sapModel, t.Table);

            // "All", then the blank group name.
            foreach (string group in new[] { "All", "" })
            {
                string[] fieldKeyList = Array.Empty<string>();
                string[] fields = Array.Empty<string>();
                string[] data = Array.Empty<string>();
                int tableVersion = 0, numberRecords = 0;
                // A call failure, zero records or a data array shorter than records × fields skips
                // to the next group rather than failing.
                if (sapModel.DatabaseTables.GetTableForDisplayArray(t.Table, ref fieldKeyList, group, ref tableVersion,
                        ref fields, ref numberRecords, ref data) != 0
                    || numberRecords <= 0 || fields == null || fields.Length == 0
                    || data == null || data.Length < numberRecords * fields.Length) continue;

                string[] keys = fields.Select(DesignForces.Key).ToArray();
                int width = fields.Length;
                int r = 0;
                // Returns the index of the first accepted name present, in the order listed, or -1
                // when none is, so earlier names take priority.
                int Column(params string[] names) => names.Select(k => Array.IndexOf(keys, k)).FirstOrDefault(x => x >= 0, -1);
                // A missing column (index -1) reads as an empty cell, so optional fields such as
                // combo or section simply come out blank.
                string Cell(int c) => c < 0 ? "" : (data[r * width + c] ?? "").Trim();

                int story = Column("story", "storyname"), label = Column("label", "framelabel", "column"),
                    unique = Column("uniquename", "unique"),
                    asC = Column("as", "aslong", "longitudinalrebar", "asrequired", "asreq", "pmmarea"),
                    code = Column("designopt", "designoption", "designtype"),
                    pmm = Column("pmmcombo", "combo"),
                    section = Column("designsect", "designsection", "section", "sectionname");
                // The steel area is required, plus either a unique name or both story and label;
                // the && binds first.
                if (asC < 0 || unique < 0 && (story < 0 || label < 0))
                {
                    t.Problem = $"the \"{t.Table}\" table has no steel area or no column name among its fields ({string.Join(", ", fields)})";
                    return t;
                }

                // With no recognised unit, toIn = 12 would give 144, treating the area as ft².
                double toIn2 = AreaToIn2(DesignForces.Unit(units, fields[asC])) ?? toIn * toIn;

                for (r = 0; r < numberRecords; r++)
                {
                    // A design option containing "check" in any case marks the row as a check.
                    bool check = code >= 0 && Cell(code).Contains("check", StringComparison.OrdinalIgnoreCase);
                    double? area = DesignForces.Number(Cell(asC), out double value) ? value * toIn2 : null;
                    var e = new Entry(area, check, Cell(pmm), Cell(section));

                    void Keep(Dictionary<string, Entry> d, string key)
                    {
                        // Blank keys, including the bare "|" from an empty story and label, are
                        // never stored; a tie in area keeps the earlier row.
                        if (key.Trim('|') != "" && (!d.TryGetValue(key, out Entry? old) || e.As.GetValueOrDefault(-1) > old.As.GetValueOrDefault(-1)))
                            d[key] = e;
                    }
                    Keep(t.byName, Cell(unique));
                    Keep(t.byLabel, Cell(story) + "|" + Cell(label));
                    t.Rows++;
                }
                // A group that had the fields but no records falls through to the blank group, and
                // then to the no-rows message.
                if (t.Rows > 0) return t;
            }

            t.Problem = "the \"" + t.Table + "\" table has no rows — run the concrete frame design";
        }
        catch (Exception e) { t.Problem = "the column design table couldn't be read (" + BridgeErrors.Describe(e) + ")"; }
        return t;
    }

    private static string FindTable(cSapModel sapModel)
    {
        int numberTables = 0;
        string[] tableKeys = Array.Empty<string>();
        string[] tableNames = Array.Empty<string>();
        int[] importTypes = Array.Empty<int>();
        bool[] isEmpty = Array.Empty<bool>();
        if (sapModel.DatabaseTables.GetAllTables(ref numberTables, ref tableKeys, ref tableNames, ref importTypes, ref isEmpty) != 0
            || tableKeys == null)
            return "";
        // The key, or the table's own display name (e.g. "Concrete Column Design Summary").
        for (int i = 0; i < tableKeys.Length; i++)
        {
            // Matches on the key and the display name together, so either one may carry the words
            // "concrete column" and "summary".
            string words = string.Concat(tableKeys[i], " ", tableNames != null && i < tableNames.Length ? tableNames[i] : "").ToLowerInvariant();
            if (words.Contains("concrete column") && words.Contains("summary"))
                return tableKeys[i];
        }
        return "";
    }

    /// <summary>The multiplier from an area unit ("mm²", "cm2", "in^2", ...) to in², or null for a
    /// unit it doesn't know.</summary>
    internal static double? AreaToIn2(string unit)
    {
        // Normalizes "mm²" and "in^2" to "mm2" and "in2"; for example, 1000 mm² × 0.00155 ≈ 1.55
        // in².
        string u = unit.Replace("²", "2").Replace("^", "").Replace(" ", "").ToLowerInvariant();
        switch (u)
        {
            case "mm2": return 0.0015500031000062;
            case "cm2": return 0.15500031000062;
            case "m2": return 1550.0031;
            case "ft2": return 144;
            case "in2": return 1;
            default: return null;
        }
    }
}
