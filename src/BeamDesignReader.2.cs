using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Reads ETABS's concrete-frame-design results for a beam. The frames are the
/// named ones, the whole model, or else the user's selection. The beam's columns
/// aren't asked of the user — ETABS's joint connectivity says which columns meet it.
///
/// Each beam frame gives its geometry, its section (properties and materials),
/// the columns at its joints, and the stations it was designed at — each with
/// the top and bottom flexural areas, the major shear area, and the torsion
/// areas, each with the combination that governs it, and its framing-type
/// overwrite. The loads it was designed for come from the analysis results,
/// two ways: Vg at each end from one combination's frame forces, and Pu as the
/// largest axial force over every combination ETABS designed the frame for.
/// </summary>
public sealed class BeamDesignReader
{
    /// The object type GetSelected and GetConnectivity report for frame objects:
    /// columns, braces, and beams are all frames to the API.
    private const int FrameType = 2;
    private readonly cSapModel dm;

    /// <summary>
    /// Tolerance, inch, within which a frame's far end counts as plumb above or
    /// below a joint.
    /// </summary>
    private const double PlumbIn = 1;

    public BeamDesignReader(cSapModel sapModel) => dm = sapModel;

    public BeamDesignDto GetBeamDesign(IReadOnlyList<string>? frameNames, string? gravity, bool all = false)
    {
        // Every length is converted to inch, forces to kip and stresses to psi, whatever units the
        // model is in. For example, in kip-ft units ft is 1, so toIn is 12.
        var (kip, _, ft) = UnitConversion.FactorsFor((int)dm.GetPresentUnits());
        var toIn = ft * 12.0;
        // kip/ft² to psi: 1000 lb a kip, 144 in² a ft².
        var toPsi = kip / (ft * ft) * 1000.0 / 144.0;

        var dto = new BeamDesignDto { Gravity = gravity ?? "" };
        try { dto.Units = dm.GetPresentUnits().ToString(); } catch { }

        var frames = all ? AllFrames(dto.Notes)
            : frameNames is { Count: > 0 } named ? named.ToList()
            : SelectedFrames(dto.Notes);
        if (frames.Count == 0)
        {
            // The "nothing selected" hint applies only to a selection read. An empty named list
            // falls through to the selection, so it gets the hint too.
            if (!all && (frameNames is null || frameNames.Count == 0))
                dto.Notes.Add("No frame objects are selected in ETABS — select the beam's frame objects (every span of the line), then read again.");
            return dto;
        }

        cDesignConcrete? design = null;
        try { design = dm.DesignConcrete; }
        catch (Exception e) { dto.Notes.Add($"Couldn't reach ETABS's concrete frame design (SapModel.DesignConcrete): {BridgeErrors.Describe(e)}."); }

        if (design is not null)
        {
            var code = FoundationModelReader.Call(design, typeof(cDesignConcrete), "GetCode",
                new Dictionary<string, object>());
            if (code is not null)
                dto.Code = code.Values.OfType<string>().FirstOrDefault() ?? "";
            // Not every API version has GetResultsAvailable; ask only where it exists.
            var hasResults = typeof(cDesignConcrete).GetMethod("GetResultsAvailable");
            try
            {
                // The check runs only for a parameterless overload, and only a false result adds
                // the note; a throw or a different signature says nothing.
                if (hasResults is not null && hasResults.GetParameters().Length == 0
                    && hasResults.Invoke(design, []) is bool fresh
                    && !fresh)
                    dto.Notes.Add("ETABS has no concrete frame design results — run Design ▸ Concrete Frame Design ▸ Start Design/Check, then read again.");
            }
            catch { }
        }

        // Materials and sections are read once per name.
        var fy = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var sections = new Dictionary<string, SectionInfo>(StringComparer.Ordinal);
        var framing = FramingOverwrite(design, dto.Code);

        var notRead = 0;
        var notBeam = 0;
        var ecount = 0;
        var examples = new List<string>();
        foreach (var name in frames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var step = "FrameObj.GetDesignOrientation";
            var label = ""; var story = "";
            try
            {
                // Columns are left out at once; an orientation ETABS can't
                // answer leaves the frame in.
                var orientation = eFrameDesignOrientation.Null;
                // When the orientation call throws, orientation stays Null and the frame is kept
                // for the station check below.
                try { dm.FrameObj.GetDesignOrientation(name, ref orientation); } catch { }
                if (orientation == eFrameDesignOrientation.Column)
                {
                    notBeam++;
                    continue;
                }
                step = "FrameObj.GetLabelFromName";
                dm.FrameObj.GetLabelFromName(name, ref label, ref story);
                var frame = new BeamFrameDto { UniqueName = name, Label = label ?? "", Story = story ?? "" };

                step = "FrameObj.GetPoints";
                var pi = ""; var pj = "";
                // Without both end points there's no geometry or joint, so a failure is thrown and
                // counted as an error rather than skipped quietly.
                if (dm.FrameObj.GetPoints(name, ref pi, ref pj) != 0) throw new InvalidOperationException("GetPoints returned an error");
                frame.PointI = pi; frame.PointJ = pj;
                step = "PointObj.GetCoordCartesian";
                double x1 = 0, y1 = 0, z1 = 0;
                if (dm.PointObj.GetCoordCartesian(pi, ref x1, ref y1, ref z1) == 0)
                { frame.Xi = x1 * toIn; frame.Yi = y1 * toIn; frame.Zi = z1 * toIn; }
                if (dm.PointObj.GetCoordCartesian(pj, ref x1, ref y1, ref z1) == 0)
                { frame.Xj = x1 * toIn; frame.Yj = y1 * toIn; frame.Zj = z1 * toIn; }

                step = "the design results";
                if (design is not null) ReadStations(design, name, frame, toIn);
                // Frames with no design stations are dropped before any section is read, so a
                // column that wasn't caught by orientation falls out here.
                if (frame.Stations.Count == 0) { notRead++; continue; }   // no concrete beam design results

                step = "DesignConcrete.GetDesignSection";
                var prop = "";
                // The design section takes precedence over the analysis section because the design
                // may use an auto-selected or overwritten section; GetSection is only the
                // fallback.
                if (design is not null
                    && FoundationModelReader.Call(design, typeof(cDesignConcrete), "GetDesignSection",
                            new() { ["Name"] = name }) is { } ds
                    && ds.TryGetValue("PropName", out var pn) && pn is string pns) prop = pns;
                if (string.IsNullOrWhiteSpace(prop))
                {
                    step = "FrameObj.GetSection";
                    var sect = ""; var auto = "";
                    if (dm.FrameObj.GetSection(name, ref sect, ref auto) == 0) prop = sect ?? "";
                }
                frame.Section = prop;

                step = $"the section {prop}";
                // Sections are cached per name with an ordinal comparison, but materials use a
                // case-insensitive one.
                if (!sections.TryGetValue(prop, out var info))
                    sections[prop] = info = Section(prop, toIn, toPsi, fy);
                frame.Shape = info.Shape; frame.H = info.H; frame.B = info.B;
                frame.Fc = info.Fc; frame.Fy = info.Fy; frame.Fyt = info.Fyt;
                frame.CoverTop = info.CoverTop; frame.CoverBot = info.CoverBot;
                // FramingType is empty when the code has no framing interface.
                frame.FramingType = framing?.Invoke(name) ?? "";
                dto.Frames.Add(frame);
            }
            catch (Exception e)
            {
                ecount++;
                // Only the first five failures are described; the note adds "…" when there were
                // more.
                if (examples.Count < 5)
                    examples.Add($"frame {name}{(label != "" ? $" ({label} at {story})" : "")} at {step}: {BridgeErrors.Describe(e)}");
            }
        }

        if (notBeam > 0 && !all)
            dto.Notes.Add($"{notBeam} column(s) among the frames left out — only the beam's frames are read.");
        if (notRead > 0)
            dto.Notes.Add($"{notRead} {(all ? "" : "selected ")}frame(s) with no concrete beam design results left out — not a concrete beam, or Design ▸ Concrete Frame Design hasn't been run since the last change.");
        if (ecount > 0)
            dto.Notes.Add($"{ecount} frame(s) couldn't be read and are left out — ETABS answered with an error: {string.Join("; ", examples)}{(ecount > examples.Count ? "; …" : "")}.");
        if (dto.Frames.Count == 0) return dto;

        // The beam's columns come from ETABS's joint connectivity, not from the user.
        try { dto.Joints = Joints(dto.Frames, toIn, sections, fy, dto.Notes); }
        catch (Exception e) { dto.Notes.Add($"Couldn't read the columns at the beam's joints ({BridgeErrors.Describe(e)}) — set the clear spans by hand."); }

        ReadForces(dto, gravity, kip, ft);
        return dto;
    }

    /// <summary>
    /// Every frame object in the model, for the whole-model read; the caller
    /// leaves out columns and frames without beam design results.
    /// </summary>
    private List<string> AllFrames(List<string> notes)
    {
        try
        {
            int num = 0; string[] nm = Array.Empty<string>();
            if (dm.FrameObj.GetNameList(ref num, ref nm) == 0 && nm is not null)
                return nm.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            notes.Add("Couldn't list the frame objects (FrameObj.GetNameList).");
        }
        catch (Exception e) { notes.Add($"Couldn't list the frame objects (FrameObj.GetNameList): {BridgeErrors.Describe(e)}."); }
        return [];
    }

    /// <summary>
    /// Frame objects among the current selection, in ETABS's order, each once.
    /// </summary>
    private List<string> SelectedFrames(List<string> notes)
    {
        int num = 0; int[] types = Array.Empty<int>(); string[] names = Array.Empty<string>();
        try
        {
            if (dm.SelectObj.GetSelected(ref num, ref types, ref names) != 0 || num == 0
                || types is null || names is null) return new List<string>();
        }
        catch (Exception e) { notes.Add($"Couldn't read the selection (SelectObj.GetSelected): {BridgeErrors.Describe(e)}."); return new List<string>(); }
        var result = new List<string>();
        // The loop is capped by all three lengths, so short arrays can't index past their end.
        for (int i = 0; i < num && i < types.Length && i < names.Length; i++)
            if (types[i] == FrameType && !string.IsNullOrWhiteSpace(names[i]) && !result.Contains(names[i]))
                result.Add(names[i]);
        return result;
    }

    /// <summary>
    /// One beam's design stations from GetSummaryResultsBeam: locations in inch,
    /// flexural and longitudinal torsion areas in in², shear and transverse
    /// torsion areas per unit length in in²/in, each with its governing combination.
    /// </summary>
    private static void ReadStations(cDesignConcrete design, string frame, BeamFrameDto f, double toIn)
    {
        // Summary rows are parallel arrays in one dictionary; a column can come
        // back shorter than Location, so every column goes through At or Name.
        static double At(double[] r, int i) => i < r.Length ? r[i] : 0;
        // A short or null name reads as an empty string, so a missing governing combination never
        // throws.
        static string Name(string[] r, int i) => i < r.Length ? r[i] ?? "" : "";
        var s = FoundationModelReader.Call(design, typeof(cDesignConcrete),
            "GetSummaryResultsBeam", new() { ["Name"] = frame });
        if (s is null) return;
        var loc = Doubles(s, "Location", 0);
        if (loc.Length == 0) return;
        var topCombo = Strings(s, "TopCombo", 1);
        var botCombo = Strings(s, "BotCombo", 2);
        var vCombo = Strings(s, "VMajorCombo", 3);
        var tlCombo = Strings(s, "TLCombo", 4);
        var ttCombo = Strings(s, "TTCombo", 5);
        var topArea = Doubles(s, "TopArea", 1);
        var botArea = Doubles(s, "BotArea", 2);
        var vArea = Doubles(s, "VMajorArea", 3);
        var tlArea = Doubles(s, "TLArea", 4);
        // Pick falls back to position among arrays of the same type when a name is missing: index
        // 1 is the second double array, where Location is index 0. These indexes assume the
        // summary's double and string arrays come back in their declared order.
        var ttArea = Doubles(s, "TTArea", 5);
        // Errors and warnings are taken from the end of the string arrays (-2 and -1), so adding
        // string columns ahead of them leaves these picks unchanged.
        var errs = Strings(s, "ErrorSummary", -2);
        var warns = Strings(s, "WarningSummary", -1);
        for (int i = 0; i < loc.Length; i++)
            f.Stations.Add(new BeamStationDto
            {
                Location = loc[i] * toIn,
                TopCombo = Name(topCombo, i), TopArea = At(topArea, i) * toIn * toIn,
                BotCombo = Name(botCombo, i), BotArea = At(botArea, i) * toIn * toIn,
                VCombo = Name(vCombo, i), VArea = At(vArea, i) * toIn,
                TlCombo = Name(tlCombo, i), TlArea = At(tlArea, i) * toIn * toIn,
                TtCombo = Name(ttCombo, i), TtArea = At(ttArea, i) * toIn,
            });
        f.Errors = Distinct(errs);
        f.Warnings = Distinct(warns);
    }

    /// <summary>
    /// One beam section's geometry and materials, inch and psi.
    /// </summary>
    private SectionInfo Section(string prop, double toIn, double toPsi,
                                Dictionary<string, double?> materials)
    {
        var shape = "";
        var file = ""; var mat = ""; var notes = ""; var guid = "";
        int color = 0;
        double? h = null; double? b = null;

        // Rectangular frame section.
        try
        {
            double hm0 = 0, bm0 = 0;
            if (dm.PropFrame.GetRectangle(prop, ref file, ref mat,
                    ref hm0, ref bm0, ref color, ref notes, ref guid) == 0
                && hm0 > 0 && bm0 > 0)
            { h = hm0 * toIn; b = bm0 * toIn; shape = "rectangle"; }
        }
        catch { }

        // The tee is tried only when no usable rectangle was found; its material replaces the
        // rectangle's only when MatProp is a string.
        if (shape == "")
        {
            // A concrete tee: T3 carries the overall depth, TwF the web width.
            var def = FoundationModelReader.Call(dm.PropFrame, typeof(cPropFrame), "GetConcreteTee",
                new() { ["Name"] = prop });
            if (def is not null && Num(def, "T3") is double t3 && t3 > 0
                && Num(def, "TwF") is double twf && twf > 0)
            {
                h = t3 * toIn; b = twf * toIn; shape = "tee";
                // A tee without MatProp keeps mat as left by the failed rectangle call, which can
                // leave f'c null.
                mat = def.TryGetValue("MatProp", out var m) && m is string ms ? ms : mat;
            }
        }

        double? fyLong = null; double? fyConfine = null;
        double? cov0 = null; double? cov1 = null;
        try
        {
            // Longitudinal and confinement rebar materials, then the covers.
            string matLong = "", matConfine = "";
            double cover0 = 0, cover1 = 0, topLeft = 0, topRight = 0, botLeft = 0, botRight = 0;
            if (dm.PropFrame.GetRebarBeam(prop, ref matLong, ref matConfine, ref cover0, ref cover1,
                    ref topLeft, ref topRight, ref botLeft, ref botRight) == 0)
            {
                fyLong = RebarFy(matLong, toPsi, materials);
                fyConfine = RebarFy(matConfine, toPsi, materials);
                // Covers of zero or less are left null rather than reported as 0 inch.
                if (cover0 > 0) cov0 = cover0 * toIn;
                if (cover1 > 0) cov1 = cover1 * toIn;
            }
        }
        catch { }

        return new SectionInfo(
            shape,
            h, b,
            ConcreteFc(mat, toPsi, materials),
            fyLong, fyConfine, cov0, cov1);
    }

    /// <summary>f'c of a concrete material, psi (memoised by name).</summary>
    private double? ConcreteFc(string mat, double toPsi, Dictionary<string, double?> cache)
    {
        if (string.IsNullOrWhiteSpace(mat)) return null;
        // The cache is shared with RebarFy, so the "c:" and "r:" prefixes keep a concrete and a
        // rebar material of the same name apart. A failed read is cached as null too, so it isn't
        // asked again.
        if (cache.TryGetValue("c:" + mat, out var hit)) return hit;
        double? fc = null;
        try
        {
            double fcModel = 0, fcsFactor = 0, strainAtFc = 0, strainUltimate = 0;
            double finalSlope = 0, frictionAngle = 0, dilatationalAngle = 0;
            bool lightweight = false;
            int ssType = 0, ssHysType = 0;
            if (dm.PropMaterial.GetOConcrete_1(mat, ref fcModel, ref lightweight, ref fcsFactor, ref ssType,
                    ref ssHysType, ref strainAtFc, ref strainUltimate, ref finalSlope, ref frictionAngle,
                    ref dilatationalAngle, 0) == 0 && fcModel > 0)
                fc = fcModel * toPsi;
        }
        catch { }
        // A failed or nonpositive f'c is memoised as null as well.
        cache["c:" + mat] = fc;
        return fc;
    }

    /// <summary>Rebar fy, psi (memoised by name). GetRebarBeam gives the names.</summary>
    private double? RebarFy(string mat, double toPsi, Dictionary<string, double?> cache)
    {
        if (string.IsNullOrWhiteSpace(mat)) return null;
        if (cache.TryGetValue("r:" + mat, out var hit)) return hit;
        double? fy = null;
        try
        {
            double fyModel = 0, fu = 0, efy = 0, efu = 0;
            double strainAtHardening = 0, strainUltimate = 0, finalSlope = 0;
            int ssType = 0, ssHysType = 0;
            bool caltransDefaults = false;
            if (dm.PropMaterial.GetORebar_1(mat, ref fyModel, ref fu, ref efy, ref efu,
                    ref ssType, ref ssHysType, ref strainAtHardening, ref strainUltimate, ref finalSlope,
                    ref caltransDefaults, 0) == 0 && fyModel > 0)
                fy = fyModel * toPsi;
        }
        catch { }
        cache["r:" + mat] = fy;
        return fy;
    }

    /// <summary>
    /// The framing-type overwrite per frame, read through the ACI 318 design-code
    /// interface the model's code names. null where the code has no such interface.
    /// </summary>
    private static Func<string, string?>? FramingOverwrite(cDesignConcrete? design, string code)
    {
        if (design is null) return null;
        // Spaces are removed and the name is upper-cased before matching, so for example "ACI
        // 318-14" matches ACI318-14. Any code outside these four gives a null framing reader, and
        // FramingType stays empty.
        string? prop = code.Replace(" ", "").ToUpperInvariant() switch
        {
            var c when c.StartsWith("ACI318-08") => "ACI318_08_IBC2009",
            var c when c.StartsWith("ACI318-11") => "ACI318_11",
            var c when c.StartsWith("ACI318-14") => "ACI318_14",
            var c when c.StartsWith("ACI318-19") => "ACI318_19",
            _ => null,
        };
        var pi = prop is null ? null : typeof(cDesignConcrete).GetProperty(prop);
        object? ace;
        try { ace = pi?.GetValue(design); } catch { return null; }
        if (pi is null || ace is null) return null;
        return frame =>
        {
            var ov = FoundationModelReader.Call(ace, pi.PropertyType, "GetOverwrite",
                new() { ["Name"] = frame, ["Item"] = 1 });
            // An overwrite missing or unreadable reads as 0, which maps to "", the same as an
            // unknown value.
            double v = ov is not null && Num(ov, "Value") is double d ? d : 0;
            // The value comes back as a double, so it is rounded before it is matched against the
            // integer codes.
            return (int)Math.Round(v) switch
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
    /// The joints at the ends of the beam's frames, in inches, each with the
    /// columns that meet it.
    /// </summary>
    private List<BeamJointDto> Joints(List<BeamFrameDto> frames, double toIn,
        Dictionary<string, SectionInfo> sections, Dictionary<string, double?> materials,
        List<string> notes)
    {
        var joints = new Dictionary<string, BeamJointDto>(StringComparer.Ordinal);
        foreach (var fr in frames)
        {
            if (!joints.ContainsKey(fr.PointI))
                joints[fr.PointI] = new BeamJointDto { UniqueName = fr.PointI, X = fr.Xi, Y = fr.Yi, Z = fr.Zi };
            if (!joints.ContainsKey(fr.PointJ))
                joints[fr.PointJ] = new BeamJointDto { UniqueName = fr.PointJ, X = fr.Xj, Y = fr.Yj, Z = fr.Zj };
        }

        foreach (var j in joints.Values)
        {
            var l1 = ""; var st = "";
            try { if (dm.PointObj.GetLabelFromName(j.UniqueName, ref l1, ref st) == 0) j.Label = l1 ?? ""; } catch { }
        }

        // The frame objects at each joint that aren't the beam's own, from the
        // point's connectivity.
        var beamFrames = frames.Select(f => f.UniqueName).ToHashSet(StringComparer.Ordinal);
        var incident = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        bool ok = true;
        foreach (var joint in joints.Keys)
        {
            var r = FoundationModelReader.Call(dm.PointObj, typeof(cPointObj), "GetConnectivity",
                new() { ["Name"] = joint });
            // One joint whose connectivity can't be read abandons the connectivity results for
            // every joint and switches to the full frame walk below.
            if (r is not { } res || !res.TryGetValue("ObjectType", out var t) || t is not int[] objType
                || !res.TryGetValue("ObjectName", out var o) || o is not string[] objName)
            { ok = false; break; }
            // Zip stops at the shorter array, so a mismatch between the type and name arrays drops
            // trailing entries rather than throwing.
            incident[joint] = Enumerable.Zip(objType, objName)
                .Where(p => p.First == FrameType && !beamFrames.Contains(p.Second))
                .Select(p => p.Second).ToList();
        }

        if (!ok)
        {
            // Where the connectivity can't be read, walk every frame object's
            // end points instead.
            incident.Clear();
            foreach (var joint in joints.Keys) incident[joint] = new List<string>();
            int n = 0; string[] all = Array.Empty<string>();
            if (dm.FrameObj.GetNameList(ref n, ref all) == 0 && all is not null)
                foreach (var name in all)
                {
                    var pa = ""; var pb = "";
                    if (!string.IsNullOrWhiteSpace(name) && !beamFrames.Contains(name)
                        && dm.FrameObj.GetPoints(name, ref pa, ref pb) == 0)
                    {
                        // A frame that starts and ends at the same joint is added twice; the
                        // Distinct below keeps it once.
                        if (incident.TryGetValue(pa, out var a)) a.Add(name);
                        if (incident.TryGetValue(pb, out var b)) b.Add(name);
                    }
                }
        }

        int weird = 0;
        foreach (var (joint, names) in incident)
        {
            var j = joints[joint];
            foreach (var frame in names.Distinct(StringComparer.Ordinal))
            {
                var pa = ""; var pb = "";
                if (dm.FrameObj.GetPoints(frame, ref pa, ref pb) != 0) continue;
                // When both ends equal the joint, pa is the joint and other becomes pb, the same
                // point, so plumb fails on height.
                var other = pa == joint ? pb : pa;
                double ox = 0, oy = 0, oz = 0;
                if (dm.PointObj.GetCoordCartesian(other, ref ox, ref oy, ref oz) != 0) continue;
                ox *= toIn; oy *= toIn; oz *= toIn;
                // ETABS's design orientation decides where it answers: a column
                // is a column, a beam or a brace is not. Otherwise a frame whose
                // far end is plumb above or below the joint counts as a column.
                var orientation = eFrameDesignOrientation.Null;
                try { dm.FrameObj.GetDesignOrientation(frame, ref orientation); } catch { }
                // Plumb means within 1 inch in plan and more than 1 inch apart in height. A frame
                // whose far end sits on the same level as the joint is never plumb, however close
                // it is in plan.
                bool plumb = Math.Abs(ox - j.X) <= PlumbIn && Math.Abs(oy - j.Y) <= PlumbIn && Math.Abs(oz - j.Z) > PlumbIn;
                // An orientation ETABS reports as Beam or Brace is never a column, even when
                // plumb. Only a frame with no definite orientation (for example Null, when the
                // call throws) falls back to the plumb test.
                if (orientation == eFrameDesignOrientation.Column
                    || (orientation != eFrameDesignOrientation.Beam
                        && orientation != eFrameDesignOrientation.Brace && plumb))
                {
                    // A column counts as below only when its far end is lower than the joint. A
                    // plumb frame is always more than 1 inch away in height, so above and below
                    // never tie.
                    var c = new BeamColumnDto { UniqueName = frame, Below = oz < j.Z };
                    var l2 = ""; var st2 = "";
                    if (dm.FrameObj.GetLabelFromName(frame, ref l2, ref st2) == 0)
                    { c.Label = l2 ?? ""; c.Story = st2 ?? ""; }
                    var cprop = ""; var cauto = "";
                    if (dm.FrameObj.GetSection(frame, ref cprop, ref cauto) == 0 && !string.IsNullOrWhiteSpace(cprop))
                    {
                        c.Section = cprop;
                        (c.T3, c.T2, c.Diameter, c.Shape) = ColumnSize(cprop, toIn);
                        // Only sections that are neither rectangles nor circles are counted here;
                        // a failed GetSection is skipped without a count.
                        if (c.T3 is null && c.Diameter is null) weird++;
                    }
                    double ang = 0; bool advanced = false;
                    if (dm.FrameObj.GetLocalAxes(frame, ref ang, ref advanced) == 0) c.Angle = ang;
                    j.Columns.Add(c);
                }
            }
        }
        if (weird > 0)
            notes.Add($"{weird} column(s) at the beam's joints whose section is neither a rectangle nor a circle — set the clear span by hand where it matters.");

        var result = new List<BeamJointDto>(joints.Count);
        foreach (var j in joints.Values) result.Add(j);
        return result;
    }

    /// <summary>T3/T2 (rectangle) or Diameter (circle), inch, of a column section.</summary>
    private (double? T3, double? T2, double? D, string Shape) ColumnSize(string prop, double toIn)
    {
        string file = "", mat = "", notes = "", guid = "";
        int color = 0;
        try
        {
            double t3 = 0, t2 = 0;
            if (dm.PropFrame.GetRectangle(prop, ref file, ref mat, ref t3,
                    ref t2, ref color, ref notes, ref guid) == 0
                && t3 > 0 && t2 > 0)
                return (t3 * toIn, t2 * toIn, null, "rectangle");

            double diameter = 0;
            if (dm.PropFrame.GetCircle(prop, ref file, ref mat, ref diameter, ref color, ref notes, ref guid) == 0
                && diameter > 0)
                return (null, null, diameter * toIn, "circle");
        }
        catch { }
        return (null, null, null, "");
    }

    /// <summary>
    /// Vg and Pu per frame, from ETABS's analysis results. Vg is the largest
    /// shear near each end under one gravity combination; Pu is the largest
    /// axial force, either sign, over the combinations the concrete design used,
    /// with the force envelope along the frame over the same combinations.
    /// </summary>
    private void ReadForces(BeamDesignDto dto, string? gravity,
        double toKip, double toFt)
    {
        // Stations are in the model's length unit.
        var toIn = toFt * 12;
        if (!string.IsNullOrWhiteSpace(gravity))
        {
            try
            {
                // Output selection is global ETABS state. Vg must be read before the strength
                // combinations are selected below, because Select clears whatever was selected
                // before.
                Select([gravity]);
                int rows = 0;
                foreach (var f in dto.Frames)
                {
                    var forces = Forces(f.UniqueName);
                    if (forces.Count == 0) continue;
                    rows++;
                    // Vg at each end is the largest shear within the end tenth of the frame.
                    var lo = forces.Min(r => r.Sta);
                    var hi = forces.Max(r => r.Sta);
                    // The end zone is a tenth of the station span: for stations from 0 to 20 ft,
                    // edge is 2 ft, so VgI takes stations at 2 ft or less and VgJ those at 18 ft
                    // or more. With a single station lo equals hi, and both ends read the same
                    // row.
                    var edge = 0.1 * (hi - lo);
                    // V2 is taken by magnitude, so the shear sign at either end doesn't matter.
                    // DefaultIfEmpty keeps Max from throwing when no row falls inside the zone.
                    f.VgI = forces.Where(r => r.Sta <= lo + edge).Select(r => Math.Abs(r.V2) * toKip).DefaultIfEmpty(0).Max();
                    f.VgJ = forces.Where(r => r.Sta >= hi - edge).Select(r => Math.Abs(r.V2) * toKip).DefaultIfEmpty(0).Max();
                }
                if (rows == 0)
                    dto.Notes.Add($"No results for \"{gravity}\" on the beam's frames — run the analysis (not only the design), or pick another combination for Vg.");
            }
            catch (Exception e)
            {
                dto.Notes.Add($"Couldn't read Vg from \"{gravity}\" (Results.FrameForce): {BridgeErrors.Describe(e)}.");
            }
        }

        // Pu is the largest axial force, either sign, over the combinations
        // ETABS's concrete design uses; with none to be read, over every
        // combination in the model.
        try
        {
            int nc = 0; string[] code = Array.Empty<string>();
            // Unlike the design object in GetBeamDesign, this reads dm.DesignConcrete directly; a
            // throw here only empties the list and leads to the fallback.
            try { if (dm.DesignConcrete.GetComboStrength(ref nc, ref code) != 0 || code is null) code = Array.Empty<string>(); }
            catch { code = Array.Empty<string>(); }
            dto.StrengthCombos = code.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (dto.StrengthCombos.Count == 0)
            {
                // Without the design's combinations, fall back to every
                // combination in the model.
                int nx = 0; string[] all = Array.Empty<string>();
                if (dm.RespCombo.GetNameList(ref nx, ref all) == 0 && all is not null)
                    dto.StrengthCombos = all.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                // With no combinations at all, Pu, PuCombo and the envelope stay unset, and no
                // note is added.
                if (dto.StrengthCombos.Count == 0) return;
                dto.Notes.Add("ETABS's concrete design combinations couldn't be read (DesignConcrete.GetComboStrength) — Pu is the largest over every combination.");
            }
            // This replaces the gravity selection made above, so every read of Forces from here on
            // sees only the strength combinations.
            Select(dto.StrengthCombos);
            foreach (var f in dto.Frames)
            {
                var forces = Forces(f.UniqueName);
                if (forces.Count == 0) continue;
                // Forces is never empty here, so MaxBy always returns a row. Tension and
                // compression compete by magnitude, and Pu keeps only the size, not the sign.
                var worst = forces.MaxBy(r => Math.Abs(r.P));
                f.Pu = Math.Abs(worst.P) * toKip;
                f.PuCombo = worst.Case;
                // The envelope along the frame: location in inch, shears in
                // kip, moments and torsion in kip·ft.
                f.Forces = forces.GroupBy(r => Math.Round(r.Sta * toIn, 3)).OrderBy(g => g.Key)
                    .Select(g => new BeamForceDto
                    {
                        Location = g.Key,
                        M3Max = g.Max(r => r.M3) * toKip * toFt,
                        M3Min = g.Min(r => r.M3) * toKip * toFt,
                        V2Max = g.Max(r => r.V2) * toKip,
                        V2Min = g.Min(r => r.V2) * toKip,
                        TMax = g.Max(r => r.T) * toKip * toFt,
                        TMin = g.Min(r => r.T) * toKip * toFt,
                    }).ToList();
            }
        }
        catch (Exception e)
        {
            dto.Notes.Add($"Couldn't read the axial force over the strength combinations (Results.FrameForce): {BridgeErrors.Describe(e)}.");
        }
    }

    /// <summary>
    /// Selects exactly the given names for output, as combinations and as cases.
    /// </summary>
    private void Select(IEnumerable<string> names)
    {
        // Deselecting first means the results hold exactly these names and none left selected by
        // the user or by an earlier read.
        dm.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (var name in names)
        {
            // Each name is tried both as a combination and as a case; the call for the kind it
            // isn't may fail or return an error code, which is ignored.
            try { dm.Results.Setup.SetComboSelectedForOutput(name, true); } catch { }
            try { dm.Results.Setup.SetCaseSelectedForOutput(name, true); } catch { }
        }
    }

    private readonly record struct ForceRow(double Sta, string Case, double P, double V2, double T, double M3);

    /// <summary>
    /// One frame's forces at every output station, for every case and
    /// combination selected for output.
    /// </summary>
    private List<ForceRow> Forces(string frame)
    {
        // ObjectElm: the results of the frame object's elements, at the object's stations.
        int n = 0;
        string[] objNames = Array.Empty<string>(), elmNames = Array.Empty<string>();
        string[] cases = Array.Empty<string>(), stepTypes = Array.Empty<string>();
        double[] stas = Array.Empty<double>(), elmStas = Array.Empty<double>(), stepNums = Array.Empty<double>();
        double[] p = Array.Empty<double>(), v2 = Array.Empty<double>(), v3 = Array.Empty<double>();
        double[] t = Array.Empty<double>(), m2 = Array.Empty<double>(), m3 = Array.Empty<double>();
        var rows = new List<ForceRow>();
        if (dm.Results.FrameForce(frame, eItemTypeElm.ObjectElm, ref n, ref objNames, ref stas, ref elmNames,
                ref elmStas, ref cases, ref stepTypes, ref stepNums, ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0) return rows;
        // Rows are capped by the shortest of the station, axial and shear arrays. Torsion and M3
        // default to 0 when their arrays are short.
        for (int i = 0; i < n && i < stas.Length && i < p.Length && i < v2.Length; i++)
            rows.Add(new ForceRow(stas[i], i < cases.Length ? cases[i] ?? "" : "",
                 p[i], v2[i],
                 i < t.Length ? t[i] : 0, i < m3.Length ? m3[i] : 0));
        return rows;
    }

    private static double? Num(Dictionary<string, object> values, string name)
        => values.TryGetValue(name, out var v) && v is double d ? d : null;

    /// <summary>
    /// One named array from a reflected call's outputs, else the one at its
    /// position among the arrays of that type (negative counts from the end).
    /// </summary>
    private static T[] Pick<T>(Dictionary<string, object> r, string name, int index)
    {
        if (r.TryGetValue(name, out var v) && v is T[] d) return d;
        var arrays = r.Values.OfType<T[]>().ToList();
        // For example, index -1 with three arrays picks arrays[2]. An index out of range gives an
        // empty array, never a throw.
        int i = index < 0 ? arrays.Count + index : index;
        return i >= 0 && i < arrays.Count ? arrays[i] : Array.Empty<T>();
    }

    private static double[] Doubles(Dictionary<string, object> row, string name, int index)
        => Pick<double>(row, name, index);

    private static string[] Strings(Dictionary<string, object> row, string name, int index)
        => Pick<string>(row, name, index);

    /// <summary>
    /// Blank entries and ETABS's "No Message" are dropped, so a frame with nothing to report gets
    /// an empty string.
    /// </summary>
    private static string Distinct(string[] messages)
        => string.Join("; ", messages.Where(m => !string.IsNullOrWhiteSpace(m)
            && !string.Equals(m.Trim(), "No Message", StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Trim()).Distinct());

    private sealed record SectionInfo(string Shape,
        double? H, double? B,
        double? Fc, double? Fy, double? Fyt,
        double? CoverTop, double? CoverBot);
}
