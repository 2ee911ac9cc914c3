/*
 * Builds a ColumnDesignDto for the web page by walking every frame object in the model, keeping
 * those that are or may be concrete columns, and filling one row per column with steel, ratio,
 * combo, section geometry, f'c, plan position and axis angle. GetColumnDesign drives the work: it
 * reads units and stories first, then loops the frames, calling SectionSize, IsConcrete and Fc
 * through per-run caches so each section and material is read once. API outputs come back as
 * dictionaries that Pick resolves by output name or by position. Every failure becomes a counted
 * note rather than an exception, and the grid is added last in the same inch coordinates as the
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSiAPIv1;

namespace EtabsWebBridge
{
    /// <summary>Reads ETABS's concrete frame design of the columns into the JSON the page draws the columns from
    /// (/api/columndesign).
    ///
    /// For each frame it reads <c>DesignConcrete.GetSummaryResultsColumn</c> (PMMArea / PMMRatio as arrays — the
    /// governing one is taken from the largest), then the section size, re-read from the section's own geometry
    /// (<c>PropFrame.GetRectangle</c> / <c>GetCircle</c>, else its shape polygon — the name of the section is not its
    /// size), then where it stands (<c>FrameObj.GetPoints</c> / <c>PointObj.GetCoordCartesian</c>) and its local axes
    /// angle; the stories come from <c>Story.GetStories_2</c> and the plan grid from <see cref="FoundationModelReader"/>.
    ///
    /// When ETABS has no design results for a column, <see cref="ColumnDesignTable"/> reads its steel and combo
    /// from ETABS's own concrete-column design-summary table. Only what none of this can give is left out, and the
    /// notes say why.</summary>
    public sealed class ColumnDesignReader
    {
        private cSapModel model;
        /// <summary>
        /// Per-section cache for IsConcrete, keyed by section name with ordinal comparison; a null
        /// value means the material couldn't be told, and it is kept so the lookup isn't repeated
        /// for later frames of that section.
        /// </summary>
        private readonly Dictionary<string, bool?> concrete;

        /// <summary>
        /// Only stores the model and creates the empty cache; nothing is read until
        /// GetColumnDesign.
        /// </summary>
        public ColumnDesignReader(cSapModel sapModel)
        {
            model = sapModel;
            concrete = new Dictionary<string, bool?>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads in a fixed order: units, stories, the design object, the code, whether results
        /// exist, the frame list, each frame, then the notes and the grid. If the design object or
        /// the frame list can't be had, it returns at once with what it has, with no columns or
        /// grid.
        /// </summary>
        public ColumnDesignDto GetColumnDesign()
        {
            (double kip, _, double ft) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
            // Lengths are sent in inches and stresses in psi. If the factors for the present units
            // were 1 for both kip and ft, toIn would be 12 (1.5 ft becomes 18 in) and toPsi
            // 1000/144 ≈ 6.944, so 576 kip/ft² becomes 4000 psi.
            double toIn = ft * 12.0, toPsi = kip / (ft * ft) * 1_000 / (12.0 * 12.0); // kip/ft² -> psi
            ColumnDesignDto dto = new();
            // A failure here leaves Units at its default and adds no note.
            try { dto.Units = model.GetPresentUnits().ToString(); } catch { }
            // A story failure only adds a note; the columns are still read.
            try { dto.Stories = Stories(toIn, dto.Notes); }
            catch (Exception ex) { dto.Notes.Add("Couldn't read the stories (" + BridgeErrors.Describe(ex) + ") — the web page takes them from the columns at 10 ft."); }

            cDesignConcrete design;
            // Without the design object no column can be read, so a failure returns with only the
            // units and stories.
            try { design = model.DesignConcrete; }
            catch (Exception ex) { dto.Notes.Add("Couldn't reach ETABS's concrete frame design (SapModel.DesignConcrete): " + BridgeErrors.Describe(ex) + "."); return dto; }
            // A null result leaves Code as it was; otherwise the first string output is taken, or
            // an empty string when there is none.
            Dictionary<string, object>? gotCode = FoundationModelReader.Call(design, typeof(cDesignConcrete), "GetCode", new Dictionary<string, object>());
            if (gotCode != null) dto.Code = gotCode.Values.OfType<string>().FirstOrDefault() ?? "";

            // GetResultsAvailable, if ETABS has the method: a design that has not been run gives nothing below.
            System.Reflection.MethodInfo? avail = typeof(cDesignConcrete).GetMethod("GetResultsAvailable");
            // Only a parameterless method is invoked, and only a false answer adds the note.
            // Reading goes on either way, so the table fallback can still give steel, and any
            // failure of the reflection call is ignored.
            try { if (avail != null && avail.GetParameters().Length == 0 && avail.Invoke(design, Array.Empty<object>()) is bool b && !b) dto.Notes.Add("ETABS has no concrete frame design results — run Design ▸ Concrete Frame Design ▸ Start Design/Check, then read again."); }
            catch { }

            int count = 0;
            string[] names = Array.Empty<string>();
            // A non-zero return or a null array ends the read with no columns, since nothing below
            // can run without the names.
            try { if (model.FrameObj.GetNameList(ref count, ref names) != 0 || names == null) { dto.Notes.Add("Couldn't list the frame objects (FrameObj.GetNameList)."); return dto; } }
            catch (Exception ex) { dto.Notes.Add("Couldn't list the frame objects (FrameObj.GetNameList): " + BridgeErrors.Describe(ex) + "."); return dto; }

            // Section name to its size, so each section's geometry is read once however many
            // frames use it.
            Dictionary<string, Size> bySection = new(StringComparer.Ordinal);
            // Material name to f'c in psi, matched without regard to case; null entries record
            // materials whose f'c couldn't be read.
            Dictionary<string, double?> concreteFc = new(StringComparer.OrdinalIgnoreCase);
            // Counters behind the closing notes: frames that failed outright, had no orientation,
            // had no steel from either source, had no position, or took steel from the table.
            int nMissing = 0, nOrientation = 0, nError = 0, nPosition = 0, nFromTable = 0;
            ColumnDesignTable? table = null;       // read only when some column still has no design results from ETABS
            List<string> missing = new();
            Dictionary<string, string> shapeWhy = new(StringComparer.Ordinal);
            // Only the first message of each kind is kept for the notes.
            string? orientationError = null, firstError = null, positionError = null;
            List<string> errors = new();
            foreach (string frame in names)
            {
                // Blank names are skipped without a note.
                if (string.IsNullOrWhiteSpace(frame)) continue;
                // api names the step being run, so the catch at the end of the loop can say where
                // a frame failed.
                string api = "FrameObj.GetDesignOrientation";
                string label = "", storyName = "";
                try
                {
                    // A frame whose design orientation is not a column is skipped; when ETABS can't say, it is kept.
                    bool? column = null;
                    // column stays null when the call fails or throws; only a successful read can
                    // rule a frame out.
                    try { eFrameDesignOrientation orient = eFrameDesignOrientation.Null; if (model.FrameObj.GetDesignOrientation(frame, ref orient) == 0) column = orient == eFrameDesignOrientation.Column; }
                    catch (Exception ex) { nOrientation++; orientationError ??= BridgeErrors.Describe(ex); }
                    if (column == false) continue;

                    api = "DesignConcrete.GetSummaryResultsColumn";
                    Dictionary<string, object>? results = null;
                    try { results = FoundationModelReader.Call(design, typeof(cDesignConcrete), "GetSummaryResultsColumn", new Dictionary<string, object> { ["Name"] = frame }); }
                    catch (Exception ex) { firstError ??= BridgeErrors.Describe(ex); }
                    // When the outputs are not named, positions 0, 1 and 2 among the arrays of the
                    // matching type are used instead; see Pick.
                    int[] option = results == null ? Array.Empty<int>() : Ints(results, "MyOption", 0);
                    double[] area = results == null ? Array.Empty<double>() : Doubles(results, "PMMArea", 1);
                    double[] ratio = results == null ? Array.Empty<double>() : Doubles(results, "PMMRatio", 2);
                    // A frame counts as designed when either array has any entry, even if the
                    // other is empty.
                    bool designed = area.Length > 0 || ratio.Length > 0;
                    // A frame without results is kept only when ETABS said it is a column; one
                    // whose orientation couldn't be read is dropped here.
                    if (!designed && column != true) continue;

                    string[] combos = results == null ? Array.Empty<string>() : Strings(results, "PMMCombo", 1);
                    // When the outputs aren't named, errors come from the second-to-last string
                    // array and warnings from the last.
                    string[] errorSummary = results == null ? Array.Empty<string>() : Strings(results, "ErrorSummary", -2);
                    string[] warnings = results == null ? Array.Empty<string>() : Strings(results, "WarningSummary", -1);

                    api = "FrameObj.GetLabelFromName";
                    model.FrameObj.GetLabelFromName(frame, ref label, ref storyName);
                    // Guards against null strings coming back, which would break the row labels
                    // and the table lookup.
                    label ??= ""; storyName ??= "";

                    api = "DesignConcrete.GetDesignSection";
                    string prop = "";
                    Dictionary<string, object>? designSection = FoundationModelReader.Call(design, typeof(cDesignConcrete), "GetDesignSection", new Dictionary<string, object> { ["Name"] = frame });
                    // The PropName output is used when it is a string; otherwise the last string
                    // output stands in.
                    if (designSection != null) prop = designSection.TryGetValue("PropName", out var propName) && propName is string ps ? ps : designSection.Values.OfType<string>().LastOrDefault() ?? "";
                    // When the design section is blank or only repeats the frame name, the frame's
                    // assigned section is used.
                    if (string.IsNullOrWhiteSpace(prop) || prop == frame)
                    { api = "FrameObj.GetSection"; string f = "", auto = ""; if (model.FrameObj.GetSection(frame, ref f, ref auto) == 0) prop = f ?? ""; }
                    api = "the section " + prop;

                    // A frame with no design results of its own is left out when its section's material is known
                    // not to be concrete.
                    if (!designed && IsConcrete(prop) == false) continue;

                    // SectionSize's reason is stored only when non-empty, so shapeWhy holds only
                    // sections whose shape failed.
                    if (!bySection.TryGetValue(prop, out Size? dim))
                    { bySection[prop] = dim = SectionSize(prop, toIn, toPsi, concreteFc, out string reason); if (reason != "") shapeWhy[prop] = reason; }
                    // Steel is null when MyOption came back with entries and none equals 2, or
                    // when no area came back. Area is a squared length, so the factor is applied
                    // twice: 0.1 ft² with toIn 12 gives 14.4 in².
                    double? steel = option.Length > 0 && !option.Any(o => o == 2) ? null : area.Length == 0 ? null : area.Max() * toIn * toIn;
                    double? ratioMax = ratio.Length == 0 ? null : ratio.Max();
                    // The combo is the one at the index of the largest area: areas {2.1, 3.4, 2.8}
                    // give i = 1 and so combos[1]. With no areas, i is 0.
                    int i = area.Length > 0 ? Array.IndexOf(area, area.Max()) : 0;
                    string combo = i < combos.Length ? combos[i] ?? "" : "";

                    // Becomes the row's Designed flag: true when the API gave results, or when the
                    // table supplies them below.
                    bool fromTable = designed;
                    if (!designed)
                    {
                        // Then the design summary table: it gives the steel and the combo behind it.
                        api = "the Concrete Column Design Summary table";
                        // The table is read at most once per call, on the first column that needs
                        // it, and shared by all later ones.
                        table ??= ColumnDesignTable.Read(model, toIn);
                        ColumnDesignTable.Entry? t = table.Find(frame, storyName, label);
                        // An entry counts if it has steel or its Check flag is set; with Check
                        // set, the row is marked designed but carries no steel. Otherwise the
                        // column is listed as missing, yet it is still added with its shape and
                        // place.
                        if (t != null && (t.As != null || t.Check)) { fromTable = true; nFromTable++; steel = t.Check ? null : t.As; combo = t.Combo; }
                        else { nMissing++; missing.Add($"{label} at {storyName} ({prop})"); }
                    }

                    // A position failure doesn't drop the column: it is counted and the row is
                    // added with null coordinates and angle.
                    double? x = null, y = null, angle = null;
                    try
                    {
                        string pi = "", pj = "";
                        if (model.FrameObj.GetPoints(frame, ref pi, ref pj) == 0)
                        {
                            double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
                            bool ii = model.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global") == 0;
                            bool jj = model.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global") == 0;
                            // The lower end gives the plan position: with both ends read, the one
                            // with the smaller z wins (zi 10 and zj 0 use j); with only one end
                            // read, that one is used.
                            if (ii && (!jj || zi <= zj)) { x = xi * toIn; y = yi * toIn; }
                            else if (jj) { x = xj * toIn; y = yj * toIn; }
                        }
                        double ang = 0; bool mir = false;
                        // The angle is passed as ETABS gives it, with no unit factor; the mirror
                        // flag is read but not sent.
                        if (model.FrameObj.GetLocalAxes(frame, ref ang, ref mir) == 0) angle = ang;
                    }
                    catch (Exception ex) { nPosition++; positionError ??= BridgeErrors.Describe(ex); }

                    // Shape fields come from the shared Size, so all frames of one section carry
                    // the same geometry and f'c.
                    dto.Columns.Add(new ColumnDesignRowDto
                    {
                        Story = storyName,
                        Label = label,
                        UniqueName = frame,
                        Section = prop,
                        Shape = dim.Shape,
                        T3 = dim.T3,
                        T2 = dim.T2,
                        Pieces = dim.Pieces,
                        Diameter = dim.Diameter,
                        Fc = dim.Fc,
                        As = steel,
                        Ratio = ratioMax,
                        X = x,
                        Y = y,
                        Angle = angle,
                        Combo = combo,
                        Designed = fromTable,
                        Warnings = Distinct(warnings),
                        Errors = Distinct(errorSummary)
                    });
                }
                catch (Exception ex) { nError++; if (errors.Count < 5) errors.Add($"frame {frame}{(label != "" ? $" ({label} at {storyName})" : "")} at {api}: {BridgeErrors.Describe(ex)}"); }
            }

            // An ellipsis marks that more failures happened than are listed.
            if (nError > 0) dto.Notes.Add($"{nError} column(s) couldn't be read and are left out — ETABS answered with an error: {string.Join("; ", errors)}{(nError > errors.Count ? "; …" : "")}.");
            if (nOrientation > 0) dto.Notes.Add($"ETABS couldn't give the design orientation of {nOrientation} frame(s) (FrameObj.GetDesignOrientation: {orientationError}) — those with column design results are read as columns.");
            // At most eight missing columns are named.
            if (nMissing > 0) dto.Notes.Add($"No design results from ETABS for {nMissing} column(s): {string.Join(", ", missing.Take(8))}{(missing.Count > 8 ? ", …" : "")} — neither DesignConcrete.GetSummaryResultsColumn{(firstError != null ? " (" + firstError + ")" : "")} nor the design summary table{(table != null && table.Problem != "" ? " (" + table.Problem + ")" : "")} gives their steel. They come with their shape and place, no steel.");
            if (nFromTable > 0) dto.Notes.Add($"The steel of {nFromTable} column(s) is read from ETABS's \"{table?.Table}\" table: DesignConcrete.GetSummaryResultsColumn gave nothing for them.");
            // At most six sections with unreadable shapes are reported.
            foreach ((string section, string why) in shapeWhy.Take(6)) dto.Notes.Add($"The shape of section {section} couldn't be read: {why}.");
            if (nPosition > 0) dto.Notes.Add($"Couldn't read where {nPosition} column(s) stand (FrameObj.GetPoints / PointObj.GetCoordCartesian: {positionError}) — the page can't join them by position or draw them on the plan.");

            // The grid and the column positions share a coordinate system — the page draws them together.
            try { dto.Grids = new FoundationModelReader(model).GridLines(toIn, dto.Notes); }
            catch (Exception ex) { dto.Notes.Add("Couldn't read the grid (" + BridgeErrors.Describe(ex) + ") — the plan is drawn without it."); }
            return dto;
        }

        /// <summary>The stories but the base, tops first, for the page to cut the columns into stories and draw them
        /// one floor under the other. Story.GetStories_2 (or GetStories) gives the names, the elevations and the
        /// heights; when it gives none, the stories are read one by one (GetNameList / GetElevation / GetHeight).</summary>
        private List<ColumnDesignStoryDto> Stories(double toIn, List<string> notes)
        {
            // GetStories_2 is tried first; the first call that gives names, elevations and heights
            // wins and ends the loop.
            List<ColumnDesignStoryDto> stories = new();
            foreach (string api in new[] { "GetStories_2", "GetStories" })
            {
                Dictionary<string, object>? got = FoundationModelReader.Call(model.Story, typeof(cStory), api, new Dictionary<string, object>());
                if (got == null) continue;
                // Names are taken by output name, else from the first string array among the
                // outputs.
                string[]? names = (got.TryGetValue("StoryNames", out object? nObj) ? nObj as string[] : null) ?? got.Values.OfType<string[]>().FirstOrDefault();
                double[]? elevs = got.TryGetValue("StoryElevations", out object? eObj) ? eObj as double[] : null;
                double[]? heights = got.TryGetValue("StoryHeights", out object? hObj) ? hObj as double[] : null;
                if (names == null || elevs == null || heights == null || names.Length == 0) continue;
                // Only indices present in all three arrays make a story, so longer arrays are cut
                // to the shortest one.
                for (int i = 0; i < names.Length && i < elevs.Length; i++)
                    if (i < heights.Length) stories.Add(new ColumnDesignStoryDto { Name = names[i], Elevation = elevs[i] * toIn, Height = heights[i] * toIn });
                break;
            }
            if (stories.Count == 0) // Story.GetNameList + GetElevation + GetHeight, one story at a time
            {
                int count = 0;
                string[] names = Array.Empty<string>();
                if (model.Story.GetNameList(ref count, ref names) == 0 && names != null)
                    foreach (string name in names)
                    {
                        double elevation = 0, height = 0;
                        // A story that fails here is skipped silently; only an empty result gets a
                        // note below.
                        try { if (model.Story.GetElevation(name, ref elevation) == 0 && model.Story.GetHeight(name, ref height) == 0) stories.Add(new ColumnDesignStoryDto { Name = name, Elevation = elevation * toIn, Height = height * toIn }); }
                        catch { }
                    }
            }
            if (stories.Count == 0) notes.Add("Couldn't read the stories (Story.GetStories_2) — the web page takes them from the columns at 10 ft.");
            // The story named Base, in any letter case, is dropped and the rest are sorted highest
            // first: Base, Story1 at 12 ft and Story2 at 24 ft come back as Story2, then Story1.
            return new List<ColumnDesignStoryDto>(stories.Where(s => !string.Equals(s.Name, "Base", StringComparison.OrdinalIgnoreCase)).OrderByDescending(s => s.Elevation));
        }

        /// <summary>The size of a section, from its own geometry: a rectangle or a circle (PropFrame), else its shape
        /// polygon (SectionShapes). The concrete's f'c comes with it, when the section has one; why, when the shape
        /// couldn't be read.</summary>
        private Size SectionSize(string prop, double toIn, double toPsi, Dictionary<string, double?> fcByMaterial, out string why)
        {
            // why stays empty unless the polygon read below fills it.
            why = "";
            string fileName = "", mat = "", notes = "", guid = "";
            int color = 0;
            try
            {
                double t3 = 0, t2 = 0;
                // A rectangle is accepted only when both depths are positive; a failed or
                // zero-size read falls through to the circle, and any exception falls through to
                // the shape polygon.
                if (model.PropFrame.GetRectangle(prop, ref fileName, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                    return new Size(t3 * toIn, t2 * toIn, "rectangle", Fc(mat, toPsi, fcByMaterial));
                double t = 0;
                if (model.PropFrame.GetCircle(prop, ref fileName, ref mat, ref t, ref color, ref notes, ref guid) == 0 && t > 0)
                    return new Size(null, null, "circle", Fc(mat, toPsi, fcByMaterial), null, t * toIn);
            }
            catch { }
            var shape = SectionShapes.Read(model, prop, out why);
            // With no shape, the size is empty and no f'c is read, since there is no material to
            // read it from.
            if (shape == null) return new Size(null, null, "", null);
            List<double[][]>? pieces = null;
            if (shape.Pieces.Count > 0)
            {
                pieces = new List<double[][]>();
                // Each polygon point is scaled to inches and rounded to four decimals.
                pieces.AddRange(shape.Pieces.Select(piece => piece.Select(p => new[] { Math.Round(p[0] * toIn, 4), Math.Round(p[1] * toIn, 4) }).ToArray()));
            }
            // The material comes from the polygon read, so f'c is found the same way for every
            // kind of shape.
            return new Size(null, null, shape.Kind, Fc(shape.Material, toPsi, fcByMaterial),
                pieces, shape.Diameter == null ? null : shape.Diameter.Value * toIn);
        }

        /// <summary>Whether a section's material is concrete (PropFrame.GetMaterial / PropMaterial.GetTypeOAPI),
        /// cached: a frame ETABS has no design results for is a column only if it is one.</summary>
        private bool? IsConcrete(string prop)
        {
            // A cached null is returned too, so an unknown material is asked about only once per
            // section.
            if (concrete.TryGetValue(prop, out bool? known)) return known;
            bool? kind = null;
            try
            {
                string mat = "";
                eMatType type = eMatType.Concrete;
                int symType = 0;
                // kind stays null unless both the section's material and that material's type are
                // read.
                if (model.PropFrame.GetMaterial(prop, ref mat) == 0 && !string.IsNullOrWhiteSpace(mat)
                    && model.PropMaterial.GetTypeOAPI(mat, ref type, ref symType) == 0)
                    kind = type == eMatType.Concrete;
            }
            catch { }
            concrete[prop] = kind;
            return kind;
        }

        /// <summary>A material's f'c, in psi: from PropMaterial.GetOConcrete_1 (the value comes out in the project units).</summary>
        private double? Fc(string mat, double toPsi, Dictionary<string, double?> cache)
        {
            // Blank names return null without touching the cache.
            if (string.IsNullOrWhiteSpace(mat)) return null;
            if (cache.TryGetValue(mat, out double? known)) return known;
            double? fc = null;
            try
            {
                double f = 0, fcsFactor = 0, strainAtFc = 0, strainUltimate = 0, finalSlope = 0, frictionAngle = 0, dilatationalAngle = 0;
                bool lightweight = false;
                int ssType = 0, ssHysType = 0;
                // A read that fails or gives an f'c of zero or less leaves null, and that null is
                // cached like a real value.
                if (model.PropMaterial.GetOConcrete_1(mat, ref f, ref lightweight, ref fcsFactor, ref ssType, ref ssHysType,
                        ref strainAtFc, ref strainUltimate, ref finalSlope, ref frictionAngle, ref dilatationalAngle, 0) == 0 && f > 0)
                    fc = f * toPsi;
            }
            catch { }
            cache[mat] = fc;
            return fc;
        }

        /// <summary>Where an API table of results puts a result — by its name in the outputs the reference gives, else
        /// by position (-1 counting from the end) among the values that came back.</summary>
        private static T[] Pick<T>(Dictionary<string, object> r, string name, int index)
        {
            // A named output of the requested array type wins over any position.
            if (r.TryGetValue(name, out object? got) && got is T[] table) return table;
            List<T[]> candidates = r.Values.OfType<T[]>().ToList();
            // A negative index counts from the end: with three string arrays, -1 picks the third
            // and -2 the second; an index out of range gives an empty array.
            int i = index < 0 ? candidates.Count + index : index;
            return i < 0 || i >= candidates.Count ? Array.Empty<T>() : candidates[i];
        }
        private static int[] Ints(Dictionary<string, object> r, string name, int index) => Pick<int>(r, name, index);
        private static double[] Doubles(Dictionary<string, object> r, string name, int index) => Pick<double>(r, name, index);
        private static string[] Strings(Dictionary<string, object> r, string name, int index) => Pick<string>(r, name, index);

        /// <summary>
        /// Trims, drops blank and "No Message" entries, removes repeats and joins the rest with ";
        /// ": {"A ", "No Message", "A"} gives "A".
        /// </summary>
        private static string Distinct(string[] messages) =>
            string.Join("; ", messages.Where(m => !string.IsNullOrWhiteSpace(m) && !string.Equals(m.Trim(), "No Message", StringComparison.OrdinalIgnoreCase)).Select(m => m.Trim()).Distinct());

        /// <summary>
        /// T3 and T2 are set for rectangles, Diameter for circles and Pieces for polygons, all in
        /// inches; Fc is in psi.
        /// </summary>
        private sealed record Size(double? T3, double? T2, string Shape, double? Fc, List<double[][]>? Pieces = null, double? Diameter = null);
    }
}
