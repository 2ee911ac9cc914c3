using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CSiAPIv1;

namespace EtabsWebBridge;

/// Bridge half of the pier/column design forces: reads the ETABS design-forces table and scales it to kip, kip-ft and ft.
internal static class DesignForces
{
    /// The ETABS piers table. Columns use `Design Forces - Columns`.
    public const string PierTable = "Design Forces - Piers";
    public const string ColumnTable = "Design Forces - Columns";

    /// Pier (shear wall) or column design forces, depending on `kind`.
    public static List<Row> Read(cSapModel sapModel, string kind, out string problem)
    {
        problem = "";
        bool column = kind == "column";
        string doWhat = column
            ? "concrete frame design (Design ▸ Concrete Frame Design ▸ Start Design/Check)"
            : "shear wall design (Design ▸ Shear Wall Design ▸ Start Design/Check)";
        try
        {
            // ETABS may also expose newer or broken `* 1` copies from third-party/export enhancement utilities. Prefer
            // the exact original table and never let those aliases mask it.
            string table = column ? FindTable(sapModel, ColumnTable, "column") : PierTable;
            // Fallback factors from the present units, used where a field carries no unit of its own.
            var convert = UnitConversion.FactorsFor((int)sapModel.GetPresentUnits());
            double forceToKip = convert.Force, momentToKipFt = convert.Moment, lengthToFt = convert.Length;
            var units = FieldUnits(sapModel, table);

            // Read with the "All" group first, then with no group.
            foreach (string caseFilter in new[] { "All", "" })
            {
                // These arrays are filled by ref on each pass, so the "All" result never carries
                // over into the no-group read.
                string[] fieldKeys = System.Array.Empty<string>(), fields = System.Array.Empty<string>(), data = System.Array.Empty<string>();
                int version = 0, recordCount = 0;
                // A failed call, an empty table, or data shorter than recordCount * fields.Length
                // all skip to the next filter instead of reporting a problem.
                if (sapModel.DatabaseTables.GetTableForDisplayArray(table, ref fieldKeys, caseFilter, ref version, ref fields, ref recordCount, ref data) != 0
                    || recordCount <= 0 || fields == null || fields.Length == 0 || data == null || data.Length < recordCount * fields.Length)
                    continue;

                Cols? cols = Columns(fields, column);
                if (cols is null)
                {
                    problem = $"The \"{table}\" table came back without the columns it needs (Story, {(column ? "Column, Station" : "Pier, Location")}, Combo, P, M2, M3): {string.Join(", ", fields)}.";
                    // A table that lacks its required headers will not improve with a different
                    // group filter, so this returns at once instead of continuing.
                    return null;
                }
                // Each force or moment field takes the unit its own header reports, and the factor
                // from the present units is used only when that label cannot be parsed.
                double pFactor = UnitConversion.ForceToKipFromLabel(Unit(units, fields[cols.P])) ?? forceToKip;
                // Shear takes the V2 field's unit, else P's; a blank shear cell reads as zero.
                double shearFactor = cols.V2 is int v2 && UnitConversion.ForceToKipFromLabel(Unit(units, fields[v2])) is double parsedShear ? parsedShear : pFactor;
                double mFactor = UnitConversion.MomentToKipFtFromLabel(Unit(units, fields[cols.M2])) ?? momentToKipFt;
                double torsionFactor = cols.T is int torsion && UnitConversion.MomentToKipFtFromLabel(Unit(units, fields[torsion])) is double parsedTorsion ? parsedTorsion : mFactor;
                // For column rows, Station is scaled to feet whatever unit the model is displayed in.
                double stationFactor = cols.Station is int stationField && UnitConversion.LengthToFtFromLabel(Unit(units, fields[stationField])) is double parsedStation ? parsedStation : lengthToFt;

                var forces = new List<Row>(recordCount);
                int nf = fields.Length;
                int r = 0;
                // Cells are stored row-major in one flat array, so field i of record r sits at r *
                // nf + i; the length check above keeps every index inside it.
                string Cell(int i) => data[r * nf + i] ?? "";
                // A missing or unparseable V2, V3 or T cell becomes 0 rather than dropping the
                // row, whereas P, M2 and M3 are required.
                double Optional(int? field)
                {
                    return field is int index && Number(Cell(index), out double value) ? value : 0;
                }
                for (; r < recordCount; r++)
                {
                    if (!Number(Cell(cols.P), out double p) || !Number(Cell(cols.M2), out double m2) || !Number(Cell(cols.M3), out double m3)) continue;
                    string combo = Cell(cols.Combo).Trim();
                    if (combo.Length == 0) continue;
                    // The raw station is kept in model units only long enough to scale it; a
                    // column row with no numeric station cannot be placed and is skipped.
                    double? station = cols.Station is int i && Number(Cell(i), out double rawStation) ? rawStation * stationFactor : null;
                    if (column && station is null) continue;
                    string label = Cell(cols.Label).Trim();
                    // Pier tables have no unique-name field, so the label stands in for it.
                    string uniqueName = cols.UniqueName is int u ? Cell(u).Trim() : label;
                    // Column locations are the station in feet with at most three decimals, e.g.
                    // 12.5 ft gives "12.5", so rows stay comparable whatever the display unit.
                    string location = column ? station!.Value.ToString("0.###", CultureInfo.InvariantCulture) : Cell(cols.Location!.Value).Trim();
                    forces.Add(new Row(Story: Cell(cols.Story).Trim(), Label: label, UniqueName: uniqueName, Combo: combo,
                        Location: location, Station: column ? station : null,
                        P: p * pFactor, V2: Optional(cols.V2) * shearFactor, V3: Optional(cols.V3) * shearFactor,
                        T: Optional(cols.T) * torsionFactor, M2: m2 * mFactor, M3: m3 * mFactor));
                }
                // An empty result after filtering is treated like no data, so the second filter
                // still gets a try.
                if (forces.Count > 0) return forces;
            }

            problem = $"ETABS has no {(column ? "column" : "pier")} design forces — run the {doWhat}, then read again.";
        }
        catch (System.Exception exception)
        {
            problem = $"ETABS's {(column ? "column" : "pier")} design forces couldn't be read ({exception.GetBaseException().Message}).";
        }
        return null;
    }

    /// True when `combo` is one of the chosen cases, or a design combo built from one (`<case>-<code number>`).
    public static bool InCases(string combo, IReadOnlyCollection<string> cases)
    {
        // No case selection means every combo passes.
        if (cases is null || cases.Count == 0) return true;
        if (cases.Contains(combo, System.StringComparer.OrdinalIgnoreCase)) return true;
        // A combo such as "DL-2" matches with group "DL"; a greedy match means "A-B-3" checks
        // "A-B", and a combo with no trailing number only matches exactly.
        Match design = Regex.Match(combo, @"^(.*)-\d+$");
        return design.Success && cases.Contains(design.Groups[1].Value, System.StringComparer.OrdinalIgnoreCase);
    }

    /// ETABS occasionally ships report-style `Design Forces * 1` tables through its enhancement utilities. They may expose
    /// the same fields and records while changing the units/semantics, so the exact name is authoritative.
    private static string FindTable(cSapModel sapModel, string name, string member)
    {
        try
        {
            int tableCount = 0;
            string[] tableKeys = System.Array.Empty<string>(), titles = System.Array.Empty<string>();
            int[] importTypes = System.Array.Empty<int>();
            bool[] isEmpty = System.Array.Empty<bool>();
            if (sapModel.DatabaseTables.GetAllTables(ref tableCount, ref tableKeys, ref titles, ref importTypes, ref isEmpty) != 0 || tableKeys is null)
                return name;
            // An exact key or title match wins before any loose match, so an alias such as "... 1"
            // can only be chosen when the exact table is absent.
            for (int index = 0; index < tableKeys.Length; index++)
            {
                string title = titles is not null && index < titles.Length ? titles[index] ?? "" : "";
                if (string.Equals(tableKeys[index], name, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(title, name, System.StringComparison.OrdinalIgnoreCase))
                    return tableKeys[index];
            }
            for (int index = 0; index < tableKeys.Length; index++)
            {
                // A title may be null, and concatenation then treats it as empty; the key and
                // title are searched together in lower case.
                string candidate = (tableKeys[index] + " " + (titles is not null && index < titles.Length ? titles[index] : ""))
                    .ToLowerInvariant();
                if (candidate.Contains("design forces") && candidate.Contains(member)) return tableKeys[index];
            }
        }
        catch { /* the analyzed model still has the normal ETABS table; request that and let absence remain actionable */ }
        return name;
    }

    /// Resolves the table columns by normalised header NAME — the field keys differ between ETABS versions.
    private static Cols? Columns(string[] fields, bool column)
    {
        // Headers are compared with all non-alphanumeric characters removed and in lower case, so
        // "Output Case" and "OutputCase" both become "outputcase".
        string[] keys = fields.Select(Key).ToArray();
        int? Find(params string[] names)
        {
            foreach (string name in names)
            {
                int i = System.Array.IndexOf(keys, name);
                if (i >= 0) return i;
            }
            return null;
        }
        // Candidate names are tried in order and the first present wins; for columns "location" is
        // only a fallback for station.
        int? story = Find("story"),
             label = column ? Find("column", "label", "columnlabel", "frame") : Find("pier", "pierlabel"),
             uniqueName = column ? Find("uniquename", "unique") : null,
             combo = Find("combo", "outputcase", "loadcombo", "combination", "designcombo"),
             location = column ? null : Find("location"),
             station = column ? Find("station", "location") : null,
             p = Find("p"), m2 = Find("m2"), m3 = Find("m3");
        // V2, V3 and T are optional and may be null; every other field is required, plus station
        // for columns or location for piers.
        return story is not null && label is not null && combo is not null && p is not null && m2 is not null && m3 is not null
            && (column ? station is not null : location is not null)
            ? new Cols(story.Value, label.Value, uniqueName, combo.Value, location, station, p.Value, Find("v2"), Find("v3"), Find("t"), m2.Value, m3.Value)
            : null;
    }

    private sealed record Cols(int Story, int Label, int? UniqueName, int Combo, int? Location, int? Station, int P, int? V2, int? V3, int? T, int M2, int M3);
    internal static string Key(string field) => Regex.Replace(field ?? "", "[^A-Za-z0-9]", "").ToLowerInvariant();

    internal static Dictionary<string, string> FieldUnits(cSapModel sapModel, string table)
    {
        var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            int version = 0, fieldCount = 0;
            string[] keys = System.Array.Empty<string>(), names = System.Array.Empty<string>(), descriptions = System.Array.Empty<string>(),
                units = System.Array.Empty<string>();
            bool[] isImportable = System.Array.Empty<bool>();
            if (sapModel.DatabaseTables.GetAllFieldsInTable(table, ref version, ref fieldCount, ref keys, ref names, ref descriptions, ref units, ref isImportable) == 0
                && keys is not null && units is not null)
            {
                // Keys and units are paired by index only up to the shorter array, and a later
                // duplicate key overwrites an earlier one.
                for (int i = 0; i < keys.Length && i < units.Length; i++)
                    if (!string.IsNullOrWhiteSpace(keys[i])) result[keys[i]] = units[i] ?? "";
            }
        }
        catch { }
        return result;
    }

    internal static string Unit(Dictionary<string, string> units, string field) => units.TryGetValue(field, out string unit) ? unit : "";

    /// <summary>
    /// Invariant culture is tried first, so "1.5" parses everywhere; current culture is used only
    /// when that fails, for example with comma decimals.
    /// </summary>
    internal static bool Number(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    /// ETABS's design output for a pier/column at one combination.
    public sealed record Row(string Story, string Label, string UniqueName, string Combo, string Location, double? Station,
        double P, double V2, double V3, double T, double M2, double M3);
}
