/*
 * Gathers, for a set of frame objects in an open ETABS model, what a beam check needs, and packs
 * it into one BeamDesignDto. GetBeamDesign picks the frames: explicit names, the current
 * selection, or the whole model. For each non-column frame it reads the end points, the
 * concrete-design stations, the design or analysis section with cached strengths and covers, and
 * the framing type. Frames with no design stations, or that throw, are counted and reported in
 * Notes instead of stopping the read. With at least one frame kept, it collects the joints and
 * their columns, then the gravity end shears and the strength-combination forces; reading forces
 * changes ETABS's selected output cases. Lengths are given in inches and stresses in psi, while
 * forces keep the scale of the unit factors for the model's present units.
 */
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Reads the selected ETABS frame objects: their geometry, their cross section
/// and materials, and the columns at their joints. From ETABS's own concrete
/// frame design it reads the top, bottom, shear and torsion steel at each design
/// station. It also reads the gravity shears and the forces over the strength
/// combinations.
/// </summary>
public sealed class BeamDesignReader
{
    private CSiAPIv1.cSapModel model;
    /// <summary>
    /// The object-type code for a frame object, used both to filter SelectObj.GetSelected and to
    /// filter PointObj.GetConnectivity results.
    /// </summary>
    private const int FrameType = 2;
    private const double PlumbIn = 1.0; // below this plan offset, a joint's column runs straight down

    public BeamDesignReader(CSiAPIv1.cSapModel sapModel)
        => model = sapModel;

    /// <summary>
    /// `frameNames` is an explicit list of frame uniqueNames (the plugin's pick)
    /// or null — in which case the current ETABS selection is read (`all` false)
    /// or every frame in the model (`all` true). `gravity` is the name of the
    /// load combination whose shear is the gravity V;
    /// "" means no combination has been chosen.
    /// </summary>
    public BeamDesignDto GetBeamDesign(IReadOnlyList<string>? frameNames, string? gravity, bool all = false)
    {
        // Only the force and length factors are used. toPsi and toIn are derived once here and
        // passed down, so every reader converts with the same units.
        var (forceF, _, lenF) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
        // If lenF yields feet, as the ×12 to inches below implies, and forceF kips, then ×1000/144
        // turns kip/ft² into lb/in². For example, with both factors 1, toPsi ≈ 6.944, so a stress
        // of 4 ksf becomes about 27.8 psi.
        double toPsi = forceF / (lenF * lenF) * 1000.0 / 144.0; // stress → psi
        double toIn = lenF * 12.0;                              // length → in

        var dto = new BeamDesignDto { Gravity = gravity ?? "" };
        // The unit label is informational only, so a failure to read it is ignored.
        try { dto.Units = model.GetPresentUnits().ToString(); } catch { }

        // Priority: `all` wins and takes the whole model; otherwise a non-empty explicit list is
        // copied; otherwise the current ETABS selection is read. An empty explicit list falls
        // through to the selection.
        List<string> names = all ? AllFrames(dto.Notes)
            : frameNames is { Count: > 0 } ? frameNames.ToList()
            : SelectedFrames(dto.Notes);
        if (names.Count == 0)
        {
            // The note is added only when the selection was the source. AllFrames reports its own
            // listing failures, and an explicit list that yields nothing needs no hint.
            if (!all && frameNames is not { Count: > 0 })
                dto.Notes.Add("No frame objects are selected in ETABS — select the beam's frame objects (every span of the line), then read again.");
            return dto;
        }

        CSiAPIv1.cDesignConcrete? design = null;
        try { design = model.DesignConcrete; }
        catch (Exception e) { dto.Notes.Add("Couldn't reach ETABS's concrete frame design (SapModel.DesignConcrete): " + BridgeErrors.Describe(e) + "."); }
        if (design is not null)
        {
            // Call reads the code through reflection. The first string among its returned values
            // is taken as the code name, which FramingOverwrite later matches.
            var code = FoundationModelReader.Call(design, typeof(CSiAPIv1.cDesignConcrete), "GetCode", new() { });
            if (code is not null)
                dto.Code = code.Values.OfType<string>().FirstOrDefault() ?? "";
            var available = typeof(CSiAPIv1.cDesignConcrete).GetMethod("GetResultsAvailable");
            try
            {
                // GetResultsAvailable is probed only if it exists and takes no parameters. A false
                // result adds a hint to run the design; exceptions are ignored, because the
                // station read below reports missing results anyway.
                if (available != null && available.GetParameters().Length == 0 && available.Invoke(design, [])
                    is bool ok && !ok)
                    dto.Notes.Add("ETABS has no concrete frame design results — run Design ▸ Concrete Frame Design ▸ Start Design/Check, then read again.");
            }
            catch { }
        }

        // One cache holds both concrete f'c and rebar fy. Its keys carry a "c:" or "r:" prefix, so
        // a concrete and a rebar material with the same name stay apart. Lookups ignore case.
        var materials = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        // Section properties are cached per section name, so spans that share a section query
        // ETABS once. Keys are case-sensitive, unlike the material cache.
        var sections = new Dictionary<string, SectionInfo>();
        var framingType = FramingOverwrite(design, dto.Code);
        // columns counts skipped columns, designless counts frames with no design stations, and
        // unreadable counts frames whose read threw. Each feeds a summary note after the loop.
        int columns = 0, designless = 0, unreadable = 0;
        var missing = new List<string>();
        foreach (var frame in names)
        {
            if (string.IsNullOrWhiteSpace(frame)) continue;
            // stage is updated before each ETABS call, so the catch below can say which step a
            // failing frame reached.
            string stage = "FrameObj.GetDesignOrientation";
            string label = "", story = "";
            try
            {
                eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;
                // A failed orientation read leaves Null. Such a frame is treated as a beam, and
                // only an explicit Column is skipped.
                try { model.FrameObj.GetDesignOrientation(frame, ref orientation); } catch { }
                if (orientation == eFrameDesignOrientation.Column) { columns++; continue; }

                stage = "FrameObj.GetLabelFromName";
                model.FrameObj.GetLabelFromName(frame, ref label, ref story);
                var f = new BeamFrameDto { UniqueName = frame, Label = label ?? "", Story = story ?? "" };

                stage = "FrameObj.GetPoints";
                string pointI = "", pointJ = "";
                // Both end names are needed for the joints, so a GetPoints error aborts this frame
                // through the catch and counts it as unreadable.
                if (model.FrameObj.GetPoints(frame, ref pointI, ref pointJ) != 0)
                    throw new InvalidOperationException("GetPoints returned an error");
                f.PointI = pointI;
                f.PointJ = pointJ;

                stage = "PointObj.GetCoordCartesian";
                double x = 0, y = 0, z = 0;
                // Each end is converted only on success. A failed coordinate read leaves that
                // end's X/Y/Z at whatever the DTO initialises them to.
                if (model.PointObj.GetCoordCartesian(pointI, ref x, ref y, ref z) == 0)
                    (f.Xi, f.Yi, f.Zi) = (x * toIn, y * toIn, z * toIn);
                if (model.PointObj.GetCoordCartesian(pointJ, ref x, ref y, ref z) == 0)
                    (f.Xj, f.Yj, f.Zj) = (x * toIn, y * toIn, z * toIn);

                // the design results — a frame with none is not a designed
                // concrete beam and is left out.
                stage = "the design results";
                // With no design interface there are no stations, so every frame then counts as
                // designless and none is kept.
                if (design is not null) ReadStations(design, frame, f, toIn);
                if (f.Stations.Count == 0) { designless++; continue; }

                // the design section — it may differ from the analysis section
                // GetSection gives.
                stage = "DesignConcrete.GetDesignSection";
                string section = "";
                if (design is not null)
                {
                    var designSection = FoundationModelReader.Call(design, typeof(CSiAPIv1.cDesignConcrete), "GetDesignSection", new() { ["Name"] = frame });
                    if (designSection is { } values && values.TryGetValue("PropName", out var propName))
                        section = propName as string ?? "";
                }
                // The analysis section is the fallback when the design section call returns
                // nothing, or returns no PropName.
                if (string.IsNullOrWhiteSpace(section))
                {
                    stage = "FrameObj.GetSection";
                    string analysisSection = "", sAuto = "";
                    if (model.FrameObj.GetSection(frame, ref analysisSection, ref sAuto) == 0)
                        section = analysisSection ?? "";
                }
                f.Section = section;

                stage = $"the section {section}";
                // A section that fails to read is still cached, as an info record with an empty
                // shape and null sizes, so it isn't retried for later spans.
                if (!sections.TryGetValue(section, out var info))
                    sections[section] = info = Section(section, toIn, toPsi, materials);
                f.Shape = info.Shape;
                f.H = info.H;
                f.B = info.B;
                f.Fc = info.Fc;
                f.Fy = info.Fy;
                f.Fyt = info.Fyt;
                f.CoverTop = info.CoverTop;
                f.CoverBot = info.CoverBot;

                // framingType is null unless the model's code is one of the ACI 318 editions
                // FramingOverwrite knows. In that case every frame gets "".
                f.FramingType = framingType?.Invoke(frame) ?? ""; // Sway Special / Intermediate / Ordinary or Non-sway

                dto.Frames.Add(f);
            }
            catch (Exception e) // one frame that won't come back doesn't sink the rest
            {
                unreadable++;
                // Only the first five failures keep a message. The note at the end adds "…" when
                // more frames failed than were described.
                if (missing.Count < 5)
                    missing.Add($"frame {frame}" + (label != "" ? $" ({label} at {story})" : "") + $" at {stage}: {BridgeErrors.Describe(e)}");
            }
        }
        // In whole-model mode columns are expected, so they are not reported.
        if (columns > 0 && !all)
            dto.Notes.Add($"{columns} column(s) among the frames left out — only the beam's frames are read.");
        if (designless > 0)
            dto.Notes.Add($"{designless} {(all ? "" : "selected ")}frame(s) with no concrete beam design results left out — not a concrete beam, or Design ▸ Concrete Frame Design hasn't been run since the last change.");
        if (unreadable > 0)
            dto.Notes.Add($"{unreadable} frame(s) couldn't be read and are left out — ETABS answered with an error: {string.Join("; ", missing)}{(unreadable > missing.Count ? "; …" : "")}.");
        // With no kept frames there is nothing to attach joints or forces to, so both reads are
        // skipped.
        if (dto.Frames.Count == 0) return dto;

        try { dto.Joints = Joints(dto.Frames, toIn, sections, materials, dto.Notes); }
        catch (Exception e) { dto.Notes.Add("Couldn't read the columns at the beam's joints (" + BridgeErrors.Describe(e) + ") — set the clear spans by hand."); }

        // ReadForces leaves ETABS's output selection set to whatever it selected last: the
        // strength combinations, or the gravity combination if the strength read stopped early.
        ReadForces(dto, gravity, forceF, lenF);

        return dto;
    }

    /// <summary>Names of every frame object in the model.</summary>
    private List<string> AllFrames(List<string> notes)
    {
        int n = 0;
        string[] names = [];
        try
        {
            // Blank names are dropped. A non-zero return or a null array yields an empty list plus
            // a note.
            if (model.FrameObj.GetNameList(ref n, ref names) == 0 && names is not null)
                return names.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            notes.Add("Couldn't list the frame objects (FrameObj.GetNameList).");
        }
        catch (Exception e) { notes.Add("Couldn't list the frame objects (FrameObj.GetNameList): " + BridgeErrors.Describe(e) + "."); }
        return [];
    }

    /// <summary>The frame objects among ETABS's current selection.</summary>
    private List<string> SelectedFrames(List<string> notes)
    {
        int n = 0;
        int[] types = [];
        string[] names = [];
        try
        {
            // An API error or an empty selection returns an empty list with no note; GetBeamDesign
            // adds the "nothing selected" hint itself.
            if (model.SelectObj.GetSelected(ref n, ref types, ref names) != 0 || n == 0
                || types is null || names is null) return [];
        }
        catch (Exception e) { notes.Add("Couldn't read the selection (SelectObj.GetSelected): " + BridgeErrors.Describe(e) + "."); return []; }
        var frames = new List<string>();
        // The loop is bounded by n and by both arrays' lengths, so a short array can't index out
        // of range. Duplicate names are kept once, in selection order.
        for (int i = 0; i < n && i < types.Length && i < names.Length; i++)
            if (types[i] == FrameType && !string.IsNullOrWhiteSpace(names[i]) && !frames.Contains(names[i]))
                frames.Add(names[i]);
        return frames;
    }

    /// <summary>
    /// The per-station top, bottom, shear and torsion design steel from ETABS's
    /// concrete beam design summary, with the combination that governs each,
    /// converted to inches, and the frame's design errors and warnings.
    /// </summary>
    private static void ReadStations(
        CSiAPIv1.cDesignConcrete design, string frame, BeamFrameDto f, double toIn)
    {
        // The results come back as a dictionary of out-parameters. Each array below is looked up
        // by name, with a fallback position among the arrays of the same element type.
        var r = FoundationModelReader.Call(design, typeof(CSiAPIv1.cDesignConcrete),
            "GetSummaryResultsBeam", new() { ["Name"] = frame }); // out-params by name, else by position
        // With no result, f.Stations stays empty and the caller counts the frame as designless.
        if (r is null) return;
        // At and Name give 0 or "" past the end of a shorter array, so each station is still built
        // when some arrays are short.
        static double At(double[] a, int i) => i < a.Length ? a[i] : 0;
        static string Name(string[] a, int i) => i < a.Length ? a[i] ?? "" : "";
        var locations = Doubles(r, "Location", 0);
        if (locations.Length == 0) return;
        // The positional fallbacks count separately among string arrays and among double arrays.
        // Location is double index 0, while TopCombo is string index 1.
        var topCombos = Strings(r, "TopCombo", 1);
        var botCombos = Strings(r, "BotCombo", 2);
        var vCombos = Strings(r, "VMajorCombo", 3);
        var tlCombos = Strings(r, "TLCombo", 4);
        var ttCombos = Strings(r, "TTCombo", 5);
        var topAreas = Doubles(r, "TopArea", 1);
        var botAreas = Doubles(r, "BotArea", 2);
        var vAreas = Doubles(r, "VMajorArea", 3);
        var tlAreas = Doubles(r, "TLArea", 4);
        var ttAreas = Doubles(r, "TTArea", 5);
        // Negative indices count from the end of the string arrays. With eight string arrays, -2
        // picks index 6 and -1 picks index 7.
        var errors = Strings(r, "ErrorSummary", -2);
        var warnings = Strings(r, "WarningSummary", -1);
        // Areas scale by toIn² and per-length areas by toIn. With toIn 12, a top area of 0.01 ft²
        // becomes 1.44 in², and a shear area of 0.001 ft²/ft becomes 0.012 in²/in.
        for (int i = 0; i < locations.Length; i++)
            f.Stations.Add(new BeamStationDto
            {
                Location = locations[i] * toIn,
                TopCombo = Name(topCombos, i),
                TopArea = At(topAreas, i) * toIn * toIn,
                BotCombo = Name(botCombos, i),
                BotArea = At(botAreas, i) * toIn * toIn,
                VCombo = Name(vCombos, i),
                VArea = At(vAreas, i) * toIn,
                TlCombo = Name(tlCombos, i),
                TlArea = At(tlAreas, i) * toIn * toIn,
                TtCombo = Name(ttCombos, i),
                TtArea = At(ttAreas, i) * toIn
            });
        // Each frame keeps one "; "-joined string of its distinct real messages.
        f.Errors = Distinct(errors);
        f.Warnings = Distinct(warnings);
    }

    /// <summary>
    /// A beam's cross section: its shape (rectangle or tee), depth and width in
    /// inches, its concrete's f'c, its longitudinal and transverse rebar's yield
    /// strengths and its top and bottom covers.
    /// </summary>
    private SectionInfo Section(
        string prop, double toIn, double toPsi, Dictionary<string, double?> materials)
    {
        // mat is filled by GetRectangle, or by the tee's MatProp. If neither shape reads, mat
        // stays "" and ConcreteFc returns null.
        string file = "", mat = "", notes = "", guid = "", shape = "";
        int color = 0;
        double? h = null, bw = null;
        try
        {
            double t3 = 0, t2 = 0;
            // A rectangle is accepted only with positive depth t3 and width t2. Otherwise the tee
            // reader is tried.
            if (model.PropFrame.GetRectangle(prop, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                (h, bw, shape) = (t3 * toIn, t2 * toIn, "rectangle");
        }
        catch { }
        if (shape == "")
        {
            var tee = FoundationModelReader.Call(model.PropFrame, typeof(CSiAPIv1.cPropFrame), "GetConcreteTee", new() { ["Name"] = prop });
            // For a tee, the overall depth T3 becomes H and the web width TwF becomes B. Both must
            // be positive doubles, or the shape stays "".
            if (tee is not null && Num(tee, "T3") is { } td3 && td3 > 0 && Num(tee, "TwF") is { } twf && twf > 0)
            {
                (h, bw, shape) = (td3 * toIn, twf * toIn, "tee");
                if (tee.TryGetValue("MatProp", out var m) && m is string teeMat) mat = teeMat;
            }
        }
        double? fy = null, fyt = null, coverTop = null, coverBot = null;
        try
        {
            string longMat = "", confineMat = "";
            double tc = 0, bc = 0, topLeft = 0, topRight = 0, botLeft = 0, botRight = 0;
            // Yield strengths and covers come only from a successful GetRebarBeam. A cover of zero
            // or less is left null rather than reported as 0 in.
            if (model.PropFrame.GetRebarBeam(prop, ref longMat, ref confineMat, ref tc, ref bc,
                ref topLeft, ref topRight, ref botLeft, ref botRight) == 0)
            {
                fy = RebarFy(longMat, toPsi, materials);
                fyt = RebarFy(confineMat, toPsi, materials);
                if (tc > 0) coverTop = tc * toIn;
                if (bc > 0) coverBot = bc * toIn;
            }
        }
        catch { }
        return new SectionInfo(shape, h, bw, ConcreteFc(mat, toPsi, materials), fy, fyt, coverTop, coverBot);
    }

    /// <summary>A concrete material's f'c in psi, cached per material.</summary>
    private double? ConcreteFc(string mat, double toPsi, Dictionary<string, double?> cache)
    {
        if (string.IsNullOrWhiteSpace(mat)) return null;
        // A cached null also returns here, so a material that failed once is not queried again.
        if (cache.TryGetValue("c:" + mat, out var v)) return v;
        double? fc = null;
        try
        {
            double value = 0, fcsFactor = 0, strainAtFc = 0, strainUltimate = 0, finalSlope = 0, frictionAngle = 0, dilatationalAngle = 0;
            bool isLightweight = false;
            int ssType = 0, ssHysType = 0;
            if (model.PropMaterial.GetOConcrete_1(mat, ref value, ref isLightweight, ref fcsFactor, ref ssType,
                ref ssHysType, ref strainAtFc, ref strainUltimate, ref finalSlope, ref frictionAngle, ref dilatationalAngle, 0) == 0 && value > 0)
                fc = value * toPsi;
        }
        catch { }
        return cache["c:" + mat] = fc;
    }

    /// <summary>A rebar material's yield strength in psi, cached per material.</summary>
    private double? RebarFy(string mat, double toPsi, Dictionary<string, double?> cache)
    {
        if (string.IsNullOrWhiteSpace(mat)) return null;
        if (cache.TryGetValue("r:" + mat, out var v)) return v;
        double? fy = null;
        try
        {
            double rawFy = 0, fu = 0, eFy = 0, eFu = 0, strainAtHardening = 0, strainUltimate = 0, finalSlope = 0;
            int ssType = 0, ssHysType = 0;
            bool useCaltransDefaults = false;
            if (model.PropMaterial.GetORebar_1(mat, ref rawFy, ref fu, ref eFy, ref eFu,
                ref ssType, ref ssHysType, ref strainAtHardening, ref strainUltimate, ref finalSlope, ref useCaltransDefaults, 0) == 0 && rawFy > 0)
                fy = rawFy * toPsi;
        }
        catch { }
        // Rebar entries share the cache with concrete under the "r:" prefix. As with f'c, a failed
        // or non-positive fy is cached as null.
        return cache["r:" + mat] = fy;
    }

    /// <summary>The code's GetOverwrite reader, keyed to the model's own code
    /// property (ACI318_08_IBC2009 … ACI318_19) — null for any other code.</summary>
    private static Func<string, string>? FramingOverwrite(CSiAPIv1.cDesignConcrete? design, string code)
    {
        if (design is null) return null;
        // Spaces are removed and the code is upper-cased before the prefix match. For example,
        // "ACI 318-14" becomes "ACI318-14" and selects the ACI318_14 property.
        var key = code.Replace(" ", "").ToUpperInvariant() switch
        {
            var c when c.StartsWith("ACI318-08") => "ACI318_08_IBC2009",
            var c when c.StartsWith("ACI318-11") => "ACI318_11",
            var c when c.StartsWith("ACI318-14") => "ACI318_14",
            var c when c.StartsWith("ACI318-19") => "ACI318_19",
            _ => null,
        };
        // The code's design object is reached through reflection by property name. An unknown
        // code, a missing property, a throwing getter or a null value each return null.
        var property = key is null ? null : typeof(CSiAPIv1.cDesignConcrete).GetProperty(key);
        object? target;
        try { target = property?.GetValue(design); }
        catch { return null; }
        if (property is null || target is null) return null;
        // The returned reader captures the design object and queries each frame on demand. A frame
        // whose overwrite can't be read as a number gets "".
        return frame =>
        {
            var r = FoundationModelReader.Call(target, property.PropertyType, "GetOverwrite",
                new() { ["Name"] = frame, ["Item"] = 1 });
            if (r is not { } v || Num(v, "Value") is not { } value) return "";
            // The value is rounded before matching, so 2.0000001 still maps to "Sway
            // Intermediate". Values outside 1–4 give "".
            return (int)Math.Round(value) switch
            {
                1 => "Sway Special",
                2 => "Sway Intermediate",
                3 => "Sway Ordinary",
                4 => "Non-sway",
                _ => "",
            };
        };
    }

    /// <summary>
    /// The beam's joints and, at each, the vertical frames attached there — the
    /// columns the clear span is derived from. Connectivity is
    /// PointObj.GetConnectivity's list (ObjectType 2 = frame); when any joint's
    /// connectivity can't be read, every frame's own GetPoints is scanned instead.
    /// </summary>
    private List<BeamJointDto> Joints(
        List<BeamFrameDto> frames, double toIn, Dictionary<string, SectionInfo> sections,
        Dictionary<string, double?> materials, List<string> notes)
    {
        // Adjacent spans share end points, so each joint appears once. Its coordinates come from
        // the first frame that names it.
        var joints = new Dictionary<string, BeamJointDto>(StringComparer.Ordinal);
        foreach (var f in frames)
        {
            if (!joints.ContainsKey(f.PointI)) joints[f.PointI] = new BeamJointDto { UniqueName = f.PointI, X = f.Xi, Y = f.Yi, Z = f.Zi };
            if (!joints.ContainsKey(f.PointJ)) joints[f.PointJ] = new BeamJointDto { UniqueName = f.PointJ, X = f.Xj, Y = f.Yj, Z = f.Zj };
        }
        foreach (var j in joints.Values)
        {
            string name = "", story = "";
            try { if (model.PointObj.GetLabelFromName(j.UniqueName, ref name, ref story) == 0) j.Label = name ?? ""; }
            catch { }
        }
        // The beam's own spans are excluded from each joint's attachments, so a neighbouring span
        // is never mistaken for a column.
        var beamFrames = frames.Select(f => f.UniqueName).ToHashSet(StringComparer.Ordinal);
        var connected = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        bool modelScan = true;
        // modelScan stays true while every joint's connectivity comes back with both arrays. The
        // first joint that doesn't sets it false and stops the loop.
        foreach (var joint in joints.Keys)
        {
            var c = FoundationModelReader.Call(model.PointObj, typeof(CSiAPIv1.cPointObj), "GetConnectivity", new() { ["Name"] = joint });
            if (c is not null && c.TryGetValue("ObjectType", out var t) && t is int[] types
                && c.TryGetValue("ObjectName", out var n) && n is string[] names)
            {
                // Zip pairs types with names and stops at the shorter array. Only frames outside
                // the beam are kept.
                connected[joint] = types.Zip(names).Where(p => p.First == FrameType && !beamFrames.Contains(p.Second)).Select(p => p.Second).ToList();
                continue;
            }
            modelScan = false;
            break;
        }
        if (!modelScan)
        {
            // Partial connectivity results are discarded, and every model frame's end points are
            // matched against the joints. If GetNameList fails, every joint keeps an empty list.
            connected.Clear();
            foreach (var joint in joints.Keys) connected[joint] = [];
            int n = 0;
            string[] names = [];
            if (model.FrameObj.GetNameList(ref n, ref names) == 0 && names is not null)
                foreach (var other in names)
                {
                    if (string.IsNullOrWhiteSpace(other) || beamFrames.Contains(other)) continue;
                    string pi = "", pj = "";
                    if (model.FrameObj.GetPoints(other, ref pi, ref pj) != 0) continue;
                    if (connected.TryGetValue(pi, out var at)) at.Add(other);
                    if (connected.TryGetValue(pj, out var at2)) at2.Add(other);
                }
        }

        int unreadable = 0;
        foreach (var (joint, attached) in connected)
        {
            var jt = joints[joint];
            // Distinct keeps a frame listed more than once at a joint from being added as two
            // columns.
            foreach (var other in attached.Distinct())
            {
                string a = "", b = "";
                if (model.FrameObj.GetPoints(other, ref a, ref b) != 0) continue;
                // The far end is whichever end isn't this joint. Its position relative to the
                // joint decides plumbness and whether the column is below.
                string far = a == joint ? b : a;
                double ox = 0, oy = 0, oz = 0;
                if (model.PointObj.GetCoordCartesian(far, ref ox, ref oy, ref oz) != 0) continue;
                ox *= toIn; oy *= toIn; oz *= toIn;
                eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;
                try { model.FrameObj.GetDesignOrientation(other, ref orientation); } catch { }
                // Plumb means the far end is within PlumbIn (in inches) of the joint in both x and
                // y, but more than PlumbIn away in z. For example, a joint at (100,200,120) and a
                // far end at (100.5,200,0) give dx 0.5, dy 0 and dz 120, so the frame is plumb.
                bool inPlan = Math.Abs(ox - jt.X) <= PlumbIn && Math.Abs(oy - jt.Y) <= PlumbIn && Math.Abs(oz - jt.Z) > PlumbIn;
                // A design orientation of Column always counts. Beam and Brace never count, and
                // any other orientation counts only when plumb.
                bool vertical = orientation == eFrameDesignOrientation.Column
                    || (orientation != eFrameDesignOrientation.Beam && orientation != eFrameDesignOrientation.Brace && inPlan);
                if (!vertical) continue;
                var column = new BeamColumnDto { UniqueName = other, Below = oz < jt.Z };
                string cLab = "", cStory = "";
                if (model.FrameObj.GetLabelFromName(other, ref cLab, ref cStory) == 0)
                    (column.Label, column.Story) = (cLab ?? "", cStory ?? "");
                string cSec = "", cAuto = "";
                if (model.FrameObj.GetSection(other, ref cSec, ref cAuto) == 0 && !string.IsNullOrWhiteSpace(cSec))
                {
                    column.Section = cSec;
                    (column.T3, column.T2, column.Diameter, column.Shape) = ColumnSize(cSec, toIn);
                    // Only a readable section that is neither a rectangle nor a circle is counted.
                    // A failed GetSection leaves the column with no size and adds nothing to the
                    // note.
                    if (column.T3 is null && column.Diameter is null) unreadable++;
                }
                double angle = 0;
                bool advanced = false;
                // The local-axis angle is stored only on success, so a failed read leaves Angle
                // unset.
                if (model.FrameObj.GetLocalAxes(other, ref angle, ref advanced) == 0) column.Angle = angle;
                jt.Columns.Add(column);
            }
        }
        if (unreadable > 0)
            notes.Add($"{unreadable} column(s) at the beam's joints whose section is neither a rectangle nor a circle — set the clear span by hand where it matters.");
        return joints.Values.ToList();
    }

    /// <summary>A column section's dimensions — rectangle (t3 deep × t2 wide) or circle diameter.</summary>
    private (double? T3, double? T2, double? Diameter, string Shape) ColumnSize(string prop, double toIn)
    {
        string file = "", mat = "", notes = "", guid = "";
        int color = 0;
        try
        {
            double t3 = 0, t2 = 0;
            if (model.PropFrame.GetRectangle(prop, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                return (t3 * toIn, t2 * toIn, null, "rectangle");
            double d = 0;
            // The circle is tried only after the rectangle fails, so a section that reads as a
            // rectangle never reaches this call.
            if (model.PropFrame.GetCircle(prop, ref file, ref mat, ref d, ref color, ref notes, ref guid) == 0 && d > 0)
                return (null, null, d * toIn, "circle");
        }
        catch { }
        // Any failure, or a shape that is neither, yields all-null sizes and an empty shape;
        // Joints counts that in its note.
        return (null, null, null, "");
    }

    /// <summary>
    /// V_g at each end of each frame from the chosen gravity combination — the
    /// largest |V2| within the end tenth of the frame — and, over the concrete
    /// strength combinations, each frame's largest |P| with its combination and
    /// the moment, shear and torsion envelope along it.
    /// </summary>
    private void ReadForces(BeamDesignDto dto, string? gravity, double forceF, double lenF)
    {
        double toIn = lenF * 12.0;
        if (!string.IsNullOrWhiteSpace(gravity))
        {
            try
            {
                // The name is selected both as a combination and as a case, so a load case chosen
                // for Vg works too.
                Select([gravity]);
                int spans = 0;
                foreach (var f in dto.Frames)
                {
                    var rows = Forces(f.UniqueName);
                    if (rows.Count == 0) continue;
                    spans++;
                    // Stations are in the model's length units. For stations from 0 to 20, edge is
                    // 2, so VgI takes the largest |V2| at Sta ≤ 2 and VgJ at Sta ≥ 18, over every
                    // step of the combination.
                    double edge = 0.1 * (rows.Max(r => r.Sta) - rows.Min(r => r.Sta)); // 10% of the length
                    f.VgI = rows.Where(r => r.Sta <= rows.Min(r => r.Sta) + edge).Select(r => Math.Abs(r.V2) * forceF).DefaultIfEmpty(0).Max();
                    f.VgJ = rows.Where(r => r.Sta >= rows.Max(r => r.Sta) - edge).Select(r => Math.Abs(r.V2) * forceF).DefaultIfEmpty(0).Max();
                }
                // spans counts frames with any rows. A Vg left unset on a frame without rows shows
                // up here only when no frame had results.
                if (spans == 0) dto.Notes.Add($"No results for \"{gravity}\" on the beam's frames — run the analysis (not only the design), or pick another combination for Vg.");
            }
            catch (Exception e) { dto.Notes.Add($"Couldn't read Vg from \"{gravity}\" (Results.FrameForce): {BridgeErrors.Describe(e)}."); }
        }

        try
        {
            // ETABS's own concrete strength combinations; falls back to the
            // model's combination list when they can't be read.
            int strengthN = 0;
            string[] combos = [];
            try
            {
                // This reads through model.DesignConcrete directly. An error, a null list or an
                // exception all lead to the fallback below.
                if (model.DesignConcrete.GetComboStrength(ref strengthN, ref combos) != 0 || combos is null) combos = [];
            }
            catch { combos = []; }
            dto.StrengthCombos = combos.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (dto.StrengthCombos.Count == 0)
            {
                int n = 0;
                string[] all = [];
                if (model.RespCombo.GetNameList(ref n, ref all) == 0 && all is not null)
                    dto.StrengthCombos = all.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                // With no combinations at all, the method returns before the fallback note, and Pu
                // and the envelopes stay unset.
                if (dto.StrengthCombos.Count == 0) return;
                dto.Notes.Add("ETABS's concrete design combinations couldn't be read (DesignConcrete.GetComboStrength) — Pu is the largest over every combination.");
            }
            Select(dto.StrengthCombos);
            foreach (var f in dto.Frames)
            {
                var rows = Forces(f.UniqueName);
                if (rows.Count == 0) continue;
                // The largest |P| is taken across every station, combination and step of this
                // frame. Pu keeps its magnitude and PuCombo its combination name.
                var max = rows.MaxBy(r => Math.Abs(r.P))!;
                f.Pu = Math.Abs(max.P) * forceF;
                f.PuCombo = max.Case;
                // the force envelope at each station
                f.Forces = rows.GroupBy(r => Math.Round(r.Sta * toIn, 3)).OrderBy(g => g.Key).Select(g => new BeamForceDto
                {
                    Location = g.Key,
                    M3Max = g.Max(r => r.M3) * forceF * lenF, M3Min = g.Min(r => r.M3) * forceF * lenF,
                    V2Max = g.Max(r => r.V2) * forceF, V2Min = g.Min(r => r.V2) * forceF,
                    TMax = g.Max(r => r.T) * forceF * lenF, TMin = g.Min(r => r.T) * forceF * lenF
                }).ToList();
            }
        }
        catch (Exception e) { dto.Notes.Add("Couldn't read the axial force over the strength combinations (Results.FrameForce): " + BridgeErrors.Describe(e) + "."); }
    }

    /// <summary>Selects only the named combinations or load cases for output.</summary>
    private void Select(IEnumerable<string> names)
    {
        // Clearing first keeps cases selected by earlier reads, or by the user, out of the
        // results.
        model.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (var name in names)
        {
            // Each name is tried as a combination and then as a case. Whichever kind it isn't just
            // fails quietly, and return codes are ignored.
            try { model.Results.Setup.SetComboSelectedForOutput(name, true); } catch { }
        }
        foreach (var name in names)
        {
            try { model.Results.Setup.SetCaseSelectedForOutput(name, true); } catch { }
        }
    }

    /// <summary>
    /// One frame's forces along it in the currently selected combinations — a
    /// row per station, case and step, in the model's units.
    /// </summary>
    private List<ForceRow> Forces(string frame)
    {
        int n = 0;
        string[] obj = [], elm = [], load = [], stepType = [];
        double[] objSta = [], elmSta = [], stepNum = [], p = [], v2 = [], v3 = [], t = [], m2 = [], m3 = [];
        var rows = new List<ForceRow>();
        // Results are requested by object name. Any non-zero return gives no rows, which callers
        // treat as "no results for this frame".
        if (model.Results.FrameForce(frame, eItemTypeElm.ObjectElm, ref n, ref obj, ref objSta, ref elm, ref elmSta,
            ref load, ref stepType, ref stepNum, ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0) return rows;
        // Rows stop at the shortest of n, stations, P and V2. A missing case, T or M3 becomes ""
        // or 0 rather than ending the loop.
        for (int i = 0; i < n && i < objSta.Length && i < p.Length && i < v2.Length; i++)
            rows.Add(new ForceRow(objSta[i], i < load.Length ? load[i] ?? "" : "", p[i], v2[i],
                i < t.Length ? t[i] : 0, i < m3.Length ? m3[i] : 0));
        return rows;
    }

    /// <summary>A named out-param as a double, or null when it is missing or not a double.</summary>
    private static double? Num(Dictionary<string, object?> values, string name)
        => values.TryGetValue(name, out var v) && v is double d ? d : null;

    /// <summary>An out-param array by name, then by position.</summary>
    private static T[] Pick<T>(Dictionary<string, object?> r, string name, int index)
    {
        // A name match wins. Otherwise the index picks among the arrays of type T, in the order r
        // enumerates them; a negative index counts from the end, and an index out of range gives
        // an empty array.
        if (r.TryGetValue(name, out var v) && v is T[] a) return a;
        var all = r.Values.OfType<T[]>().ToList();
        int i = index < 0 ? all.Count + index : index;
        return i >= 0 && i < all.Count ? all[i] : [];
    }

    private static double[] Doubles(Dictionary<string, object?> r, string name, int index) => Pick<double>(r, name, index);

    private static string[] Strings(Dictionary<string, object?> r, string name, int index) => Pick<string>(r, name, index);

    private static string Distinct(string[] messages)
        => string.Join("; ", messages.Where(m => !string.IsNullOrWhiteSpace(m) && !string.Equals(m.Trim(), "No Message", StringComparison.OrdinalIgnoreCase)).Select(m => m.Trim()).Distinct());

    /// <summary>
    /// One record per section name, shared by every span using that section. Sizes and covers are
    /// in inches and strengths in psi, with null where ETABS gave nothing usable.
    /// </summary>
    private sealed record SectionInfo(
        string Shape, double? H, double? B, double? Fc, double? Fy, double? Fyt,
        double? CoverTop, double? CoverBot);

    /// <summary>
    /// One FrameForce row: the station and forces in model units, and the combination or case name
    /// it came from.
    /// </summary>
    private readonly record struct ForceRow(double Sta, string Case, double P, double V2, double T, double M3);
}
