/*
 * Reads the model's stories, diaphragms and accidental-torsion settings through the CSi API into a
 * DiaphragmsDto, and writes eccentricity ratios and diaphragm eccentricity overwrites back after a
 * confirmation callback. Reading runs in order: stories top first, then each story's diaphragms,
 * then the overwrite tables found by keyword search over the model's database table list. Those
 * table rows feed each seismic pattern and response spectrum case, and loads that no table lists
 * fall back to the API's own override getter. Seismic ratios are reached by reflection on
 * cAutoSeismic's per-code getter and setter pairs, with an editable auto seismic table as the
 * fallback. Overwrites are written by one table edit per kind and then read back to count what
 * held; invalid write requests throw ArgumentException, while failed API calls become notes on the
 * returned DTO or are skipped.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Reads and writes the model's diaphragms and its accidental torsion: each load pattern's eccentricity ratio and diaphragm
/// overwrites, and each response spectrum case's ratio and overwrites.
/// </summary>
public sealed class DiaphragmEccentricity
{
    /// <summary>
    /// The API model that every read and write in this class goes through; it is set once, by the
    /// constructor.
    /// </summary>
    private cSapModel model;
    public DiaphragmEccentricity(cSapModel sapModel) => model = sapModel;

    // ---------------------------------------------------------------- reading

    /// <summary>Every diaphragm the model uses and the load cases that carry an accidental eccentricity.</summary>
    public DiaphragmsDto GetDiaphragms()
    {
        var dto = new DiaphragmsDto();

        // The model's units come back with every reply.
        try
        {
            // The present-unit code is cast to int for UnitConversion, which returns the force and
            // length labels; a failure here only adds a note, and the rest of the model is still
            // read.
            var (force, length) = UnitConversion.LabelsFor((int)model.GetPresentUnits());
            dto.Units = new StoryUnitsDto { Force = force, Length = length };
        }
        catch (Exception x)
        {
            dto.Notes.Add($"The model's units couldn't be read ({x.GetBaseException().Message}).");
        }

        // Stories must come first because ReadDiaphragms walks dto.Stories. An empty list, whether
        // unreadable or holding only Base, yields no diaphragms and also suppresses the
        // no-diaphragm note below.
        dto.Stories = StoriesTopFirst(dto.Notes);
        ReadDiaphragms(dto);
        if (dto.Stories.Count > 0 && dto.Diaphragms.Count == 0)
            dto.Notes.Add("No diaphragm is assigned to any floor or point: the torsional irregularity is defined where the diaphragms are rigid or semirigid.");

        // The model's diaphragm eccentricity overwrite tables, read once and fed into each case below; a load no table
        // lists falls back to the API's own record of its overrides.
        var tables = AllTables();
        // This list is for display only; the tables actually read for overwrites are picked by
        // FindOverwriteTable below.
        dto.Tables = tables
            // Every table whose key or name mentions eccentricity is listed.
            .Where(t => (t.Table + " " + t.Title).Contains("eccentric", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Table).Distinct().ToList();

        var seismic = FindOverwriteTable(tables, "seismic");
        var spectrum = FindOverwriteTable(tables, "spectrum");
        var fromTable = new Dictionary<string, List<EccentricityOverrideDto>>(StringComparer.OrdinalIgnoreCase);
        // The same table can win both searches when its text names both kinds, and Distinct, using
        // the record's value equality, keeps its rows from being read twice. Rows are grouped by
        // load name without case, so a load spread over both tables gets all its rows.
        foreach (var t in new[] { seismic, spectrum }.Where(t => t is not null).Distinct())
            foreach (var (pattern, row) in ReadOverwrites(t!))
            {
                if (!fromTable.TryGetValue(pattern, out var rows)) fromTable[pattern] = rows = new();
                rows.Add(row);
            }

        // Patterns are added before spectrum cases, so dto.Loads lists the seismic entries first,
        // each group in the API's name order.
        ReadSeismicPatterns(dto, fromTable);
        ReadSpectrumCases(dto, fromTable);

        // Loads holds both kinds, so this note appears only when neither reader added anything.
        if (dto.Loads.Count == 0)
            dto.Notes.Add("No seismic load pattern or response spectrum case in the model.");
        return dto;
    }

    /// <summary>The stories above the base, ordered top first by elevation; stories of equal elevation keep the model's order.</summary>
    private List<string> StoriesTopFirst(List<string> notes)
    {
        int n = 0; string[] names = [];
        try
        {
            // A nonzero return is treated as an empty list with no note; only a thrown exception
            // is reported.
            if (model.Story.GetNameList(ref n, ref names) != 0 || names is null) names = [];
        }
        catch (Exception x)
        {
            notes.Add($"The stories couldn't be listed (Story.GetNameList: {x.GetBaseException().Message}).");
            return new List<string>();
        }
        var stories = new List<(string Name, double Elevation)>();
        foreach (var name in names)
        {
            // The story named Base, in any case, is skipped along with blank names.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("Base", StringComparison.OrdinalIgnoreCase)) continue;
            double elevation = 0;
            // An elevation that can't be read stays 0, so that story sorts as if it stood at zero.
            try { model.Story.GetElevation(name, ref elevation); } catch { }
            stories.Add((name, elevation));
        }
        // The original index breaks ties: stories at 3.0, 6.0 and 6.0, listed as A, B and C, come
        // out as B, C, A.
        return stories.Select((s, i) => (s.Name, s.Elevation, Index: i))
            .OrderByDescending(s => s.Elevation).ThenBy(s => s.Index).Select(s => s.Name).ToList();
    }

    /// <summary>
    /// Blank, None and Disconnect, in any case, are the names that don't count as a diaphragm.
    /// </summary>
    private static bool IsDiaphragm(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Equals("None", StringComparison.OrdinalIgnoreCase)
                                         && !name.Equals("Disconnect", StringComparison.OrdinalIgnoreCase);

    /// <summary>The model's diaphragms per story: each one's extent and whether it's semirigid. A diaphragm is taken from
    /// a FLOOR (an area object) or from a POINT (cPointObj.GetDiaphragm), so both are read; the extent is the bounding box
    /// of the diaphragm's points.</summary>
    private void ReadDiaphragms(DiaphragmsDto dto)
    {
        // Both caches live across all stories, so each point and each diaphragm is queried at most
        // once per call; a failed read is cached as null and not retried.
        var xy = new Dictionary<string, (double X, double Y)?>(StringComparer.Ordinal);
        var semi = new Dictionary<string, bool?>(StringComparer.Ordinal);
        (double X, double Y)? Coords(string point)
        {
            if (xy.TryGetValue(point, out var cached)) return cached;
            double x = 0, y = 0, z = 0;
            try { xy[point] = model.PointObj.GetCoordCartesian(point, ref x, ref y, ref z) == 0 ? (x, y) : null; }
            catch { xy[point] = null; }
            return xy[point];
        }
        bool? Semi(string d)
        {
            if (semi.TryGetValue(d, out var cached)) return cached;
            bool s = false;
            try { semi[d] = model.Diaphragm.GetDiaphragm(d, ref s) == 0 ? s : null; }
            catch { semi[d] = null; }
            return semi[d];
        }
        foreach (var story in dto.Stories)
        {
            var found = new Dictionary<string, (DiaphragmDto D, HashSet<string> Points)>(StringComparer.Ordinal);
            void Add(string diaphragm, string point)
            {
                if (!found.TryGetValue(diaphragm, out var entry))
                    found[diaphragm] = entry = (new DiaphragmDto { Story = story, Name = diaphragm, XMin = double.MaxValue, YMin = double.MaxValue, XMax = double.MinValue, YMax = double.MinValue }, new(StringComparer.Ordinal));
                // A point already seen for this diaphragm is skipped, so a point shared by several
                // floors counts once. A point whose coordinates can't be read is still marked as
                // seen, but it neither widens the box nor adds to the count.
                if (!entry.Points.Add(point) || Coords(point) is not { } c) return;
                entry.D.XMin = Math.Min(entry.D.XMin, c.X); entry.D.XMax = Math.Max(entry.D.XMax, c.X);
                entry.D.YMin = Math.Min(entry.D.YMin, c.Y); entry.D.YMax = Math.Max(entry.D.YMax, c.Y);
                entry.D.Points++;
            }
            // Counts thrown exceptions only; a call returning nonzero skips its object without
            // counting it.
            var unreadable = 0;
            int nArea = 0; string[] areaNames = [];
            try
            {
                if (model.AreaObj.GetNameListOnStory(story, ref nArea, ref areaNames) != 0 || areaNames is null) areaNames = [];
            }
            catch { areaNames = []; unreadable++; }
            foreach (var area in areaNames)
            {
                string d = "";
                // A floor whose diaphragm can't be read is skipped, but its points may still join
                // a diaphragm through their own assignment below.
                try { if (model.AreaObj.GetDiaphragm(area, ref d) != 0) continue; }
                catch { unreadable++; continue; }
                if (!IsDiaphragm(d)) continue;
                int np = 0; string[] pts = [];
                try { if (model.AreaObj.GetPoints(area, ref np, ref pts) != 0 || pts is null) continue; }
                catch { unreadable++; continue; }
                foreach (var p in pts) if (!string.IsNullOrWhiteSpace(p)) Add(d, p);
            }
            // A point's own diaphragm, where one is assigned to the point itself.
            int nPt = 0; string[] ptNames = [];
            try
            {
                if (model.PointObj.GetNameListOnStory(story, ref nPt, ref ptNames) != 0 || ptNames is null) ptNames = [];
            }
            catch { ptNames = []; unreadable++; }
            foreach (var p in ptNames)
            {
                eDiaphragmOption option = eDiaphragmOption.Disconnect;
                string name = "";
                try { if (model.PointObj.GetDiaphragm(p, ref option, ref name) != 0) continue; }
                catch { unreadable++; continue; }
                // Only points set to a defined diaphragm with a real name count; Disconnect and
                // every other option leave the point out.
                if (option == eDiaphragmOption.DefinedDiaphragm && IsDiaphragm(name)) Add(name, p);
            }
            // Each story's diaphragms are added in ordinal name order, and only those with at
            // least one located point, so the output runs stories top first and then names.
            foreach (var kv in found.OrderBy(f => f.Key, StringComparer.Ordinal))
                if (kv.Value.D.Points > 0)
                {
                    // Null when the diaphragm's record can't be read, so the caller can tell
                    // unknown from rigid.
                    kv.Value.D.SemiRigid = Semi(kv.Key);
                    dto.Diaphragms.Add(kv.Value.D);
                }
            if (unreadable > 0)
                dto.Notes.Add($"Story {story}: {unreadable} object{(unreadable == 1 ? "" : "s")} couldn't be read for their diaphragm or points, and are left out of the diaphragms' extents.");
        }
    }

    /// <summary>The seismic load patterns: the eccentricity ratio and direction from each one's Auto Seismic record, and
    /// its diaphragm overwrites.</summary>
    private void ReadSeismicPatterns(DiaphragmsDto dto, Dictionary<string, List<EccentricityOverrideDto>> fromTable)
    {
        int n = 0; string[] names = [];
        try
        {
            if (model.LoadPatterns.GetNameList(ref n, ref names) != 0 || names is null) names = [];
        }
        catch (Exception x)
        {
            dto.Notes.Add($"The load patterns couldn't be listed (LoadPatterns.GetNameList: {x.GetBaseException().Message}).");
            return;
        }
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            eLoadPatternType type = eLoadPatternType.Dead;
            // Only Quake patterns are kept; a pattern whose type can't be read is dropped without
            // a note.
            try { if (model.LoadPatterns.GetLoadType(name, ref type) != 0 || type != eLoadPatternType.Quake) continue; }
            catch { continue; }

            var entry = new LateralLoadDto { Name = name, Kind = "seismic" };
            string code = "";
            try { model.LoadPatterns.GetAutoSeismicCode(name, ref code); } catch { }
            entry.Code = code ?? "";
            // A pattern with no code gets no ratio and no note, while one whose code has no
            // readable record gets a note.
            var auto = AutoRead(name, entry.Code);
            if (auto is not null) (entry.Ratio, entry.Dir, entry.Eccentric) = (auto.Value.Eccentricity, auto.Value.Dir, auto.Value.NonDirectional);
            else if (entry.Code.Length > 0)
                dto.Notes.Add($"{name}: its {entry.Code} settings couldn't be read through the API, so its eccentricity ratio isn't known.");
            // Table rows take precedence; the API's overrides are asked for only when a load
            // appears in neither overwrite table.
            entry.Overrides = fromTable.TryGetValue(name, out var rows) ? rows : ApiOverrides(name, spectrum: false);
            dto.Loads.Add(entry);
        }
    }

    /// <summary>The response spectrum cases: their eccentricity ratio, direction and diaphragm overwrites.</summary>
    private void ReadSpectrumCases(DiaphragmsDto dto, Dictionary<string, List<EccentricityOverrideDto>> fromTable)
    {
        int n = 0; string[] names = [];
        // A failed listing leaves no spectrum cases and adds no note.
        try { if (model.LoadCases.GetNameList(ref n, ref names, eLoadCaseType.ResponseSpectrum) != 0 || names is null) names = []; } catch { names = []; }
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var entry = new LateralLoadDto { Name = name, Kind = "spectrum" };
            double ratio = 0;
            // Ratio is set only on a zero return; otherwise it keeps the DTO's own value.
            try { if (model.LoadCases.ResponseSpectrum.GetEccentricity(name, ref ratio) == 0) entry.Ratio = ratio; } catch { }
            entry.Dir = SpectrumDir(name);
            entry.Overrides = fromTable.TryGetValue(name, out var rows) ? rows : ApiOverrides(name, spectrum: true);
            dto.Loads.Add(entry);
        }
    }

    /// <summary>A response spectrum case's direction from its loads: X when every load that counts is U1 at 0/180° or U2
    /// at 90°, Y for the transposed, and "" when they mix, a load is in another direction, or none counts. U3 loads are
    /// left aside.</summary>
    private string SpectrumDir(string name)
    {
        int n = 0; string[] dir = [], func = [], csys = [];
        double[] sf = [], ang = [];
        try
        {
            if (model.LoadCases.ResponseSpectrum.GetLoads(name, ref n, ref dir, ref func, ref sf, ref csys, ref ang) != 0 || dir is null) return "";
        }
        catch { return ""; }
        var kinds = new HashSet<string>();
        for (var j = 0; j < dir.Length; j++)
        {
            // A load of scale factor 0 adds nothing.
            if (j < sf.Length && sf[j] == 0) continue;
            // Angles fold into the range 0 to 180: -270 gives 270 % 180 = 90, so U1 at -270°
            // counts as Y.
            var a = j < ang.Length ? Math.Abs(ang[j]) % 180 : 0;
            // The check against 180 catches values that land just under 180 after the fold, such
            // as 179.9999999.
            var horizontal = a < 1e-6 || Math.Abs(a - 180) < 1e-6;
            var vertical = Math.Abs(a - 90) < 1e-6;
            var d = (dir[j] ?? "").Trim().ToUpperInvariant();
            // For example, U1 at 0° and U2 at 90° both add X, giving X. U1 at 0° with U2 at 0°
            // adds X and Y, giving "". U1 at 45° returns "" at once.
            if (d == "U1" && horizontal || d == "U2" && vertical) kinds.Add("X");
            else if (d == "U2" && horizontal || d == "U1" && vertical) kinds.Add("Y");
            else if (d != "U3") return "";
        }
        // With no counted load (all U3, or all of scale 0) the set stays empty and the result is
        // "".
        return kinds.Count == 1 ? kinds.First() : "";
    }

    /// <summary>The API's own record of a load's per-diaphragm eccentricity overrides (<c>GetDiaphragmEccentricityOverride</c>),
    /// for the loads no overwrite table listed. Empty when the model has none, or the API call fails.</summary>
    private List<EccentricityOverrideDto> ApiOverrides(string name, bool spectrum)
    {
        int n = 0; string[] d = [];
        double[] ecc = [];
        try
        {
            // The getter is chosen by kind; both fill parallel arrays of diaphragm names and
            // eccentricities.
            var ret = spectrum
                ? model.LoadCases.ResponseSpectrum.GetDiaphragmEccentricityOverride(name, ref n, ref d, ref ecc)
                : model.LoadPatterns.AutoSeismic.GetDiaphragmEccentricityOverride(name, ref n, ref d, ref ecc);
            if (ret != 0 || d is null || ecc is null) return new List<EccentricityOverrideDto>();
        }
        catch { return new List<EccentricityOverrideDto>(); }
        // The API's record carries no story, so none is set here; a name past the end of the
        // eccentricity array gets 0.
        return d.Select((dia, i) => new EccentricityOverrideDto { Diaphragm = dia ?? "", Eccentricity = i < ecc.Length ? ecc[i] : 0 }).ToList();
    }

    /// <summary>
    /// Keeps letters and digits in upper case, so a code such as "AB 12-3" becomes AB123 and can be
    /// compared with method names that have no punctuation.
    /// </summary>
    private static string Letters(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>The method pair of cAutoSeismic that reads and writes the Auto Seismic record for <paramref name="code"/> —
    /// matched by the code's letters and digits against the method names, with an <c>Eccen</c> parameter; where a code has
    /// numbered pages (<c>Get…_n</c>), the highest page is taken.</summary>
    internal static (MethodInfo Get, MethodInfo Set)? AutoMethods(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var letters = Letters(code);
        var all = typeof(cAutoSeismic).GetMethods();
        (MethodInfo Get, MethodInfo Set, int Page)? best = null;
        foreach (var m in all.Where(m => m.Name.StartsWith("Get", StringComparison.Ordinal)))
        {
            var rest = m.Name[3..];
            var page = 0;
            // A name ending in an underscore and one or two digits is a page: the rest XY12_2
            // splits into XY12 and page 2.
            var split = Regex.Match(rest, @"^(.*)_(\d{1,2})$");
            // An exact letters match is tried first and takes page 0; the page split is used only
            // when that match fails.
            var match = Letters(rest) == letters;
            if (!match && split.Success && Letters(split.Groups[1].Value) == letters)
            {
                match = true;
                page = int.Parse(split.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            // A getter with no Eccen parameter can't yield a ratio, so it is passed over.
            if (!match || !m.GetParameters().Any(p => p.Name == "Eccen")) continue;
            // The setter must share the getter's exact suffix, page included, so the Get and Set
            // of a pair always work on the same page.
            var setter = all.FirstOrDefault(s => s.Name == "Set" + rest);
            if (setter is null) continue;
            // Only a strictly higher page replaces the best, so among equal pages the first getter
            // found is kept.
            if (best is null || page > best.Value.Page) best = (m, setter, page);
        }
        return best is { } b ? (b.Get, b.Set) : null;
    }

    /// <summary>Every field of <paramref name="pattern"/>'s Auto Seismic record, by parameter name.</summary>
    private Dictionary<string, object?>? AutoGet(MethodInfo get, string pattern)
    {
        var p = get.GetParameters();
        var a = new object?[p.Length];
        for (var i = 0; i < p.Length; i++)
        {
            // The first parameter gets the pattern name. Every other one gets an empty placeholder
            // of its type, which the by-ref call fills in.
            if (i == 0) { a[i] = pattern; continue; }
            var t = p[i].ParameterType.IsByRef ? p[i].ParameterType.GetElementType()! : p[i].ParameterType;
            a[i] = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType()!, 0) :
                   t.IsValueType ? Activator.CreateInstance(t) : null;
        }
        // Invoke copies by-ref outputs back into a; a return value that isn't an int is taken as
        // success.
        try { if (get.Invoke(model.LoadPatterns.AutoSeismic, a) is int ret && ret != 0) return null; }
        catch { return null; }
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Keyed by parameter name without case, which is how AutoRead and AutoWrite look the
        // values up.
        for (var i = 0; i < p.Length; i++) if (p[i].Name is { } name) fields[name] = a[i];
        return fields;
    }

    /// <summary>The eccentricity ratio and the direction read out of <paramref name="pattern"/>'s Auto Seismic record.</summary>
    internal (double Eccentricity, string Dir, bool? NonDirectional)? AutoRead(string pattern, string code)
    {
        var methods = AutoMethods(code);
        if (methods is null || AutoGet(methods.Value.Get, pattern) is not { } fields) return null;
        if (fields.GetValueOrDefault("Eccen") is not double ratio) return null;
        var dir = "";
        bool? nonDirectional = null;
        // DirFlag values 1 to 3 mean X and 4 to 6 mean Y, and 1 and 4 are the only values not
        // marked as eccentric, so flag 5 gives Y and true. Any other value falls through to the
        // nDir check.
        if (fields.GetValueOrDefault("DirFlag") is int flag && flag is >= 1 and <= 6)
        {
            dir = flag <= 3 ? "X" : "Y";
            nonDirectional = flag is 2 or 3 or 5 or 6;
        }
        else if (fields.GetValueOrDefault("nDir") is bool[] nd && nd.Length >= 6)
        {
            // Without a usable DirFlag, a six-flag nDir array is read in the same layout: indices
            // 0 to 2 are X and 3 to 5 are Y. Flags on both sides give "", and any of indices 1, 2,
            // 4 or 5 marks the pattern eccentric.
            var plusX = nd[0] || nd[1] || nd[2];
            var plusY = nd[3] || nd[4] || nd[5];
            dir = plusX && !plusY ? "X" : plusY && !plusX ? "Y" : "";
            nonDirectional = nd[1] || nd[2] || nd[4] || nd[5];
        }
        return (ratio, dir, nonDirectional);
    }

    /// <summary>Sets the eccentricity ratio through the record's own getter and setter — the whole record read and handed
    /// back unchanged but for the ratio.</summary>
    private bool AutoWrite(string pattern, string code, double ratio, out string why)
    {
        why = "";
        var methods = AutoMethods(code);
        if (methods is null) { why = $"this API has no Get/Set for {code}"; return false; }
        if (AutoGet(methods.Value.Get, pattern) is not { } fields) { why = $"{methods.Value.Get.Name} failed"; return false; }
        var p = methods.Value.Set.GetParameters();
        var a = new object?[p.Length];
        // Every Set parameter after the first must be filled: Eccen from the request and the rest
        // from the getter's values by name, so the record is written back intact. A parameter the
        // getter didn't return stops the write before anything is invoked.
        for (var i = 0; i < p.Length; i++)
        {
            var name = p[i].Name ?? "";
            if (i == 0) a[i] = pattern;
            else if (name == "Eccen") a[i] = ratio;
            else if (fields.TryGetValue(name, out var kept)) a[i] = kept;
            else { why = $"{methods.Value.Set.Name}'s {name} isn't among {methods.Value.Get.Name}'s values"; return false; }
        }
        try { if (methods.Value.Set.Invoke(model.LoadPatterns.AutoSeismic, a) is int ret && ret != 0) { why = $"{methods.Value.Set.Name} returned {ret}"; return false; } }
        catch (Exception x) { why = $"{methods.Value.Set.Name}: {x.GetBaseException().Message}"; return false; }
        // On success, why holds the Get/Set pair used, which Write reports in the load's How text.
        why = $"{methods.Value.Get.Name}/{methods.Value.Set.Name}";
        return true;
    }

    /// <summary>The tables the model exposes, each by its key and name.</summary>
    private (string Table, string Title)[] AllTables()
    {
        try
        {
            int n = 0; string[] keys = [], names = [];
            int[] groups = [];
            bool[] selected = [];
            // Titles are paired with keys by index, and a missing or null title becomes ""; any
            // failure returns an empty array without a note.
            if (model.DatabaseTables.GetAllTables(ref n, ref keys, ref names, ref groups, ref selected) == 0 && keys is not null)
                return keys.Select((k, i) => (k ?? "", names is not null && i < names.Length ? names[i] ?? "" : "")).ToArray();
        }
        catch { }
        return Array.Empty<(string, string)>();
    }

    /// <summary>The field keys of a table.</summary>
    private string[] FieldKeys(string table)
    {
        try
        {
            int n = 0, fields = 0;
            string[] keys = [], names = [], descs = [], typeNames = [];
            bool[] importable = [];
            if (model.DatabaseTables.GetAllFieldsInTable(table, ref n, ref fields, ref keys, ref names, ref descs, ref typeNames, ref importable) == 0 && keys is not null)
                return keys.Where(k => !string.IsNullOrWhiteSpace(k)).ToArray();
        }
        catch { }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Like Letters but in lower case, for matching table fields against fixed lower-case words.
    /// </summary>
    private static string Norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>The overwrite table of <paramref name="kind"/> ("seismic"/"spectrum"): a table whose key or name speaks of
    /// eccentricity overwrites, preferring one that names the kind over one that names neither, and whose fields name the
    /// load, the story, the diaphragm and the eccentricity.</summary>
    private OverwriteTable? FindOverwriteTable((string Table, string Title)[] tables, string kind)
    {
        OverwriteTable? best = null;
        var bestOrder = 0;
        foreach (var (table, title) in tables)
        {
            var text = (table + " " + title).ToLowerInvariant();
            if (!text.Contains("eccentric") || !(text.Contains("overwrite") || text.Contains("override"))) continue;
            var spectrum = text.Contains("spectrum") || text.Contains("load case");
            var seismic = text.Contains("seismic") || text.Contains("load pattern");
            // For kind spectrum, a table naming spectrum or load case scores 2, one naming neither
            // scores 1, and one naming only seismic scores 0, which can never beat the starting 0.
            // A table naming both kinds scores 2 for either kind.
            var order = kind == "spectrum" ? (spectrum ? 2 : seismic ? 0 : 1) : (seismic ? 2 : spectrum ? 0 : 1);
            // Only a strictly higher score replaces the current best, so the first usable table at
            // the top score wins and later ones aren't read for their fields.
            if (order <= bestOrder) continue;
            var fields = FieldKeys(table);
            // Exact normalized names are preferred; only when none is present is any field
            // mentioning pattern or case taken.
            var name = fields.FirstOrDefault(f => Norm(f) is "name" or "case" or "loadpattern" or "patternname" or "loadcase" or "casename" or "pattern")
                       ?? fields.FirstOrDefault(f => Norm(f).Contains("pattern") || Norm(f).Contains("case"));
            var story = fields.FirstOrDefault(f => Norm(f) == "story") ?? fields.FirstOrDefault(f => Norm(f).Contains("story"));
            var diaphragm = fields.FirstOrDefault(f => Norm(f).Contains("diaph"));
            // The eccentricity field must not mention ratio or diaph, so a length column is picked
            // over a ratio column or the diaphragm column.
            var ecc = fields.FirstOrDefault(f => Norm(f).Contains("ecc") && !Norm(f).Contains("ratio") && !Norm(f).Contains("diaph"));
            // A table missing any of the four fields is passed over, and the previous best and its
            // score stay in place.
            if (name is null || story is null || diaphragm is null || ecc is null) continue;
            best = new OverwriteTable(table, name, story, diaphragm, ecc);
            bestOrder = order;
        }
        return best;
    }

    /// <summary>A table for editing: its version, its fields and its rows, each row cut from the flat values by the number
    /// of fields, every cell as text — null when the API can't give it.</summary>
    private (int Version, string[] Fields, List<string[]> Rows)? ReadForEditing(string table)
    {
        int version = 0, n = 0;
        string[] fields = [], values = [];
        try { if (model.DatabaseTables.GetTableForEditingArray(table, "", ref version, ref fields, ref n, ref values) != 0) return null; }
        catch { return null; }
        fields ??= [];
        values ??= [];
        var rows = new List<string[]>();
        var stride = fields.Length;
        // Rows are cut one stride at a time until n rows are taken or the values run out: 4
        // fields, n = 3 and 10 values give two rows, and the partial third is dropped.
        if (stride > 0)
            for (var start = 0; start < n && (start + 1) * stride <= values.Length; start++)
                rows.Add(values.Skip(start * stride).Take(stride).Select(c => c ?? "").ToArray());
        return (version, fields, rows);
    }

    /// <summary>
    /// Case-insensitive; it returns -1 when the field is absent, which callers check before
    /// indexing.
    /// </summary>
    private static int Index(string[] fields, string field) => Array.FindIndex(fields, f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase));

    private static double? Number(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>The overwrite rows of <paramref name="t"/>, each with the load it belongs to; a row whose eccentricity
    /// isn't a number is skipped.</summary>
    private List<(string Pattern, EccentricityOverrideDto Row)> ReadOverwrites(OverwriteTable t)
    {
        var rows = new List<(string, EccentricityOverrideDto)>();
        // When the table can't be read there are no rows, so every load falls back to
        // ApiOverrides.
        if (ReadForEditing(t.Key) is not var (_, fields, data)) return rows;
        var iName = Index(fields, t.NameField);
        var iStory = Index(fields, t.StoryField);
        var iDia = Index(fields, t.DiaphragmField);
        var iEcc = Index(fields, t.EccField);
        if (iName < 0 || iStory < 0 || iDia < 0 || iEcc < 0 || fields.Length == 0) return rows;
        foreach (var row in data)
        {
            // Number parses with the invariant culture, so a cell such as 0,5 or a blank isn't a
            // number and its row is skipped.
            if (Number(row[iEcc]) is not { } e) continue;
            rows.Add((row[iName], new EccentricityOverrideDto { Story = row[iStory], Diaphragm = row[iDia], Eccentricity = e }));
        }
        return rows;
    }

    /// <summary>Replaces <paramref name="table"/>'s content with <paramref name="rows"/> and applies it to the model: null
    /// when it took, else why not. The edit is cancelled when the table couldn't be set.</summary>
    private string? Apply(string table, int version, string[] fields, List<string[]> rows)
    {
        // The rows are flattened in order, so each row needs exactly one cell per field for the
        // values to line up with the fields.
        var values = rows.SelectMany(r => r).ToArray();
        try
        {
            var set = model.DatabaseTables.SetTableForEditingArray(table, ref version, ref fields, rows.Count, ref values);
            if (set != 0)
            {
                try { model.DatabaseTables.CancelTableEditing(); } catch { }
                return $"SetTableForEditingArray returned {set}";
            }
            int fatal = 0, errors = 0, warnings = 0, info = 0;
            string log = "";
            set = model.DatabaseTables.ApplyEditedTables(true, ref fatal, ref errors, ref warnings, ref info, ref log);
            // A nonzero return or any fatal or error count is a rejection; warnings alone still
            // count as taken.
            if (set != 0 || fatal > 0 || errors > 0)
            {
                // The reason given is the log's first four non-blank lines, trimmed and joined by
                // spaces.
                var reason = string.Join(" ", (log ?? "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Take(4));
                return $"ETABS didn't take it ({fatal} fatal, {errors} errors){(reason.Length > 0 ? ": " + reason : "")}";
            }
            return null;
        }
        catch (Exception x)
        {
            try { model.DatabaseTables.CancelTableEditing(); } catch { }
            return x.GetBaseException().Message;
        }
    }

    // ---------------------------------------------------------------- writing

    /// <summary>Sets the load patterns' and response spectrum cases' eccentricity ratios and diaphragm overwrites, the
    /// overwrites' lengths converted from the request's unit to the model's. Confirms first.</summary>
    public EccentricityResultDto Write(EccentricityWriteDto req, string? origin, Func<string, bool> confirm)
    {
        // Blank-named loads are dropped before validation rather than rejected.
        var loads = (req.Loads ?? new()).Where(l => !string.IsNullOrWhiteSpace(l.Name)).ToList();
        if (loads.Count == 0) throw new ArgumentException("Name a load pattern or response spectrum case to write to.");
        // Names are compared without case, as the results below key them.
        var twice = loads.GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (twice != null) throw new ArgumentException($"{twice.Key} is named twice.");
        foreach (var l in loads)
        {
            if (l.Kind is not ("seismic" or "spectrum")) throw new ArgumentException($"{l.Name}: kind must be \"seismic\" or \"spectrum\".");
            // The ratio must be above 0 and at most 0.5: 0.05 passes, while 0 and 0.6 throw, and
            // NaN throws because both comparisons fail. A null ratio leaves the load's ratio
            // unchanged.
            if (l.Ratio is { } r && !(r > 0 && r <= 0.5)) throw new ArgumentException($"{l.Name}: an eccentricity ratio of {r} is outside 0 to 0.5.");
            // Overrides is filled in on the request itself, so the code below can read Count
            // without null checks.
            l.Overrides ??= new();
            foreach (var o in l.Overrides)
            {
                if (string.IsNullOrWhiteSpace(o.Story) || string.IsNullOrWhiteSpace(o.Diaphragm))
                    throw new ArgumentException($"{l.Name}: each overwrite needs its story and diaphragm.");
                // The negated comparison rejects NaN as well as negative values; 0 is allowed.
                if (!(o.Eccentricity >= 0) || double.IsInfinity(o.Eccentricity)) throw new ArgumentException($"{l.Name}: an overwrite of {o.Eccentricity} at {o.Story} isn't a length.");
            }
        }

        var (_, presentLength) = UnitConversion.LabelsFor((int)model.GetPresentUnits());
        double toModel = 1;
        // A unit is required only when some load carries overwrites; ratios alone need no
        // conversion and leave toModel at 1.
        if (loads.Any(l => l.Overrides.Count > 0))
        {
            var ftFrom = UnitConversion.LengthToFtFromLabel(req.Length ?? "")
                         ?? throw new ArgumentException($"The overwrites' length unit \"{req.Length}\" isn't one the bridge knows (m, mm, cm, ft, in).");
            // toModel is the request unit's factor divided by the model unit's: if the request's
            // factor is twice the model's, an overwrite of 0.5 becomes 1.0 in the model.
            toModel = ftFrom / UnitConversion.LengthToFtFromLabel(presentLength).Value;
        }

        var asker = string.IsNullOrWhiteSpace(origin) ? "A web page" : origin;
        var prompt = $"{asker} asks to write the accidental eccentricity into the model open in ETABS:\n\n" +
                     string.Join("\n", loads.Select(l =>
                     {
                         var parts = new List<string>();
                         if (l.Ratio is { } r) parts.Add($"eccentricity ratio {r:0.####}");
                         // The lengths shown in the prompt are already converted to model units.
                         if (l.Overrides.Count > 0) parts.Add($"{l.Overrides.Count} diaphragm overwrite{(l.Overrides.Count == 1 ? "" : "s")}, {l.Overrides.Min(o => o.Eccentricity * toModel):0.###} to {l.Overrides.Max(o => o.Eccentricity * toModel):0.###} {presentLength}");
                         return $"  {l.Name} ({(l.Kind == "spectrum" ? "response spectrum case" : "seismic load pattern")}): {(parts.Count > 0 ? string.Join("; ", parts) : "nothing")}";
                     })) +
                     "\n\nThe overwrites replace those the load already has. ETABS unlocks the model to change it, which deletes its analysis results: run the analysis again afterwards.\n\nWrite it?";

        var result = new EccentricityResultDto();
        // Nothing in the model is touched before this confirmation; a refusal returns Cancelled
        // with nothing written.
        if (!confirm(prompt))
        {
            result.Cancelled = true;
            result.Notes.Add("Declined in the bridge window: nothing was written.");
            return result;
        }
        // Unlocking comes before any write. If it throws, the writes still run and any failures
        // they meet become notes of their own.
        try { if (model.GetModelIsLocked()) model.SetModelIsLocked(false); }
        catch (Exception x) { result.Notes.Add("The model couldn't be unlocked (" + x.GetBaseException().Message + "); the writes below may fail."); }

        // The table list is read once, after unlocking, and is shared by the ratio fallback and
        // both overwrite kinds.
        var tables = AllTables();
        // Names are keyed without case; each is named once, as checked before asking.
        var written = loads.ToDictionary(l => l.Name, l => new EccentricityWrittenDto { Name = l.Name, OverridesAsked = l.Overrides.Count }, StringComparer.OrdinalIgnoreCase);
        // The routes taken for each load, joined into its How text at the end.
        var how = loads.ToDictionary(l => l.Name, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);

        // The ratios first: a response spectrum case's by ResponseSpectrum.SetEccentricity; a seismic pattern's by its
        // Auto Seismic record written back whole, else by an editable auto seismic table that lists the pattern.
        foreach (var l in loads.Where(l => l.Ratio is not null))
        {
            var ratio = l.Ratio!.Value;
            if (l.Kind == "spectrum")
            {
                try
                {
                    // A nonzero return adds a note, but the read-back still runs, so Ratio reports
                    // what the case holds rather than what was asked.
                    var got = model.LoadCases.ResponseSpectrum.SetEccentricity(l.Name, ratio);
                    if (got != 0) result.Notes.Add($"{l.Name}: ResponseSpectrum.SetEccentricity returned {got}.");
                    var readBack = 0.0;
                    if (model.LoadCases.ResponseSpectrum.GetEccentricity(l.Name, ref readBack) == 0) written[l.Name].Ratio = readBack;
                    how[l.Name].Add("ratio by ResponseSpectrum.SetEccentricity");
                }
                catch (Exception x) { result.Notes.Add($"{l.Name}: its ratio couldn't be written ({x.GetBaseException().Message})."); }
                // Spectrum cases never reach the seismic routes below.
                continue;
            }
            // The pattern's seismic code picks its Auto Seismic record.
            string code = "";
            try { model.LoadPatterns.GetAutoSeismicCode(l.Name, ref code); } catch { }
            // AutoWrite is tried first, and RatioByTable only if it fails; when both fail, the
            // note carries both reasons. Either success reports the ratio read back through
            // AutoRead, and the table route falls back to the asked ratio when that read gives
            // nothing.
            if (AutoWrite(l.Name, code ?? "", ratio, out var apiWhy))
            {
                written[l.Name].Ratio = AutoRead(l.Name, code ?? "")?.Eccentricity;
                how[l.Name].Add($"ratio by {apiWhy}");
            }
            else if (RatioByTable(tables, l.Name, ratio, out var tableWhy)) { written[l.Name].Ratio = AutoRead(l.Name, code ?? "")?.Eccentricity ?? ratio; how[l.Name].Add("ratio by the table " + tableWhy); }
            else result.Notes.Add($"{l.Name}: its ratio wasn't written — {apiWhy}; {tableWhy}. Set it in Define ▸ Load Patterns ▸ Modify Lateral Load.");
        }

        // The overwrites, per kind in one edit of its table: the loads' old rows replaced by the ones asked, every other
        // load's rows handed back unchanged.
        foreach (var kind in new[] { "seismic", "spectrum" })
        {
            // Loads that carry only a ratio are left out, so their existing overwrite rows are
            // untouched.
            var group = loads.Where(l => l.Kind == kind && l.Overrides.Count > 0).ToList();
            if (group.Count == 0) continue;
            var overwrites = FindOverwriteTable(tables, kind);
            if (overwrites is null)
            {
                result.Notes.Add($"This ETABS has no editable table of diaphragm eccentricity overwrites for " +
                                 $"{(kind == "spectrum" ? "response spectrum cases" : "seismic load patterns")}, so the lengths " +
                                 $"weren't written: type them in {(kind == "spectrum" ? "the case's Diaphragm Eccentricity ▸ Overwrite" : "Define ▸ Load Patterns ▸ Modify Lateral Load ▸ Overwrite Eccentricities")}.");
                continue;
            }
            if (ReadForEditing(overwrites.Key) is not var (version, fields, existing))
            {
                result.Notes.Add($"\"{overwrites.Key}\" couldn't be read for editing, so the lengths weren't written.");
                continue;
            }
            var iName = Index(fields, overwrites.NameField);
            var iStory = Index(fields, overwrites.StoryField);
            var iDia = Index(fields, overwrites.DiaphragmField);
            var iEcc = Index(fields, overwrites.EccField);
            if (fields.Length == 0 || iName < 0 || iStory < 0 || iDia < 0 || iEcc < 0)
            {
                result.Notes.Add($"\"{overwrites.Key}\" came back without its {overwrites.NameField}, {overwrites.StoryField}, {overwrites.DiaphragmField} and {overwrites.EccField} fields, " +
                                 "so the lengths weren't written.");
                continue;
            }
            var names = group.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every existing row of a load in this group is dropped, even rows for stories the
            // request doesn't mention, while rows of other loads are kept as they stand.
            var edited = existing.Where(r => !names.Contains(r[iName])).ToList();
            foreach (var l in group)
                foreach (var o in l.Overrides)
                {
                    // Cells other than the four known fields are left blank.
                    var row = Enumerable.Repeat("", fields.Length).ToArray();
                    row[iName] = l.Name; row[iStory] = o.Story; row[iDia] = o.Diaphragm;
                    // Round-trip format with the invariant culture keeps the full value and a
                    // period as the decimal point, which matches how ReadOverwrites parses it.
                    row[iEcc] = (o.Eccentricity * toModel).ToString("R", CultureInfo.InvariantCulture);
                    edited.Add(row);
                }
            // Kept rows and new rows are sent together as the table's whole content.
            var rejected = Apply(overwrites.Key, version, fields, edited);
            if (rejected is not null)
            {
                result.Notes.Add($"\"{overwrites.Key}\": {rejected}. The lengths weren't written.");
                continue;
            }
            // And it stayed: read back, load by load.
            var back = ReadOverwrites(overwrites);
            foreach (var l in group)
            {
                // An override counts as held when a row matches its load, story and diaphragm
                // without case, and its length is within 1e-6 times max(1, |value|): an expected
                // 2.5 allows 2.5e-6, and an expected 0.2 allows 1e-6.
                int held = l.Overrides.Count(o => back.Any(b => string.Equals(b.Pattern, l.Name, StringComparison.OrdinalIgnoreCase)
                                                                 && string.Equals(b.Row.Story, o.Story, StringComparison.OrdinalIgnoreCase)
                                                                 && string.Equals(b.Row.Diaphragm, o.Diaphragm, StringComparison.OrdinalIgnoreCase)
                                                                 && Math.Abs(b.Row.Eccentricity - o.Eccentricity * toModel) <= 1e-6 * Math.Max(1, Math.Abs(o.Eccentricity * toModel))));
                written[l.Name].OverridesWritten = held;
                how[l.Name].Add($"overwrites by the table \"{overwrites.Key}\"");
                if (held < l.Overrides.Count) result.Notes.Add($"{l.Name}: {held} of {l.Overrides.Count} overwrites read back as written — check them in ETABS.");
            }
        }

        // Results are listed in request order, each with its routes joined by semicolons; a load
        // with nothing written gets an empty How.
        foreach (var l in loads) { written[l.Name].How = string.Join("; ", how[l.Name]); result.Written.Add(written[l.Name]); }
        // The view refresh is best effort; a failure is ignored.
        try { model.View.RefreshView(0, false); } catch { }
        return result;
    }

    /// <summary>The last route for a seismic pattern's ratio: an editable auto seismic table that lists the pattern and
    /// has an eccentricity ratio field.</summary>
    private bool RatioByTable((string Table, string Title)[] tables, string pattern, double ratio, out string why)
    {
        why = "no editable auto seismic table lists it";
        foreach (var (table, title) in tables)
        {
            var text = (table + " " + title).ToLowerInvariant();
            // Overwrite tables are excluded, so only auto seismic tables whose rows are per
            // pattern are tried.
            if (!text.Contains("auto seismic") || text.Contains("overwrite") || text.Contains("override")) continue;
            if (ReadForEditing(table) is not var (version, fields, rows) || fields.Length == 0) continue;
            var iName = Array.FindIndex(fields, f => Norm(f) is "name" or "loadpattern" or "pattern");
            // Here the field must mention both ecc and ratio, the opposite of the length field
            // chosen for overwrite tables.
            var iEcc = Array.FindIndex(fields, f => Norm(f).Contains("ecc") && Norm(f).Contains("ratio"));
            if (iName < 0 || iEcc < 0) continue;
            // The row is matched without case; editing it changes the same array held in rows,
            // which Apply then sends whole.
            if (rows.FirstOrDefault(r => string.Equals(r[iName], pattern, StringComparison.OrdinalIgnoreCase)) is not { } row) continue;
            row[iEcc] = ratio.ToString("R", CultureInfo.InvariantCulture);
            // The first table that lists the pattern decides: a rejection there returns false
            // without trying later tables.
            if (Apply(table, version, fields, rows) is { } rejected) { why = $"\"{table}\": {rejected}"; return false; }
            why = $"\"{table}\""; return true;
        }
        return false;
    }

    /// <summary>
    /// Value equality on these five strings is what lets Distinct in GetDiaphragms merge a table
    /// found for both kinds.
    /// </summary>
    internal sealed record OverwriteTable(string Key, string NameField, string StoryField, string DiaphragmField, string EccField);
}
