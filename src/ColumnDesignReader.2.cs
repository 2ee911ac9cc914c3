using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// The concrete frame design ETABS has stored for the columns — the resulting longitudinal
/// steel (PMMArea/As) and the D/C ratio per column, and where they stand. From
/// <c>DesignConcrete.GetSummaryResultsColumn</c>.
///
/// This reads the cSapModel it is handed and never opens a model or attaches itself.
///
/// The results are read from whatever design ETABS has last run; when ETABS says there are
/// none, a note says so.
/// </summary>
public sealed class ColumnDesignReader (cSapModel sapModel)
{
    /// <summary>The columns' design results, the stories and the grid, in inches and psi.</summary>
    public ColumnDesignDto GetColumnDesign ()
    {
        // Item1 converts force to kips and Item3 length to feet; psi is kip per square foot times
        // 1000 over 144, so 1 kip/ft² gives about 6.94 psi.
        var units = UnitConversion.FactorsFor ((int) sapModel.GetPresentUnits ());
        var toKip = units.Item1;
        var toFt = units.Item3;
        // Inches are feet times 12, so a factor of 1 ft per unit gives 12 in.
        var toIn = toFt * 12.0;
        var toPsi = toKip / (toFt * toFt) * 1000.0 / 144.0;

        var result = new ColumnDesignDto ();

        try
        {
            result.Units = sapModel.GetPresentUnits ().ToString ();
        }
        catch
        {
            // The unit name is only shown; the factors above are what the values use
        }

        try
        {
            // Story failures only add a note; the column read still goes on without them.
            result.Stories = Stories (toIn, result.Notes);
        }
        catch (Exception exception)
        {
            result.Notes.Add ($"Couldn't read the stories ({BridgeErrors.Describe (exception)}) — the web page takes them from the columns at 10 ft.");
        }

        cDesignConcrete design;
        try { design = sapModel.DesignConcrete; }
        catch (Exception exception)
        {
            result.Notes.Add ($"Couldn't reach ETABS's concrete frame design (SapModel.DesignConcrete): {BridgeErrors.Describe (exception)}.");
            return result;
        }

        // Which concrete design code the design (or check) ran — what the page says
        var code = FoundationModelReader.Call (design, typeof (cDesignConcrete), "GetCode", new Dictionary<string, object?> ());
        // GetCode's out list is read for its first string value, whatever its name; a null result
        // leaves Code unset.
        if (code != null)
            result.Code = code.Values.OfType<string> ().FirstOrDefault () ?? "";

        // None yet, and ETABS won't invent them: run Design ▸ Concrete Frame Design ▸ Start
        // Design/Check
        var resultsAvailable = typeof (cDesignConcrete).GetMethod ("GetResultsAvailable");
        try
        {
            // Only a parameterless GetResultsAvailable that returns false adds the note; a missing
            // method or other signature says nothing.
            if (resultsAvailable != null && resultsAvailable.GetParameters ().Length == 0 &&
                resultsAvailable.Invoke (design, []) is bool available && !available)
                result.Notes.Add ("ETABS has no concrete frame design results — run Design ▸ Concrete Frame " +
                                  "Design ▸ Start Design/Check, then read again.");
        }
        catch
        {
            // The flag is only a note; the per-frame read further down says what is missing
        }

        int frameCount = 0;
        var names = Array.Empty<string> ();
        bool listed;

        try { listed = sapModel.FrameObj.GetNameList (ref frameCount, ref names) == 0; }
        catch (Exception exception)
        {
            result.Notes.Add ($"Couldn't list the frame objects (FrameObj.GetNameList): {BridgeErrors.Describe (exception)}.");
            return result;
        }

        // A nonzero return or a null list ends the read with the columns empty and only this note.
        if (!listed || names == null)
        {
            result.Notes.Add ("Couldn't list the frame objects (FrameObj.GetNameList).");
            return result;
        }

        var sections = new Dictionary<string, Size> (StringComparer.Ordinal);
        var fcByMaterial = new Dictionary<string, double?> (StringComparer.OrdinalIgnoreCase);
        // Counters and first reasons are kept so each kind of failure gives one note for all
        // frames, not one per frame.
        int noResults = 0, unoriented = 0, unread = 0;
        string? orientationReason = null;
        int unplaced = 0;
        string? placementReason = null;
        var unreadDetails = new List<string> ();

        foreach (var frameName in names)
        {
            // Blank names are skipped without counting as unread.
            if (string.IsNullOrWhiteSpace (frameName)) continue;

            // Which step failed, so the "couldn't be read" note names the call that refused
            // rather than just the frame
            var operation = "FrameObj.GetDesignOrientation";
            var label = "";
            var story = "";

            try
            {
                // Anything ETABS names as other than a column is skipped. One the API won't name
                // carries on to the design-results read: a beam has none, so it ends there.
                bool? isColumn = null;
                try
                {
                    var orientation = eFrameDesignOrientation.Null;

                    // A nonzero return leaves isColumn null, so the frame is judged by whether it
                    // has design results, like a throw.
                    if (sapModel.FrameObj.GetDesignOrientation (frameName, ref orientation) == 0)
                        isColumn = orientation == eFrameDesignOrientation.Column;
                }
                catch (Exception exception)
                {
                    unoriented++;
                    orientationReason ??= BridgeErrors.Describe (exception);
                }
                // Only a frame ETABS names as a non-column is skipped here; an unknown orientation
                // carries on.
                if (isColumn == false) continue;

                operation = "DesignConcrete.GetSummaryResultsColumn";

                // The results per station: the page carries the largest ratio, the largest
                // PMMArea, and the combo at the station of that area
                var design2 = FoundationModelReader.Call (design, typeof (cDesignConcrete),
                    "GetSummaryResultsColumn", new Dictionary<string, object?>
                    {
                        ["Name"] = frameName
                    });

                // When the named out parameter isn't found, the fallback picks the array at that
                // position among those of its type.
                int[] myOption = design2 == null ? [] : Ints (design2, "MyOption", 0);
                double[] area = design2 == null ? [] : Doubles (design2, "PMMArea", 1);
                double[] ratio = design2 == null ? [] : Doubles (design2, "PMMRatio", 2);

                // A frame with neither areas nor ratios is dropped; it counts as a column without
                // results only when its orientation said column.
                if (area.Length == 0 && ratio.Length == 0)
                {
                    if (isColumn == true) noResults++;   // a column ETABS has nothing for

                    continue;
                }

                var combo = Strings (design2!, "PMMCombo", 1);
                // Negative positions count from the end, so -2 is the second-last string array,
                // errors, and -1 the last, warnings.
                var errors = Strings (design2!, "ErrorSummary", -2);
                var warnings = Strings (design2!, "WarningSummary", -1);

                operation = "FrameObj.GetLabelFromName";
                sapModel.FrameObj.GetLabelFromName (frameName, ref label, ref story);
                label ??= "";
                story ??= "";

                operation = "DesignConcrete.GetDesignSection";
                var propName = "";
                var designSection = FoundationModelReader.Call (design, typeof (cDesignConcrete),
                    "GetDesignSection", new Dictionary<string, object?> { ["Name"] = frameName });

                if (designSection != null)
                    propName = designSection.TryGetValue ("PropName", out var p) && p is string s
                        ? s
                        : designSection.Values.OfType<string> ().LastOrDefault () ?? "";

                // Falls back to the frame's own section assignment when the design section is
                // blank or just echoes the frame name.
                if (string.IsNullOrWhiteSpace (propName) || propName == frameName)
                {
                    operation = "FrameObj.GetSection";
                    var instance = "";
                    var autoSelect = "";
                    if (sapModel.FrameObj.GetSection (frameName, ref instance, ref autoSelect) == 0)
                        propName = instance ?? "";
                }

                operation = $"the section {propName}";
                // Section sizes are cached by property name, so shared sections are read from
                // ETABS once.
                if (!sections.TryGetValue (propName, out var size))
                    sections[propName] = size = SectionSize (propName, toIn, toPsi, fcByMaterial);

                // The steel area only when the column was designed (MyOption 2) or the option
                // isn't given; the ratio is the largest at any station
                var area2 = !(myOption.Length == 0 || myOption.Any (static o => o == 2)) || area.Length == 0
                    ? null
                    : (double?) (area.Max () * toIn * toIn);
                var ratio2 = ratio.Length == 0 ? null : (double?) ratio.Max ();
                // The station of the first largest area picks the combo; with no areas it is
                // station 0.
                var station = area.Length == 0 ? 0 : Array.IndexOf (area, area.Max ());

                // Where the column stands, so the page can show each design where it is: the
                // lower joint's coordinates, and the local axis angle
                double? atX = null, atY = null, atAngle = null;
                try
                {
                    var joint1 = "";
                    var joint2 = "";
                    if (sapModel.FrameObj.GetPoints (frameName, ref joint1, ref joint2) == 0)
                    {
                        double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                        var b1 = sapModel.PointObj.GetCoordCartesian (joint1, ref x1, ref y1, ref z1, "Global") == 0;
                        var b2 = sapModel.PointObj.GetCoordCartesian (joint2, ref x2, ref y2, ref z2, "Global") == 0;

                        // The column's foot; when one joint can't be read, the other will do
                        if (b1 && (!b2 || z1 <= z2)) { atX = x1 * toIn; atY = y1 * toIn; }
                        else if (b2) { atX = x2 * toIn; atY = y2 * toIn; }
                    }

                    double azimuth = 0;
                    var advanced = false;
                    if (sapModel.FrameObj.GetLocalAxes (frameName, ref azimuth, ref advanced) == 0)
                        atAngle = azimuth;
                }
                catch (Exception exception)
                {
                    // A placement failure keeps the row with null position rather than dropping
                    // the column.
                    unplaced++;
                    placementReason ??= BridgeErrors.Describe (exception);
                }

                result.Columns.Add (new ColumnDesignRowDto
                {
                    Story = story,
                    Label = label,
                    UniqueName = frameName,
                    Section = propName,
                    Shape = size.Shape, T3 = size.T3, T2 = size.T2, Pieces = size.Pieces, Diameter = size.Diameter, Fc = size.Fc,
                    As = area2, Ratio = ratio2,
                    Combo = station < combo.Length ? combo[station] ?? "" : "",
                    X = atX, Y = atY, Angle = atAngle,
                    Warnings = Distinct (warnings),
                    Errors = Distinct (errors)
                });
            }
            catch (Exception exception)
            {
                unread++;
                // Only the first five failures are described, and the note ends with an ellipsis
                // when more were dropped.
                if (unreadDetails.Count < 5)
                    unreadDetails.Add ($"frame {frameName}{(label != "" ? $" ({label} at {story})" : "")} at {operation}: " +
                                       $"{BridgeErrors.Describe (exception)}");
            }
        }

        if (unread > 0)
            result.Notes.Add ($"{unread} column(s) couldn't be read and are left out — ETABS answered with an " +
                              $"error: {string.Join ("; ", unreadDetails)}{(unread > unreadDetails.Count ? "; …" : "")}.");

        if (unoriented > 0)
            result.Notes.Add ($"ETABS couldn't give the design orientation of {unoriented} frame(s) " +
                              $"(FrameObj.GetDesignOrientation: {orientationReason}) — those with column design results " +
                              "are read as columns.");

        if (noResults > 0)
            result.Notes.Add ($"{noResults} column(s) with no design results (GetSummaryResultsColumn) — not designed, " +
                              "or the design is out of date.");

        if (unplaced > 0)
            result.Notes.Add ($"Couldn't read where {unplaced} column(s) stand (FrameObj.GetPoints / " +
                              $"PointObj.GetCoordCartesian: {placementReason}) — the page can't join them by position or " +
                              "draw them on the plan.");

        // The grid — the structure's column lines, so the design plan names each bay at its
        // lines rather than just in inches. The foundation reader has the finder.
        try
        {
            // A grid failure only adds a note; the columns already read are still returned.
            result.Grids = new FoundationModelReader (sapModel).GridLines (toIn, result.Notes);
        }
        catch (Exception exception)
        {
            result.Notes.Add ($"Couldn't read the grid ({BridgeErrors.Describe (exception)}) — the plan is drawn without it.");
        }

        return result;
    }

    /// <summary>The stories of the model, with their elevations and heights.</summary>
    List<ColumnDesignStoryDto> Stories (double toIn, List<string> notes)
    {
        var stories = new List<ColumnDesignStoryDto> ();

        // GetStories_2 when there is one: one call for everything, GetStories for very old APIs
        foreach (var method in new[] { "GetStories_2", "GetStories" })
        {
            // Tries GetStories_2 first and stops at the first call that gives names, elevations
            // and heights.
            var list = FoundationModelReader.Call (sapModel.Story, typeof (cStory), method, new Dictionary<string, object?> ());

            if (list == null)
                continue;

            var names = list.TryGetValue ("StoryNames", out var names1) && names1 is string[] a
                ? a
                : list.Values.OfType<string[]> ().FirstOrDefault ();
            var elevations = list.TryGetValue ("StoryElevations", out var elevations1) && elevations1 is double[] b
                ? b
                : null;
            var heights = list.TryGetValue ("StoryHeights", out var heights1) && heights1 is double[] c
                ? c
                : null;

            if (names != null && elevations != null && heights != null && names.Length > 0)
            {
                // Rows stop at the shortest of the three arrays, so mismatched lengths drop the
                // tail.
                for (int i = 0; i < names.Length && i < elevations.Length && i < heights.Length; i++)
                    stories.Add (new ColumnDesignStoryDto
                    {
                        Name = names[i],
                        Elevation = elevations[i] * toIn,
                        Height = heights[i] * toIn
                    });

                break;
            }
        }

        // The per-story fallback runs only when the list calls gave no stories.
        if (stories.Count == 0)
        {
            // One call per story — the slower read, kept for APIs without a list of them
            int count = 0;
            var names = Array.Empty<string> ();

            if (sapModel.Story.GetNameList (ref count, ref names) == 0 && names != null)
                foreach (var name in names)
                {
                    var elevation = 0.0;
                    var height = 0.0;
                    try
                    {
                        if (sapModel.Story.GetElevation (name, ref elevation) == 0 &&
                            sapModel.Story.GetHeight (name, ref height) == 0)
                            stories.Add (new ColumnDesignStoryDto
                            {
                                Name = name,
                                Elevation = elevation * toIn,
                                Height = height * toIn
                            });
                    }
                    catch
                    {
                        // A story that can't be read is left out
                    }
                }
        }

        // This note may repeat the one from the caller's catch only if both fire; here it marks an
        // empty result, not an exception.
        if (stories.Count == 0)
            notes.Add ("Couldn't read the stories (Story.GetStories_2) — the web page takes them from the " +
                       "columns at 10 ft.");

        // Top story down; "Base" isn't a story to draw a band in
        return [
            .. stories.Where (static s => !string.Equals (s.Name, "Base", StringComparison.OrdinalIgnoreCase))
                      .OrderByDescending (static s => s.Elevation)
        ];
    }

    /// <summary>
    /// One section property's size in inches — rectangles and circles from their definition;
    /// any other section from the outline <see cref="SectionShapes"/> reads.
    /// </summary>
    Size SectionSize (string prop, double toIn, double toPsi, Dictionary<string, double?> fcByMaterial)
    {
        var fileName = "";
        var matProp = "";
        var notes = "";
        var guid = "";
        int color = 0;

        try
        {
            // Rectangular: depth and width at the faces
            double depth = 0, width = 0;
            // Both sizes must be positive; a nonzero return or zero size goes on to the circle
            // read.
            if (sapModel.PropFrame.GetRectangle (prop, ref fileName, ref matProp,
                    ref depth, ref width, ref color, ref notes, ref guid) == 0 &&
                depth > 0 && width > 0)
                return new Size (depth * toIn, width * toIn, "rectangle", Fc (matProp, toPsi, fcByMaterial));

            // Circular: the diameter alone
            double diameter = 0;
            if (sapModel.PropFrame.GetCircle (prop, ref fileName, ref matProp, ref diameter,
                    ref color, ref notes, ref guid) == 0 && diameter > 0)
                return new Size (null, null, "circle", Fc (matProp, toPsi, fcByMaterial), null, diameter * toIn);
        }
        catch
        {
            // Fall through to the general section reader, below
        }

        // Any other section: its kind, material and outline pieces as SectionShapes reads them
        var column = SectionShapes.Read (sapModel, prop);
        // An unreadable section gets an empty shape and no sizes rather than failing the column.
        if (column == null)
            return new Size (null, null, "", null);

        return new Size (null, null, column.Kind,
            Fc (column.Material, toPsi, fcByMaterial),
            column.Pieces.Count > 0
                ? [
                    .. column.Pieces.Select (piece => piece.Select (p => new[] { Math.Round (p[0] * toIn, 4), Math.Round (p[1] * toIn, 4) }).ToArray ())
                ]
                : null,
            column.Diameter is { } outer ? outer * toIn : null);
    }

    /// <summary>f'c of a concrete material, in psi; null when it can't be read.</summary>
    double? Fc (string? mat, double toPsi, Dictionary<string, double?> cache)
    {
        if (string.IsNullOrWhiteSpace (mat))
            return null;

        // Null results are cached too, so a material that can't be read isn't asked for again.
        if (cache.TryGetValue (mat, out var cached))
            return cached;

        double? fc = null;

        try
        {
            // f'c is the first value back; the rest of the concrete definition isn't used
            double concrete = 0, fcsFactor = 0, strainAtFc = 0, strainUltimate = 0, finalSlope = 0,
                frictionAngle = 0, dilatationalAngle = 0;
            var isLightweight = false;
            int ssType = 0, ssHysType = 0;
            if (sapModel.PropMaterial.GetOConcrete_1 (
                    mat, ref concrete, ref isLightweight, ref fcsFactor, ref ssType, ref ssHysType, ref strainAtFc,
                    ref strainUltimate, ref finalSlope, ref frictionAngle, ref dilatationalAngle, 0.0) == 0 &&
                concrete > 0)
                fc = concrete * toPsi;
        }
        catch
        {
            // A material the API can't describe has no f'c; the page shows it as unspecified
        }

        // Only a positive f'c is stored; failures and zero store null.
        cache[mat] = fc;
        return fc;
    }

    /// <summary>One array out of the reflection result, by its name in the out list.</summary>
    static T[] Pick<T> (Dictionary<string, object?> r, string name, int index)
    {
        if (r.TryGetValue (name, out var v) && v is T[] typed)
            return typed;

        var arrays = r.Values.OfType<T[]> ().ToList ();
        // Index -1 is the last array of that type, -2 the one before; an out-of-range position
        // gives an empty array.
        var n = index < 0 ? arrays.Count + index : index;
        return n >= 0 && n < arrays.Count ? arrays[n] : [];
    }

    static int[] Ints (Dictionary<string, object?> r, string name, int index) => Pick<int> (r, name, index);
    static double[] Doubles (Dictionary<string, object?> r, string name, int index) => Pick<double> (r, name, index);
    static string[] Strings (Dictionary<string, object?> r, string name, int index) => Pick<string> (r, name, index);

    /// <summary>A complaint/warning column, deduplicated — the combo-wise rows repeat a message.</summary>
    static string Distinct (string[] messages) =>
        string.Join ("; ", messages.Where (static m => !string.IsNullOrWhiteSpace (m) &&
                                                       !string.Equals (m.Trim (), "No Message", StringComparison.OrdinalIgnoreCase))
                                   .Select (static m => m.Trim ()).Distinct (StringComparer.Ordinal));

    /// <summary>
    /// A section's size in inches — the depth (T3) and width (T2), or the outline pieces and a
    /// diameter — with the material's f'c in psi.
    /// </summary>
    sealed record Size (double? T3, double? T2, string Shape, double? Fc,
        List<double[][]>? Pieces = null, double? Diameter = null);
}
