/*
 * Reads piers and Column-oriented frames from the live ETABS model through the cSapModel given to
 * the constructor, and turns them into DTOs for the web pages. GetMembers and GetPierModel list
 * the members, attach each member's section (GetMembers through GetMemberGeometry), and then
 * attach forces. Those forces come from ETABS's design-force table through DesignForces.Read when
 * asked for and the filtered set isn't empty. Otherwise they are analysis rows from Results, read
 * after the output selection is reset to the requested names or, with none given, the strength
 * combinations. Lengths become inches and strengths psi through factors built from the model's
 * present units, while forces and moments are scaled by the matching force and moment factors.
 * Most failed API calls become notes on the returned DTO instead of exceptions, so a page still
 * gets whatever could be read.
 */
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Reads the members of the open ETABS model — piers and column (frame) members —
/// with their geometry, concrete strength, single-layer rectangular column rebar,
/// wall panels and forces, for the web pages to run their checks on. Section
/// dimensions come back in inches and concrete and rebar strengths in psi.
/// </summary>
public sealed class MemberDataReader
{
    /// <summary>
    /// The model handle every read goes through; results output selection changed through it stays
    /// set in the model after a method returns.
    /// </summary>
    private readonly cSapModel model;

    // ETABS object-type codes returned by SelectObj.GetSelected — 2 is a frame,
    // 5 an area.
    private const int FrameType = 2;
    private const int AreaType = 5;

    public MemberDataReader(cSapModel sapModel) => model = sapModel;

    /// <summary>The pier or column member selected in the ETABS window now, or null if
    /// the selection holds neither. An area with a pier label wins over a frame; a frame
    /// with a pier label is reported as that pier, otherwise as a column when its design
    /// orientation is Column.</summary>
    public MemberRefDto? GetSelectedMember()
    {
        var sel = model.SelectObj;
        // GetSelected fills n and the parallel arrays types and names, one entry per selected
        // object.
        int n = 0;
        int[] types = Array.Empty<int>();
        string[] names = Array.Empty<string>();
        // A nonzero return code or an empty selection both give null.
        if (sel.GetSelected(ref n, ref types, ref names) != 0 || n == 0)
            return null;

        // Areas are scanned in a pass of their own before any frame, so a pier found through an
        // area wins even when a frame comes earlier in the selection arrays.
        for (int i = 0; i < n; i++)
        {
            if (types[i] != AreaType) continue;
            string pier = "";
            // An area whose pier lookup fails, or whose pier is blank or "None", is skipped so the
            // scan goes on to the next selected object.
            if (model.AreaObj.GetPier(names[i], ref pier) != 0 || !HasLabel(pier)) continue;
            string label = "", story = "";
            // The return code isn't checked; if the call fails, story stays "" and the pier is
            // reported without a story.
            model.AreaObj.GetLabelFromName(names[i], ref label, ref story);
            // A pier's UniqueName is its label, because PierRows and PierDesignRows find a pier's
            // rows by label.
            return new MemberRefDto { Kind = "pier", Label = pier, UniqueName = pier, Story = story };
        }
        for (int i = 0; i < n; i++)
        {
            if (types[i] != FrameType) continue;
            string label = "", story = "";
            // The label is read before the pier test because the column branch below returns it as
            // the member's Label.
            model.FrameObj.GetLabelFromName(names[i], ref label, ref story);
            string pier = "";
            // A frame assigned to a pier is reported as that pier, ahead of any column test.
            if (model.FrameObj.GetPier(names[i], ref pier) == 0 && HasLabel(pier))
                return new MemberRefDto { Kind = "pier", Label = pier, UniqueName = pier, Story = story };
            eFrameDesignOrientation o = eFrameDesignOrientation.Null;
            // Frames that fail the orientation read or aren't Column-oriented (beams, braces) are
            // passed over, and the loop moves on to the next frame.
            if (model.FrameObj.GetDesignOrientation(names[i], ref o) == 0 && o == eFrameDesignOrientation.Column)
                return new MemberRefDto { Kind = "column", Label = label, UniqueName = names[i], Story = story };
        }
        // Reached when no selected area or frame qualified, including selections of only points or
        // links.
        return null;
    }

    /// <summary>The force rows of one member under the given cases (the strength
    /// combinations when none are given): columns by station, piers by location.
    /// Either the run's design forces, when asked for and ETABS has them for this
    /// member, or the analysis forces of those cases.</summary>
    public List<MemberForceRowDto> GetMemberForces(string kind, string name, string story,
        IReadOnlyList<string> caseNames, bool designForces = false)
    {
        // ETABS's design-force table first, when that's what's asked for. A pier's
        // rows are found by its label, a column's by its frame (or its label and
        // story); anything else falls through to the analysis rows below.
        if (designForces && DesignForces.Read(model, kind, out _) is { } design)
        {
            // DesignForces.Read returns null when it has no table for this kind, and its note is
            // discarded here. The rows kept are those of this member whose combination passes
            // InCases for the requested names.
            var dRows = (kind == "pier" ? PierDesignRows(design, name, story)
                                        : ColumnDesignRows(design, name))
                .Where(r => DesignForces.InCases(r.Combo, caseNames))
                .Select(r => new MemberForceRowDto
                {
                    Kind = kind, Story = r.Story, Label = r.Label,
                    UniqueName = kind == "pier" ? r.Label : name,
                    Combo = r.Combo, StepType = "", Location = r.Location, Station = r.Station,
                    P = r.P, M2 = r.M2, M3 = r.M3, Source = "design",
                }).ToList();
            // An empty design set, whether there are no rows for this member or none in these
            // cases, falls through to the analysis forces instead of returning an empty list.
            if (dRows.Count > 0) return dRows;
        }

        // fk, mk and lf scale the present units' forces, moments and lengths. The enum is passed
        // as its integer code.
        var (fk, mk, lf) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
        // A null or empty caseNames means the strength combinations for this kind; the property
        // pattern covers both cases.
        var combos = caseNames is { Count: > 0 } ? caseNames : StrengthCombos(kind);
        // Output selection is model-wide, so it is cleared first; otherwise combinations chosen by
        // an earlier read would add rows here.
        model.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in combos)
        {
            // Each name is selected both as a combination and as a load case, so the list may mix
            // the two. Only the case call is guarded, so a throw from it for a name that is only a
            // combination is ignored.
            model.Results.Setup.SetComboSelectedForOutput(c, true);
            try { model.Results.Setup.SetCaseSelectedForOutput(c, true); } catch { }
        }
        // Piers are filtered by label and story inside PierRows; a column's rows come from a
        // FrameForce call on its own frame name.
        return kind == "pier"
            ? PierRows(name, story, fk, mk)
            : ColumnRows(name, fk, mk, lf);
    }

    /// <summary>A pier's design rows: by label, and by story when one is given.</summary>
    private static IEnumerable<DesignForces.Row> PierDesignRows(List<DesignForces.Row> design,
        string pier, string story)
        => design.Where(r => string.Equals(r.Label, pier, StringComparison.OrdinalIgnoreCase)
            && (story.Length == 0 || string.Equals(r.Story, story, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A column's design rows: by its frame name, or else by the frame's label
    /// and story.</summary>
    private IEnumerable<DesignForces.Row> ColumnDesignRows(List<DesignForces.Row> design, string frame)
    {
        // Materialised with ToList so the count test and the returned sequence don't filter the
        // table twice.
        var byFrame = design.Where(r => string.Equals(r.UniqueName, frame, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byFrame.Count > 0) return byFrame;
        string label = "", story = "";
        // The return code isn't checked, but a throw returns no rows, and a blank label (for
        // example one left as "" by a failed call) returns none either. This way a blank label
        // never matches every design row that has no label.
        try { model.FrameObj.GetLabelFromName(frame, ref label, ref story); }
        catch { return Array.Empty<DesignForces.Row>(); }
        if (string.IsNullOrWhiteSpace(label)) return Array.Empty<DesignForces.Row>();
        // Label and story must both match, since a column label alone repeats from story to story
        // and the story narrows it to this frame.
        return design.Where(r => string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Story, story, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One pier's analysis rows (or, when <paramref name="pier"/> is null, every
    /// pier's). An empty story matches any. Repeated rows of the same pier, story,
    /// combination and location are numbered as steps.</summary>
    private List<MemberForceRowDto> PierRows(string? pier, string story, double fk, double mk)
    {
        // PierForce fills all of these as parallel arrays with n entries each.
        int n = 0;
        string[] stories = Array.Empty<string>(), name = Array.Empty<string>(), combo = Array.Empty<string>();
        string[] capEnd = Array.Empty<string>();
        double[] p = Array.Empty<double>(), v2 = Array.Empty<double>(), v3 = Array.Empty<double>(), t = Array.Empty<double>();
        double[] m2 = Array.Empty<double>(), m3 = Array.Empty<double>();
        var rows = new List<MemberForceRowDto>();
        // A nonzero return gives an empty list without a note; each caller reports that in its own
        // way.
        if (model.Results.PierForce(ref n, ref stories, ref name, ref combo, ref capEnd,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0)
            return rows;
        // For each key, holds the index of its latest occurrence: 0 after the first row, 1 after
        // the second, and so on.
        var marks = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            // A null pier keeps every pier, which is how GetMembers reads all piers in one call;
            // names compare case-insensitively.
            if (pier is not null && !string.Equals(name[i], pier, StringComparison.OrdinalIgnoreCase)) continue;
            if (story.Length > 0 && !string.Equals(stories[i], story, StringComparison.OrdinalIgnoreCase)) continue;
            // The key joins label, story, combination and location in the same order the second
            // pass rebuilds it from Label, Story, Combo and Location. Example: three rows for
            // P1|L2|DCon1|Top get marks 0, 1 and 2, giving StepType "", "step 2" and "step 3". The
            // second pass then changes the first "" to "step 1". A key seen once keeps "" because
            // its mark stays 0.
            string key = $"{name[i]}|{stories[i]}|{combo[i]}|{capEnd[i]}";
            // After the loop, each key's mark is its row count minus one, which the pass below
            // reads.
            marks[key] = marks.TryGetValue(key, out int prev) ? prev + 1 : 0;
            rows.Add(new MemberForceRowDto
            {
                Kind = "pier", Story = stories[i], Label = name[i], UniqueName = name[i],
                Combo = combo[i], StepType = marks[key] == 0 ? "" : $"step {marks[key] + 1}",
                Location = capEnd[i], Station = null,
                P = p[i] * fk, M2 = m2[i] * mk, M3 = m3[i] * mk,
                Source = "analysis",
            });
        }
        // The first row of a key that repeats is its step 1.
        foreach (var r in rows.Where(r => r.StepType.Length == 0))
            if (marks.TryGetValue($"{r.Label}|{r.Story}|{r.Combo}|{r.Location}", out int m) && m > 0)
                r.StepType = "step 1";
        // Rows keep ETABS's order; only StepType is rewritten after the fact.
        return rows;
    }

    /// <summary>
    /// Analysis rows of one frame object, one per output station and step, each carrying the
    /// frame's label and story.
    /// </summary>
    private List<MemberForceRowDto> ColumnRows(string frame, double fk, double mk, double lf)
    {
        string label = "", story = "";
        // The return code isn't checked; a failed call leaves the label and story empty on every
        // row.
        model.FrameObj.GetLabelFromName(frame, ref label, ref story);
        int n = 0;
        string[] obj = Array.Empty<string>(), elm = Array.Empty<string>(),
                 lCase = Array.Empty<string>(), step = Array.Empty<string>();
        double[] loc = Array.Empty<double>(), elmSta = Array.Empty<double>(), stepNum = Array.Empty<double>(),
                 p = Array.Empty<double>(), v2 = Array.Empty<double>(),
                 v3 = Array.Empty<double>(), t = Array.Empty<double>(), m2 = Array.Empty<double>(),
                 m3 = Array.Empty<double>();
        var rows = new List<MemberForceRowDto>();
        // ObjectElm asks for results of the named frame object. A nonzero return gives an empty
        // list, while a throw reaches the caller (GetMembers counts it as a failure).
        if (model.Results.FrameForce(frame, eItemTypeElm.ObjectElm, ref n, ref obj, ref loc,
            ref elm, ref elmSta, ref lCase, ref step, ref stepNum,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0)
            return rows;
        // The station is scaled by lf. Location holds it as text with up to three decimals and
        // Station as a number: a station of 6.5 gives "6.5" and 6.5. A null step type becomes "".
        for (int i = 0; i < n; i++)
            rows.Add(new MemberForceRowDto
            {
                Kind = "column", Story = story, Label = label, UniqueName = frame,
                Combo = lCase[i], StepType = step[i] ?? "",
                Location = (loc[i] * lf).ToString("0.###"), Station = loc[i] * lf,
                P = p[i] * fk, M2 = m2[i] * mk, M3 = m3[i] * mk,
                Source = "analysis",
            });
        return rows;
    }

    /// <summary>The members the designer can pick, each with its geometry and the
    /// forces of all of them under the given cases: the run's design forces when
    /// asked for and ETABS has them, else the analysis forces.</summary>
    public MembersDto GetMembers(string kind, IReadOnlyList<string> caseNames, bool designForces = false)
    {
        var dto = new MembersDto { Kind = kind };
        // The units name is best-effort; if the call throws, Units keeps its default.
        try { dto.Units = model.GetPresentUnits().ToString(); } catch { }

        if (kind == "pier") ListPiers(dto); else ListColumns(dto);
        // With no members, no geometry or forces are read; the listing's note stays on the DTO.
        if (dto.Members.Count == 0) return dto;

        var oddSections = new List<string>();
        // Each member's section is read separately; one that throws keeps the member in the list
        // with no Geometry and adds a line to the note below.
        foreach (var m in dto.Members)
        {
            try { m.Geometry = GetMemberGeometry(kind, m.UniqueName, m.Story); }
            catch (Exception ex) { oddSections.Add($"{m.Label} at {m.Story}: {BridgeErrors.Describe(ex)}"); }
        }
        // The note lists at most five members. With seven failures, for example, it names five and
        // ends with "; …".
        if (oddSections.Count > 0)
            dto.Notes.Add($"{oddSections.Count} {kind}(s) whose section couldn't be read: {string.Join("; ", oddSections.Take(5))}{(oddSections.Count > 5 ? "; …" : "")}.");

        if (designForces)
        {
            // A null result means no design table; designNote then says why, and is used below.
            var dRows = DesignForces.Read(model, kind, out string designNote);
            if (dRows is not null)
            {
                // Frame keys: a column's row may already name its frame, else the
                // members' label+story join supplies it; a pier's is the label.
                var frames = dto.Members.Select(m => m.UniqueName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var byStoryLabel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in dto.Members)
                    byStoryLabel.TryAdd(m.Label + "|" + m.Story, m.UniqueName);
                // A row's UniqueName is chosen in this order: a pier's label; a column row's own
                // frame when it is a listed member; the frame found by the row's label and story;
                // and otherwise the row's name unchanged.
                dto.Forces = dRows
                    .Where(r => DesignForces.InCases(r.Combo, caseNames))
                    .Select(r => new MemberForceRowDto
                    {
                        Kind = kind, Story = r.Story, Label = r.Label,
                        UniqueName = kind == "pier" ? r.Label
                            : frames.Contains(r.UniqueName) ? r.UniqueName
                            : byStoryLabel.TryGetValue(r.Label + "|" + r.Story, out var f) ? f : r.UniqueName,
                        Combo = r.Combo, StepType = "", Location = r.Location, Station = r.Station,
                        P = r.P, M2 = r.M2, M3 = r.M3, Source = "design",
                    }).ToList();
                // Only a non-empty filtered set is returned as design forces. An empty one falls
                // through to the analysis forces below.
                if (dto.Forces.Count > 0)
                {
                    dto.ForcesSource = "design";
                    return dto;
                }
            }
            else if (designNote.Length > 0)
                dto.Notes.Add(designNote + " The analysis forces are sent instead.");
        }

        // The analysis path resets output selection exactly as GetMemberForces does, so rows from
        // earlier reads don't leak in.
        var (fk, mk, lf) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
        var combos = caseNames is { Count: > 0 } ? caseNames : StrengthCombos(kind);
        model.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in combos)
        {
            model.Results.Setup.SetComboSelectedForOutput(c, true);
            try { model.Results.Setup.SetCaseSelectedForOutput(c, true); } catch { }
        }
        if (kind == "pier")
        {
            // A single unfiltered PierForce call returns the rows of every pier at once.
            dto.Forces = PierRows(null, "", fk, mk);
        }
        else
        {
            // Columns take one FrameForce call per member. A call that throws is counted here,
            // while a nonzero return just adds no rows.
            int failed = 0;
            foreach (var m in dto.Members)
            {
                // One member's failure doesn't stop the others.
                try { dto.Forces.AddRange(ColumnRows(m.UniqueName, fk, mk, lf)); }
                catch { failed++; }
            }
            if (failed > 0)
                dto.Notes.Add($"{failed} column(s) whose forces couldn't be read (Results.FrameForce) are left without.");
        }
        // ForcesSource stays "" when neither path produced a row.
        dto.ForcesSource = dto.Forces.Count > 0 ? "analysis" : "";
        return dto;
    }

    /// <summary>
    /// Adds one entry for each story a pier label's section reports. A label whose section can't be
    /// read adds none and raises no note.
    /// </summary>
    private void ListPiers(MembersDto dto)
    {
        int count = 0;
        string[] pierNames = Array.Empty<string>();
        try
        {
            // A failed or null listing is treated as an empty list, which triggers the note below.
            if (model.PierLabel.GetNameList(ref count, ref pierNames) != 0 || pierNames is null)
                pierNames = Array.Empty<string>();
        }
        catch { pierNames = Array.Empty<string>(); }
        if (pierNames.Length == 0)
            dto.Notes.Add("The model has no pier labels (PierLabel.GetNameList).");
        foreach (string pier in pierNames)
        {
            // "None" and blank names aren't real pier labels and are skipped.
            if (!HasLabel(pier)) continue;
            int n = 0;
            string[] stories = Array.Empty<string>(), material = Array.Empty<string>();
            double[] angle = Array.Empty<double>(), width = Array.Empty<double>(), thickness = Array.Empty<double>(),
                     width2 = Array.Empty<double>(), thickness2 = Array.Empty<double>(),
                     cgx = Array.Empty<double>(), cgy = Array.Empty<double>(), z1 = Array.Empty<double>(),
                     cgx2 = Array.Empty<double>(), cgy2 = Array.Empty<double>(), z2 = Array.Empty<double>();
            int[] numAreas = Array.Empty<int>(), numLines = Array.Empty<int>();
            try
            {
                // The section read is what supplies the stories the label spans; a failed read or
                // a throw skips the label.
                if (model.PierLabel.GetSectionProperties(pier, ref n, ref stories, ref angle,
                    ref numAreas, ref numLines, ref width, ref thickness, ref width2, ref thickness2,
                    ref material, ref cgx, ref cgy, ref z1, ref cgx2, ref cgy2, ref z2) != 0)
                    continue;
            }
            catch { continue; }
            for (int i = 0; i < n; i++)
                dto.Members.Add(new MemberEntryDto { Kind = "pier", Label = pier, UniqueName = pier, Story = stories[i] ?? "" });
        }
    }

    private void ListColumns(MembersDto dto)
    {
        int count = 0;
        string[] frames = Array.Empty<string>();
        try
        {
            // When the listing fails, the method returns before the loop, so the later "no Column
            // frames" note isn't added as well.
            if (model.FrameObj.GetNameList(ref count, ref frames) != 0 || frames is null)
            {
                dto.Notes.Add("Couldn't list the frame objects (FrameObj.GetNameList).");
                return;
            }
        }
        catch (Exception ex)
        {
            dto.Notes.Add("Couldn't list the frame objects (FrameObj.GetNameList): " + BridgeErrors.Describe(ex) + ".");
            return;
        }
        // Each frame is read inside its own try, so one frame that throws is dropped without
        // stopping the rest.
        foreach (string frame in frames)
        {
            if (string.IsNullOrWhiteSpace(frame)) continue;
            try
            {
                eFrameDesignOrientation o = eFrameDesignOrientation.Null;
                if (model.FrameObj.GetDesignOrientation(frame, ref o) != 0 || o != eFrameDesignOrientation.Column)
                    continue;
                string label = "", story = "";
                // The return code isn't checked; null results are replaced with "" below.
                model.FrameObj.GetLabelFromName(frame, ref label, ref story);
                dto.Members.Add(new MemberEntryDto
                {
                    Kind = "column", Label = label ?? "", UniqueName = frame, Story = story ?? "",
                });
            }
            catch { }
        }
        // This note covers both a model with no Column frames and one where every frame failed to
        // read.
        if (dto.Members.Count == 0)
            dto.Notes.Add("The model has no frames whose design orientation is Column.");
    }

    /// <summary>Everything the pier check needs in one read: each pier label's section per
    /// story (inches, f'c in psi, and whether its panels lie in one plane), the wall panels
    /// assigned to piers, and the pier forces of the given cases (the strength combinations
    /// when none are given) — the run's design forces when asked for and ETABS has them,
    /// else the analysis forces.</summary>
    public PierModelDto GetPierModel(IReadOnlyList<string> caseNames, bool designForces = false)
    {
        var (fk, mk, lf) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
        // lf scales model length to feet (GetMemberGeometry uses it that way for HeightFt), so ×12
        // gives inches. fk/lf² gives kip/ft², and ×1000/144 gives psi. Example: with fk = 1 and lf
        // = 1, a strength of 4 becomes 4 × 1000/144 ≈ 27.8 psi.
        double toIn = lf * 12d, toPsi = fk / (lf * lf) * 1000d / 144d;
        var dto = new PierModelDto();
        try { dto.Units = model.GetPresentUnits().ToString(); } catch { }

        int count = 0;
        string[] pierNames = Array.Empty<string>();
        try
        {
            if (model.PierLabel.GetNameList(ref count, ref pierNames) != 0 || pierNames is null)
                pierNames = Array.Empty<string>();
        }
        catch { pierNames = Array.Empty<string>(); }
        if (pierNames.Length == 0)
            dto.Notes.Add("The model has no pier labels (PierLabel.GetNameList) — assign a pier label to each wall, then read again.");

        // Panels are read before the sections so planarity per pier and story is known when each
        // section row is built.
        dto.Panels = PierPanels(toIn, dto.Notes);
        var planar = PierPlanarity(dto.Panels);
        // Caches f'c per material, including a null result, so a material that can't be read isn't
        // queried again for every story.
        var fcByMaterial = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var unread = new List<string>();
        foreach (string pier in pierNames)
        {
            if (!HasLabel(pier)) continue;
            int n = 0;
            string[] stories = Array.Empty<string>(), material = Array.Empty<string>();
            double[] angle = Array.Empty<double>(), widthBot = Array.Empty<double>(), thicknessBot = Array.Empty<double>(),
                     widthTop = Array.Empty<double>(), thicknessTop = Array.Empty<double>(),
                     cgBotX = Array.Empty<double>(), cgBotY = Array.Empty<double>(), cgBotZ = Array.Empty<double>(),
                     cgTopX = Array.Empty<double>(), cgTopY = Array.Empty<double>(), cgTopZ = Array.Empty<double>();
            int[] numAreas = Array.Empty<int>(), numLines = Array.Empty<int>();
            // Unlike ListPiers, a label that returns zero stories is also counted as unread and
            // named in the note below.
            if (model.PierLabel.GetSectionProperties(pier, ref n, ref stories, ref angle,
                ref numAreas, ref numLines, ref widthBot, ref thicknessBot, ref widthTop, ref thicknessTop,
                ref material, ref cgBotX, ref cgBotY, ref cgBotZ, ref cgTopX, ref cgTopY, ref cgTopZ) != 0
                || n == 0)
            {
                unread.Add(pier);
                continue;
            }
            for (int i = 0; i < n; i++)
            {
                string mat = material[i] ?? "";
                // The cache stores null too, so TryGetValue finding null means "tried and failed",
                // not "not yet tried".
                if (!fcByMaterial.TryGetValue(mat, out double? fc))
                {
                    fc = ConcreteFc(mat, toPsi);
                    fcByMaterial[mat] = fc;
                }
                // Width, Thickness, CgX and CgY come from the section's bottom; WidthTop and
                // ThicknessTop from its top; ZBot and ZTop from the bottom and top centroid
                // heights. Planar is null when no panel of this pier was found at this story.
                dto.Sections.Add(new PierSectionDto
                {
                    Pier = pier, Story = stories[i],
                    Width = widthBot[i] * toIn, Thickness = thicknessBot[i] * toIn,
                    WidthTop = widthTop[i] * toIn, ThicknessTop = thicknessTop[i] * toIn,
                    CgX = cgBotX[i] * toIn, CgY = cgBotY[i] * toIn,
                    ZBot = cgBotZ[i] * toIn, ZTop = cgTopZ[i] * toIn,
                    AxisAngle = angle[i], Material = mat, Fc = fc,
                    NumAreas = numAreas[i], NumLines = numLines[i],
                    Planar = planar.TryGetValue(pier + "|" + stories[i], out bool flat) ? flat : null,
                });
            }
        }
        // The note names at most six labels and adds "…" when there are more.
        if (unread.Count > 0)
            dto.Notes.Add($"The section of pier{(unread.Count == 1 ? "" : "s")} {string.Join(", ", unread.Take(6))}{(unread.Count > 6 ? "…" : "")} couldn't be read — a label assigned to no wall.");

        if (designForces)
        {
            // The null-conditional keeps a null table null, so only a non-empty filtered set takes
            // the design branch.
            var design = DesignForces.Read(model, "pier", out string designNote)?
                .Where(r => DesignForces.InCases(r.Combo, caseNames)).ToList();
            if (design is { Count: > 0 })
            {
                dto.ForcesSource = "design";
                // Combos lists the combinations actually present in the design rows, not the
                // requested list.
                dto.Combos = design.Select(r => r.Combo).Distinct().ToList();
                dto.Forces = design.Select(r => new PierForceRowDto
                {
                    Story = r.Story, Pier = r.Label, Combo = r.Combo, StepType = "", Location = r.Location,
                    P = r.P, V2 = r.V2, V3 = r.V3, T = r.T, M2 = r.M2, M3 = r.M3,
                }).ToList();
                dto.Notes.Add("Forces from ETABS's shear wall design (Design Forces - Piers): every case of a combination as it acts, with the live load reduced as the design reduces it.");
                return dto;
            }
            // designNote is empty when a table existed but none of its rows passed the case
            // filter; a generic reason is used then.
            dto.Notes.Add((designNote.Length > 0 ? designNote : "ETABS's shear wall design has no forces for these combinations.")
                + " These are the analysis forces instead: where a combination holds wind cases, eccentricities or a response spectrum, its \"step 1\" and \"step 2\" are the maximum and the minimum of each force on its own, not forces that act together, and the live load isn't reduced.");
        }

        var combos = caseNames is { Count: > 0 } ? caseNames : StrengthCombos("pier");
        // On this path Combos is the requested or strength list, even for combinations that return
        // no rows.
        dto.Combos = combos.ToList();
        dto.ForcesSource = "analysis";
        model.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in combos)
        {
            model.Results.Setup.SetComboSelectedForOutput(c, true);
            try { model.Results.Setup.SetCaseSelectedForOutput(c, true); } catch { }
        }

        int rowCount = 0;
        string[] rowStory = Array.Empty<string>(), rowPier = Array.Empty<string>(),
                 rowCombo = Array.Empty<string>(), rowLocation = Array.Empty<string>();
        double[] p = Array.Empty<double>(), v2 = Array.Empty<double>(), v3 = Array.Empty<double>(),
                 t = Array.Empty<double>(), m2 = Array.Empty<double>(), m3 = Array.Empty<double>();
        // With a failed call or no rows, the DTO still carries its sections and panels but no
        // forces, plus a note.
        if (model.Results.PierForce(ref rowCount, ref rowStory, ref rowPier, ref rowCombo, ref rowLocation,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0 || rowCount == 0)
        {
            dto.Notes.Add("ETABS gave no pier forces — run the analysis (and check the design combinations have results), then read again.");
            return dto;
        }
        var marks = new Dictionary<string, int>();
        for (int i = 0; i < rowCount; i++)
        {
            // The key order here is story|pier|combo|location, and the second pass rebuilds it in
            // the same order. Steps are numbered as in PierRows: marks 0, 1, 2 give "", "step 2",
            // "step 3", and the first row becomes "step 1" afterwards.
            string key = $"{rowStory[i]}|{rowPier[i]}|{rowCombo[i]}|{rowLocation[i]}";
            marks[key] = marks.TryGetValue(key, out int prev) ? prev + 1 : 0;
            dto.Forces.Add(new PierForceRowDto
            {
                Story = rowStory[i], Pier = rowPier[i], Combo = rowCombo[i],
                StepType = marks[key] == 0 ? "" : $"step {marks[key] + 1}",
                Location = rowLocation[i],
                P = p[i] * fk, V2 = v2[i] * fk, V3 = v3[i] * fk,
                T = t[i] * mk, M2 = m2[i] * mk, M3 = m3[i] * mk,
            });
        }
        // The first row of a key that repeats is its step 1.
        foreach (var r in dto.Forces.Where(r => r.StepType.Length == 0))
            if (marks.TryGetValue($"{r.Story}|{r.Pier}|{r.Combo}|{r.Location}", out int m) && m > 0)
                r.StepType = "step 1";
        return dto;
    }

    /// <summary>The area objects assigned to a pier, each as its plan line (the two corners
    /// farthest apart in plan), its height range and its wall thickness, in inches.</summary>
    private List<PierPanelDto> PierPanels(double toIn, List<string> notes)
    {
        var panels = new List<PierPanelDto>();
        int count = 0;
        string[] areas = Array.Empty<string>();
        try
        {
            // A failed listing returns no panels without a note; GetPierModel then finds none to
            // test for planarity.
            if (model.AreaObj.GetNameList(ref count, ref areas) != 0 || areas is null)
                return panels;
        }
        catch { return panels; }
        // Caches wall thickness per area property, null included, so each property is read once.
        var thicknessByProperty = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        int noThickness = 0;
        foreach (string area in areas)
        {
            string pier = "";
            // Areas that aren't assigned to a pier are skipped.
            if (model.AreaObj.GetPier(area, ref pier) != 0 || !HasLabel(pier)) continue;
            string label = "", story = "";
            model.AreaObj.GetLabelFromName(area, ref label, ref story);
            int m = 0;
            string[] points = Array.Empty<string>();
            // Fewer than two points can't give a plan line.
            if (model.AreaObj.GetPoints(area, ref m, ref points) != 0 || points is not { Length: >= 2 }) continue;
            var corners = new List<(double X, double Y, double Z)>();
            foreach (string point in points)
            {
                double x = 0, y = 0, z = 0;
                // A point whose coordinates can't be read is dropped. The rest are global
                // coordinates converted to inches.
                if (model.PointObj.GetCoordCartesian(point, ref x, ref y, ref z, "Global") == 0)
                    corners.Add((x * toIn, y * toIn, z * toIn));
            }
            // Starting below zero makes any pair, even two coincident ones, set the line. If fewer
            // than two corners were read, maxD stays -1 and the test below drops the area.
            double maxD = -1;
            (double X1, double Y1, double X2, double Y2) line = default;
            for (int i = 0; i < corners.Count; i++)
                for (int j = i + 1; j < corners.Count; j++)
                {
                    // This is the squared plan distance; z is ignored. For corners (0,0,z0),
                    // (120,0,z0), (120,0,z1) and (0,0,z1), the largest value is 14400 between
                    // (0,0) and (120,0), so the line runs from x 0 to x 120.
                    double d2 = Math.Pow(corners[i].X - corners[j].X, 2) + Math.Pow(corners[i].Y - corners[j].Y, 2);
                    if (d2 > maxD)
                    {
                        maxD = d2;
                        line = (corners[i].X, corners[i].Y, corners[j].X, corners[j].Y);
                    }
                }
            // Since d2 is squared, this drops panels whose plan length is 1 in or less.
            if (maxD <= 1) continue;   // no length in plan — not a wall panel
            // ZMin and ZMax span all the corners that were read, not just the two on the line.
            var panel = new PierPanelDto
            {
                Pier = pier, Story = story ?? "", Area = area, Label = label ?? "",
                X1 = line.X1, Y1 = line.Y1, X2 = line.X2, Y2 = line.Y2,
                ZMin = corners.Min(q => q.Z), ZMax = corners.Max(q => q.Z),
            };
            string property = "";
            try
            {
                if (model.AreaObj.GetProperty(area, ref property) == 0 && !string.IsNullOrWhiteSpace(property))
                {
                    panel.Property = property;
                    if (!thicknessByProperty.TryGetValue(property, out double? thickness))
                    {
                        // GetWall is called on PropArea by name with only the Name argument, and
                        // Thickness is taken from the returned values. Only a positive double
                        // counts, converted to inches.
                        var wall = FoundationModelReader.Call(model.PropArea, typeof(cPropArea), "GetWall",
                            new Dictionary<string, object> { ["Name"] = property });
                        thickness = wall is not null && wall.TryGetValue("Thickness", out var value)
                            && value is double th && th > 0
                            ? th * toIn : null;
                        // A missing thickness is cached as null as well.
                        thicknessByProperty[property] = thickness;
                    }
                    panel.Thickness = thickness;
                }
            }
            catch { }
            if (!panel.Thickness.HasValue) noThickness++;
            panels.Add(panel);
        }
        if (noThickness > 0)
            notes.Add($"{noThickness} wall panel(s) whose thickness couldn't be read (PropArea.GetWall) — the page takes the pier's thickness for them.");
        return panels;
    }

    /// <summary>Per pier and story, whether its panels lie in one plane: each within 5° of
    /// the first panel's direction and with its midpoint within 12 in of the first's line.</summary>
    private static Dictionary<string, bool> PierPlanarity(List<PierPanelDto> panels)
    {
        // Keys are pier|story, the same form GetPierModel builds for its lookup.
        var planar = new Dictionary<string, bool>();
        foreach (var group in panels.GroupBy(p => p.Pier + "|" + p.Story))
        {
            // The first panel in AreaObj listing order is the reference the others are measured
            // against.
            var first = group.First();
            double length = Math.Sqrt((first.X2 - first.X1) * (first.X2 - first.X1) + (first.Y2 - first.Y1) * (first.Y2 - first.Y1));
            // Unit direction of the reference line. Its length is over 1 in, because PierPanels
            // drops shorter panels, so the division is never by zero.
            double ux = (first.X2 - first.X1) / length, uy = (first.Y2 - first.Y1) / length;
            bool flat = true;
            foreach (var panel in group.Skip(1))
            {
                double len = Math.Sqrt((panel.X2 - panel.X1) * (panel.X2 - panel.X1) + (panel.Y2 - panel.Y1) * (panel.Y2 - panel.Y1));
                // The cross product of two unit directions is the sine of the angle between them.
                // Abs makes a panel drawn the opposite way count as parallel.
                double sinAngle = Math.Abs(ux * (panel.Y2 - panel.Y1) / len - uy * (panel.X2 - panel.X1) / len);
                double mx = (panel.X1 + panel.X2) / 2d - first.X1, my = (panel.Y1 + panel.Y2) / 2d - first.Y1;
                // Perpendicular distance in inches from this panel's midpoint to the reference
                // line through (X1, Y1). Example: with a reference from (0,0) to (120,0), a panel
                // from (130,6) to (250,6) has sine 0 and offset 6, so it stays flat. At y = 18 its
                // offset is 18 > 12, so it isn't.
                double offset = Math.Abs(ux * my - uy * mx);
                // sin 5° is about 0.087; either limit exceeded ends the test for this group.
                if (sinAngle > Math.Sin(5 * Math.PI / 180) || offset > 12d)
                {
                    flat = false;
                    break;
                }
            }
            // A group with a single panel is flat.
            planar[group.Key] = flat;
        }
        return planar;
    }

    /// <summary>The strength load combinations ETABS designs the kind of member against;
    /// if ETABS won't report that set, all combinations instead.</summary>
    private IReadOnlyList<string> StrengthCombos(string kind)
    {
        try
        {
            if (kind == "column")
            {
                int n = 0;
                string[] combos = Array.Empty<string>();
                // A column's set comes from concrete frame design; a failed or empty answer falls
                // back to every combination.
                if (model.DesignConcrete.GetComboStrength(ref n, ref combos) == 0 && n > 0 && combos is not null)
                    return combos;
            }
            else if (ShearWallStrengthCombos() is { Length: > 0 } walls)
                return walls;
        }
        catch { }
        int all = 0;
        string[] everything = Array.Empty<string>();
        // The return code isn't checked; a null list becomes empty, and callers then select no
        // output.
        model.RespCombo.GetNameList(ref all, ref everything);
        return everything ?? Array.Empty<string>();
    }

    /// <summary>The combinations a run designs shear walls against, from a
    /// <c>DesignShearWall</c> model surface where the installed wrapper carries one —
    /// bound late, since not every wrapper does.</summary>
    private string[]? ShearWallStrengthCombos()
    {
        // Looked up by name through reflection, so the code still compiles and runs against a
        // wrapper without that property.
        var prop = typeof(cSapModel).GetProperty("DesignShearWall");
        var wall = prop?.GetValue(model);
        var getCombos = prop?.PropertyType.GetMethod("GetComboStrength");
        if (wall is null || getCombos is null) return null;
        // The ref/out arguments are passed in an array, and Invoke writes the returned combination
        // list back into args[1].
        var args = new object?[] { 0, Array.Empty<string>() };
        // The return code comes back boxed, so "is 0" tests it. Any other code, or a non-string[]
        // result, gives null.
        return getCombos.Invoke(wall, args) is 0 ? args[1] as string[] : null;
    }

    /// <summary>Geometry, concrete strength and single-layer rebar of one member of the
    /// open model — a pier label's section at <paramref name="story"/>, or a column
    /// member's frame section — in inches and psi. The unsupported length defaults to
    /// the member's story height.</summary>
    public MemberGeometryDto GetMemberGeometry(string kind, string name, string story)
    {
        var (fk, _, lf) = UnitConversion.FactorsFor((int)model.GetPresentUnits());
        // These are the same inch and psi factors GetPierModel derives, explained there.
        double toIn = lf * 12d, toPsi = fk / (lf * lf) * 1000d / 144d;
        var dto = new MemberGeometryDto { Kind = kind, Label = name, Story = story };
        // ReadPier and ReadColumn may set Label and Story, and add notes instead of throwing when
        // a read fails.
        if (kind == "pier") ReadPier(dto, name, story, toIn, toPsi);
        else ReadColumn(dto, name, toIn, toPsi);

        // The unsupported length defaults to the story height.
        double storyHeight = 0;
        // The story may have been filled in by ReadPier or ReadColumn. A failed or zero height
        // leaves HeightFt unset, with no note.
        if (dto.Story.Length > 0 && model.Story.GetHeight(dto.Story, ref storyHeight) == 0
            && storyHeight > 0)
        {
            // lf scales the story height to feet.
            dto.HeightFt = storyHeight * lf;
            dto.Notes.Add($"Unsupported length set to the story height, {dto.HeightFt:0.##} ft. ACI takes lu as the clear height between floors, beams or capitals — reduce it by the slab or beam depth where that applies.");
        }
        return dto;
    }

    /// <summary>A pier's section at the given story (the first story when it isn't
    /// found), treated as one rectangle, with the concrete strength of its material.</summary>
    private void ReadPier(MemberGeometryDto g, string pier, string story, double toIn, double toPsi)
    {
        int n = 0;
        string[] thisStory = Array.Empty<string>(), material = Array.Empty<string>();
        double[] angle = Array.Empty<double>(), width = Array.Empty<double>(),
                 thickness = Array.Empty<double>(), width2 = Array.Empty<double>(),
                 thickness2 = Array.Empty<double>(), cgx = Array.Empty<double>(),
                 cgy = Array.Empty<double>(), z1 = Array.Empty<double>(),
                 cgx2 = Array.Empty<double>(), cgy2 = Array.Empty<double>(), z2 = Array.Empty<double>();
        int[] numAreas = Array.Empty<int>(), numLines = Array.Empty<int>();
        if (model.PierLabel.GetSectionProperties(pier, ref n, ref thisStory, ref angle,
            ref numAreas, ref numLines, ref width, ref thickness, ref width2, ref thickness2,
            ref material, ref cgx, ref cgy, ref z1, ref cgx2, ref cgy2, ref z2) != 0
            || n == 0)
        {
            g.Notes.Add("Couldn't read the section of pier " + pier + "; enter the size by hand.");
            return;
        }
        // Stories match case-insensitively. When the asked story isn't found, the first story is
        // used and reported through g.Story.
        int at = Array.FindIndex(thisStory, s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
        if (at < 0) at = 0;
        g.Story = thisStory[at];
        g.SectionName = "Pier " + pier;
        // Both sides are converted to inches; which one ETABS calls width doesn't matter, since B
        // takes the smaller and H the larger.
        double thick = thickness[at] * toIn, wide = width[at] * toIn;
        g.B = Math.Min(thick, wide);   // the wall's thickness
        g.H = Math.Max(thick, wide);   // the wall's length
        // Any line object, or anything other than exactly one area, gets the note that the pier is
        // treated as one rectangle.
        if (numLines[at] > 0 || numAreas[at] != 1)
            g.Notes.Add($"Pier {pier} at {g.Story} is made of {numAreas[at]} wall panel(s) and {numLines[at]} line object(s); the check treats it as one rectangle {g.B:0.#} × {g.H:0.#} in.");
        // f'c can be null here, when the material isn't readable concrete.
        g.Fc = ConcreteFc(material[at], toPsi);
        g.Notes.Add("Pier reinforcement isn't part of the pier label in ETABS — enter the bar layout, bar size and cover by hand.");
    }

    private void ReadColumn(MemberGeometryDto g, string frame, double toIn, double toPsi)
    {
        string sectionName = "", autoSelect = "";
        // A failed section lookup leaves only a note, with no sizes or strengths.
        if (model.FrameObj.GetSection(frame, ref sectionName, ref autoSelect) != 0)
        {
            g.Notes.Add("Couldn't read the section of column " + frame + ".");
            return;
        }
        g.SectionName = sectionName;
        string label = "", story = "";
        // The frame's label replaces the name passed in; its story is used only when the caller
        // gave none.
        if (model.FrameObj.GetLabelFromName(frame, ref label, ref story) == 0)
        {
            g.Label = label;
            if (g.Story.Length == 0)
                g.Story = story;
        }

        string mat = "", fileName = "", notes = "", guid = "";
        double depth = 0, width = 0;
        int color = 0;
        // A nonzero return from GetRectangle is taken to mean a non-rectangular section, and the
        // method returns with no sizes.
        if (model.PropFrame.GetRectangle(sectionName, ref fileName, ref mat, ref depth, ref width,
            ref color, ref notes, ref guid) != 0)
        {
            g.Notes.Add("Section " + sectionName + " isn't a rectangle; this check handles rectangular columns only.");
            return;
        }
        // depth is t3 and width t2. Example: depth 12 in and width 24 in give h = 12 and b = 24,
        // so B = 12, H = 24 and SwapAxes is true.
        double h = depth * toIn, b = width * toIn;
        g.B = Math.Min(b, h);
        g.H = Math.Max(b, h);
        // When the depth t3 is the shorter side, ETABS's M3 bends the column about
        // its weak axis, so M2 and M3 are swapped for the check.
        g.SwapAxes = h < b;
        if (g.SwapAxes)
            g.Notes.Add("This column's depth t3 is its shorter side, so ETABS's M3 bends it about the weak axis — M2 and M3 were swapped to match the check.");
        g.Fc = ConcreteFc(mat, toPsi);

        // Single-layer rectangular rebar: bar counts along the 3 and 2 faces.
        string matLong = "", matConfine = "", rebarSize = "", tieSize = "";
        int pattern = 0, confineType = 0, numBars = 0, nR3 = 0, nR2 = 0, nTies2 = 0, nTies3 = 0;
        double cover = 0, tieSpacing = 0;
        bool designed = false;
        // A layout other than pattern 1 (the rectangular one, per the note) ends the read with no
        // bar data.
        if (model.PropFrame.GetRebarColumn(sectionName, ref matLong, ref matConfine, ref pattern,
            ref confineType, ref cover, ref numBars, ref nR3, ref nR2,
            ref rebarSize, ref tieSize, ref tieSpacing, ref nTies2, ref nTies3, ref designed) != 0
            || pattern != 1)
        {
            g.Notes.Add("No rectangular rebar layout on section " + sectionName + "; enter the bars by hand.");
            return;
        }
        if (designed)
            g.Notes.Add("Section " + sectionName + " is set to 'Reinforcement to be Designed' — the bar layout read is the one ETABS starts from, not a designed one.");
        // The yield strength comes from the longitudinal bar material; it is null when that can't
        // be read.
        g.Fy = RebarFy(matLong, toPsi);

        // Cover to bar centre = clear cover + tie diameter + half the bar diameter.
        double barDiaIn = RebarDiameterIn(rebarSize, toIn);
        double tieDiaIn = RebarDiameterIn(tieSize, toIn);
        // An unknown bar size leaves Cover and BarDiaMm unset, to be entered on the page.
        if (barDiaIn > 0)
        {
            // 25.4 mm per inch.
            g.BarDiaMm = barDiaIn * 25.4;
            g.Cover = cover * toIn + tieDiaIn + barDiaIn / 2.0;
            g.Notes.Add($"Cover to bar centre = clear cover {cover * toIn:0.##} in + tie {tieDiaIn:0.###} in + half bar {barDiaIn / 2.0:0.###} in.");
        }
        // The counts follow the same B/H reordering as the sides. When b ≤ h, Nb takes nR3 and Nh
        // nR2; when b > h they trade places. Example: with b = 24 and h = 12, Nb takes nR2 and Nh
        // nR3.
        g.Nb = b <= h ? nR3 : nR2;
        g.Nh = b <= h ? nR2 : nR3;
        g.Notes.Add("Bar counts per face were mapped from ETABS's R3/R2 bar counts — check them against the section before relying on the result.");
    }

    /// <summary>Concrete f'c (psi) from a concrete material's data (GetOConcrete_1
    /// returns f'c in the present units); null if it can't be read.</summary>
    private double? ConcreteFc(string mat, double toPsi)
    {
        // A blank material name gives null without calling ETABS.
        if (string.IsNullOrWhiteSpace(mat)) return null;
        try
        {
            int ssType = 0, ssHysType = 0;
            double fc = 0, fcsFactor = 0, strainAtFc = 0, strainUltimate = 0, finalSlope = 0,
                   frictionAngle = 0, dilatationalAngle = 0;
            bool lw = false;
            // f'c must be positive to count. A nonzero return or a throw gives null.
            if (model.PropMaterial.GetOConcrete_1(mat, ref fc, ref lw, ref fcsFactor, ref ssType,
                ref ssHysType, ref strainAtFc, ref strainUltimate, ref finalSlope,
                ref frictionAngle, ref dilatationalAngle, 0) == 0
                && fc > 0)
                return fc * toPsi;
        }
        catch { }
        return null;
    }

    /// <summary>Bar yield strength (psi) from a rebar material's data (GetORebar_1
    /// returns Fy in the present units); null if it can't be read.</summary>
    private double? RebarFy(string mat, double toPsi)
    {
        // Same pattern as ConcreteFc: a blank name gives null, and so does a failed read or Fy ≤
        // 0.
        if (string.IsNullOrWhiteSpace(mat)) return null;
        try
        {
            double fy = 0, fu = 0, efy = 0, efu = 0, strainAtHardening = 0, strainUltimate = 0, finalSlope = 0;
            int ssType = 0, ssHysType = 0;
            bool useCaltransDefaults = false;
            if (model.PropMaterial.GetORebar_1(mat, ref fy, ref fu, ref efy, ref efu, ref ssType,
                ref ssHysType, ref strainAtHardening, ref strainUltimate, ref finalSlope, ref useCaltransDefaults, 0) == 0 && fy > 0)
                return fy * toPsi;
        }
        catch { }
        return null;
    }

    /// <summary>Bar diameter in inches for a rebar size name: from ETABS's rebar
    /// properties where the wrapper offers a way to read them, else from the name.</summary>
    private double RebarDiameterIn(string size, double toIn)
    {
        // A blank size gives 0, which ReadColumn treats as an unknown diameter.
        if (string.IsNullOrWhiteSpace(size)) return 0;
        var propRebar = model.PropRebar;
        try
        {
            // Any GetRebarProp overload taking the name and returning the diameter third.
            foreach (var m in typeof(cPropRebar).GetMethods())
            {
                // Only methods named GetRebarProp… with three parameters, the first a string and
                // the third by reference, are tried. Each is called with (size, 0.0, 0.0), and a
                // positive double written to the third slot is taken as the diameter.
                if (!m.Name.StartsWith("GetRebarProp", StringComparison.Ordinal)) continue;
                var ps = m.GetParameters();
                if (ps.Length != 3 || ps[0].ParameterType != typeof(string) || !ps[2].ParameterType.IsByRef) continue;
                var args = new object?[] { size, 0.0, 0.0 };
                if (m.Invoke(propRebar, args) is 0 && args[2] is double dia && dia > 0)
                    return dia * toIn;
            }
            // The other way: list every rebar name with its data and take the diameter from the
            // fourth argument, at the index where the name matches case-insensitively.
            var list = typeof(cPropRebar).GetMethod("GetNameListWithData");
            if (list is not null && list.GetParameters().Length == 4)
            {
                var args = new object?[] { 0, Array.Empty<string>(), Array.Empty<double>(), Array.Empty<double>() };
                if (list.Invoke(propRebar, args) is 0 && args[1] is string[] names && args[3] is double[] dias)
                {
                    int i = Array.FindIndex(names, n => string.Equals(n, size, StringComparison.OrdinalIgnoreCase));
                    // The index is checked against the diameter array's length as well, and a
                    // non-positive value is passed over.
                    if (i >= 0 && i < dias.Length && dias[i] > 0) return dias[i] * toIn;
                }
            }
        }
        catch { }
        // Reached when neither read found a positive diameter, or when one of them threw.
        return RebarDiameterFromName(size);
    }

    // ASTM bar nominal diameters in inches, by bar number.
    private static readonly Dictionary<int, double> AstmBarIn = new()
    {
        [3] = 0.375, [4] = 0.5, [5] = 0.625, [6] = 0.75, [7] = 0.875, [8] = 1.0,
        [9] = 1.128, [10] = 1.270, [11] = 1.410, [14] = 1.693, [18] = 2.257,
    };

    /// <summary>Bar diameter in inches from a size name: "#n" as an ASTM bar number, or
    /// a metric diameter in mm ("25", "A25", "25mm", "25M") between 6 and 60; 0 otherwise.</summary>
    internal static double RebarDiameterFromName(string size)
    {
        var s = size.Trim();
        // "#8" gives 1.0 in. A number missing from the table, such as "#12", gives 0.
        if (System.Text.RegularExpressions.Regex.Match(s, @"^#\s*(\d+)$") is { Success: true } bar)
            return AstmBarIn.TryGetValue(int.Parse(bar.Groups[1].Value), out var inches) ? inches : 0;
        // Up to two leading letters, a number, and an optional "mm" or "M", case-insensitive.
        // "A25", "25mm" and "25M" all read as 25 mm.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^[A-Za-z]{0,2}\s*(\d+(?:\.\d+)?)\s*(?:mm|M)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The invariant culture makes "12.5" parse the same way in any locale. Values outside 6–60
        // give 0, so "200" doesn't become a 200 mm bar. 25 mm gives 25/25.4 ≈ 0.984 in.
        return m.Success && double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mm) && mm is >= 6 and <= 60
            ? mm / 25.4 : 0;
    }

    /// <summary>ETABS reports "None" for a pier with no label.</summary>
    private static bool HasLabel(string pier)
        => !string.IsNullOrWhiteSpace(pier)
        && !string.Equals(pier, "None", StringComparison.OrdinalIgnoreCase);
}
