using System.Text.RegularExpressions;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Reads a concrete member — a wall pier or a column frame — out of the model: its section and
/// concrete from the property objects, its story height, its pier label, and the design forces of
/// the strength combinations. The forces are the model's existing engineering record; this turns
/// them into the page's combination form so the eccentric shear wall check and the column
/// interaction check can run against them unedited.
/// </summary>
public sealed class MemberDataReader
{
    private cSapModel en;

    public MemberDataReader(cSapModel sapModel)
    {
        en = sapModel;
    }

    /// <summary>
    /// The member carrying the selection — a pier wall selection wins over a column frame inside
    /// it — as its kind, label, unique name and story.
    /// </summary>
    public MemberRefDto? GetSelectedMember()
    {
        int number = 0;
        int[] objectType = [];
        string[] objects = [];

        // A nonzero return or an empty selection means no member.
        if (en.SelectObj.GetSelected(ref number, ref objectType, ref objects) != 0 || number == 0)
            return null;

        for (int i = 0; i < number; i++)
        {
            // Areas are searched first, so a pier wall anywhere in the selection takes priority
            // over any column in it.
            if (objectType[i] != AreaType)
                continue;

            string pier = "";

            if (en.AreaObj.GetPier(objects[i], ref pier) == 0 && HasLabel(pier))
            {
                string label = "";
                string story = "";
                en.AreaObj.GetLabelFromName(objects[i], ref label, ref story);

                return new MemberRefDto { Kind = "pier", Label = pier, UniqueName = pier, Story = story };
            }
        }

        for (int i = 0; i < number; i++)
        {
            if (objectType[i] != FrameType)
                continue;

            string label = "";
            string story = "";
            en.FrameObj.GetLabelFromName(objects[i], ref label, ref story);

            string pier = "";

            // A frame that carries a pier label is reported as that pier, not as a column.
            if (en.FrameObj.GetPier(objects[i], ref pier) == 0 && HasLabel(pier))
                return new MemberRefDto { Kind = "pier", Label = pier, UniqueName = pier, Story = story };

            eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;

            if (en.FrameObj.GetDesignOrientation(objects[i], ref orientation) == 0
                && orientation == eFrameDesignOrientation.Column)
                return new MemberRefDto { Kind = "column", Label = label, UniqueName = objects[i], Story = story };
        }

        return null;
    }

    /// <summary>
    /// The demands for one wall pier or one column at each station it is designed at: the design
    /// forces off the pier/column design tables when asked for and there are any, otherwise its
    /// analysis forces.
    /// </summary>
    public List<MemberForceRowDto> GetMemberForces(string kind, string name, string story, IReadOnlyList<string> caseNames, bool designForces = false)
    {
        if (designForces)
        {
            // The reason for a missing design is dropped here. The analysis forces below are the
            // fallback either way.
            var design = DesignForces.Read(en, kind, out _);

            if (design is not null)
            {
                var rows = (kind == "pier" ? PierDesignRows(design, name, story) : ColumnDesignRows(design, name))
                    .Where(r => DesignForces.InCases(r.Combo, caseNames))
                    .Select(r => new MemberForceRowDto
                    {
                        Kind = kind,
                        Story = r.Story,
                        Label = r.Label,
                        UniqueName = kind == "pier" ? r.Label : name,
                        Combo = r.Combo,
                        StepType = "",
                        Location = r.Location,
                        Station = r.Station,
                        P = r.P,
                        M2 = r.M2,
                        M3 = r.M3,
                        Source = "design",
                    })
                    .ToList();

                // A design with no rows for this member or these combinations also falls through
                // to the analysis forces, rather than returning nothing.
                if (rows.Count > 0)
                    return rows;
            }
        }

        var (fk, mk, lf) = UnitConversion.FactorsFor((int)en.GetPresentUnits());
        // An empty or null list from the page means every strength combination of this kind's
        // design.
        var combos = caseNames is { Count: > 0 } ? caseNames : StrengthCombos(kind);

        // Only the page's combinations are read out.
        en.Results.Setup.DeselectAllCasesAndCombosForOutput();

        foreach (var combo in combos)
        {
            en.Results.Setup.SetComboSelectedForOutput(combo, true);

            // Some names are combinations and some are load cases. Each name is tried both ways,
            // and a name that is not a case can throw, which is swallowed here.
            try
            {
                en.Results.Setup.SetCaseSelectedForOutput(combo, true);
            }
            catch
            {
                // already selected through its combination
            }
        }

        // The analysis rows are converted to the page's units here. Design rows above are passed
        // through as DesignForces returns them.
        return kind == "pier"
            ? PierRows(name, story, fk, mk)
            : ColumnRows(name, fk, mk, lf);
    }

    /// <summary>The design's rows of one pier at one story.</summary>
    private static IEnumerable<DesignForces.Row> PierDesignRows(List<DesignForces.Row> design, string? pier, string story) =>
        design.Where(r => string.Equals(r.Label, pier, StringComparison.OrdinalIgnoreCase)
            && (story.Length == 0 || string.Equals(r.Story, story, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The design's rows of one frame, matched by unique name; a frame the design doesn't name
    /// that way is found through its label and story before giving up.
    /// </summary>
    private IEnumerable<DesignForces.Row> ColumnDesignRows(List<DesignForces.Row> design, string frame)
    {
        // The unique name comes first, because a label repeats on every story. Label and story
        // together are the fallback.
        var byUnique = design.Where(r => string.Equals(r.UniqueName, frame, StringComparison.OrdinalIgnoreCase)).ToList();

        if (byUnique.Count > 0)
            return byUnique;

        string label = "";
        string story = "";

        try
        {
            en.FrameObj.GetLabelFromName(frame, ref label, ref story);
        }
        catch
        {
            return [];
        }

        // A frame with no label could otherwise match design rows that have empty labels, so it
        // gets nothing.
        return string.IsNullOrWhiteSpace(label)
            ? []
            : design.Where(r => string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Story, story, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A pier's analysis forces at each combo and location, the steps of a combination told apart
    /// by their order.
    /// </summary>
    private List<MemberForceRowDto> PierRows(string? pier, string story, double fk, double mk)
    {
        var rows = new List<MemberForceRowDto>();

        int n = 0;
        string[] stories = [];
        string[] piers = [];
        string[] combos = [];
        string[] locations = [];
        double[] p = [], v2 = [], v3 = [], t = [], m2 = [], m3 = [];

        // Any nonzero return is treated as no results, and an empty list goes back.
        if (en.Results.PierForce(ref n, ref stories, ref piers, ref combos, ref locations,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0)
            return rows;

        // PierForce gives no step type, so the steps are identified by position: the first row of
        // each pier, story, combo and location is step 1.
        var seen = new Dictionary<string, int>();

        for (int i = 0; i < n; i++)
        {
            // A null pier keeps every pier. GetMemberForces passes a name; GetMembers passes null
            // to read them all.
            if (pier is not null && !string.Equals(piers[i], pier, StringComparison.OrdinalIgnoreCase))
                continue;

            if (story.Length > 0 && !string.Equals(stories[i], story, StringComparison.OrdinalIgnoreCase))
                continue;

            // A step is numbered within one pier, story, combination and location. Leaving a part
            // out of the key would number rows of different piers or stations as steps of one
            // another.
            string key = piers[i] + "|" + stories[i] + "|" + combos[i] + "|" + locations[i];
            // The first row of a key counts as 0 and each repeat adds one. So a combination with
            // two rows at one location gets counts 0 and 1, and the second row is labelled "step
            // 2".
            seen[key] = seen.TryGetValue(key, out int c) ? c + 1 : 0;

            rows.Add(new MemberForceRowDto
            {
                Kind = "pier",
                Story = stories[i],
                Label = piers[i],
                UniqueName = piers[i],
                Combo = combos[i],
                StepType = seen[key] == 0 ? "" : $"step {seen[key] + 1}",
                Location = locations[i],
                Station = null,
                P = p[i] * fk,
                M2 = m2[i] * mk,
                M3 = m3[i] * mk,
                Source = "analysis",
            });
        }

        // The first row of a combination that has more than one reads as step 1.
        foreach (var r in rows)
            if (r.StepType.Length == 0 && seen.TryGetValue($"{r.Label}|{r.Story}|{r.Combo}|{r.Location}", out int c) && c > 0)
                r.StepType = "step 1";

        return rows;
    }

    /// <summary>
    /// A column's analysis forces at each combo and station along the frame.
    /// </summary>
    private List<MemberForceRowDto> ColumnRows(string frame, double fk, double mk, double lf)
    {
        string label = "";
        string story = "";
        // Every row of this frame carries the same label and story, so they are read once.
        en.FrameObj.GetLabelFromName(frame, ref label, ref story);

        int n = 0;
        string[] objects = [];
        string[] elm = [];
        string[] loadCase = [];
        string[] stepType = [];
        double[] objectElmStation = [], elmStation = [], stepNum = [];
        double[] p = [], v2 = [], v3 = [], t = [], m2 = [], m3 = [];

        var rows = new List<MemberForceRowDto>();

        if (en.Results.FrameForce(frame, eItemTypeElm.ObjectElm, ref n, ref objects, ref objectElmStation,
            ref elm, ref elmStation, ref loadCase, ref stepType, ref stepNum,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0)
            return rows;

        for (int i = 0; i < n; i++)
        {
            rows.Add(new MemberForceRowDto
            {
                Kind = "column",
                Story = story,
                Label = label,
                UniqueName = frame,
                Combo = loadCase[i],
                StepType = stepType[i] ?? "",
                Location = ((objectElmStation[i] * lf).ToString("0.###")),
                Station = objectElmStation[i] * lf,
                P = p[i] * fk,
                M2 = m2[i] * mk,
                M3 = m3[i] * mk,
                Source = "analysis",
            });
        }

        return rows;
    }

    /// <summary>
    /// Every pier of the model, or every frame whose design orientation is a column, with the
    /// strength-combination forces at each station — the picker behind the page's member select.
    /// Geometry and flexural steel come from GetMemberGeometry alongside each entry.
    /// </summary>
    public MembersDto GetMembers(string kind, IReadOnlyList<string> caseNames, bool designForces = false)
    {
        var dto = new MembersDto { Kind = kind };

        try
        {
            // If the unit enum cannot be read, Units stays at its default.
            dto.Units = ((eUnits)en.GetPresentUnits()).ToString();
        }
        catch
        {
            // the page keeps its own unit
        }

        if (kind == "pier")
            ListPiers(dto);
        else
            ListColumns(dto);

        if (dto.Members.Count == 0)
            return dto;

        var unreadable = new List<string>();

        foreach (var entry in dto.Members)
        {
            try
            {
                // A member whose section fails to read is still listed, only without geometry. The
                // failures are gathered into a single note.
                entry.Geometry = GetMemberGeometry(kind, entry.UniqueName, entry.Story);
            }
            catch (Exception ex)
            {
                unreadable.Add($"{entry.Label} at {entry.Story}: {BridgeErrors.Describe(ex)}");
            }
        }

        if (unreadable.Count > 0)
            dto.Notes.Add($"{unreadable.Count} {kind}(s) whose section couldn't be read: {string.Join("; ", unreadable.Take(5))}{(unreadable.Count > 5 ? "; …" : "")}.");

        if (designForces)
        {
            var design = DesignForces.Read(en, kind, out string designReason);

            if (design is not null)
            {
                // A column's design row whose unique name is not one of the listed frames is
                // remapped through label and story to a listed frame. If none matches, it keeps
                // the design's own name.
                var frames = dto.Members.Select(m => m.UniqueName).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var frameOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var d in dto.Members)
                    frameOf.TryAdd(d.Label + "|" + d.Story, d.UniqueName);

                dto.Forces = design.Where(r => DesignForces.InCases(r.Combo, caseNames))
                    .Select(r => new MemberForceRowDto
                    {
                        Kind = kind,
                        Story = r.Story,
                        Label = r.Label,
                        UniqueName = kind == "pier" ? r.Label
                            : frames.Contains(r.UniqueName) ? r.UniqueName
                            : frameOf.TryGetValue(r.Label + "|" + r.Story, out string? unique) ? unique : r.UniqueName,
                        Combo = r.Combo,
                        StepType = "",
                        Location = r.Location,
                        Station = r.Station,
                        P = r.P,
                        M2 = r.M2,
                        M3 = r.M3,
                        Source = "design",
                    })
                    .ToList();

                if (dto.Forces.Count > 0)
                {
                    dto.ForcesSource = "design";

                    // A design read with rows returns straight away, so that analysis output is
                    // never mixed into it.
                    return dto;
                }
            }
            else if (designReason.Length > 0)
            {
                dto.Notes.Add(designReason + " The analysis forces are sent instead.");
            }
        }

        var (fk, mk, lf) = UnitConversion.FactorsFor((int)en.GetPresentUnits());
        var combos = caseNames is { Count: > 0 } ? caseNames : StrengthCombos(kind);

        en.Results.Setup.DeselectAllCasesAndCombosForOutput();

        foreach (var combo in combos)
        {
            en.Results.Setup.SetComboSelectedForOutput(combo, true);

            try
            {
                en.Results.Setup.SetCaseSelectedForOutput(combo, true);
            }
            catch
            {
                // already selected through its combination
            }
        }

        if (kind == "pier")
        {
            // Pier forces come back for every pier and story in one call.
            dto.Forces = PierRows(null, "", fk, mk);
        }
        else
        {
            int skipped = 0;

            foreach (var entry in dto.Members)
            {
                try
                {
                    // One frame whose results fail is counted and skipped, and the rest are still
                    // read.
                    dto.Forces.AddRange(ColumnRows(entry.UniqueName, fk, mk, lf));
                }
                catch
                {
                    skipped++;
                }
            }

            if (skipped > 0)
                dto.Notes.Add($"{skipped} column(s) whose forces couldn't be read (Results.FrameForce) are left without.");
        }

        // With no rows at all, the source is left empty, not "analysis".
        dto.ForcesSource = dto.Forces.Count > 0 ? "analysis" : "";

        return dto;
    }

    /// <summary>Every pier label of the model and, for each one, the stories it reinforces.</summary>
    private void ListPiers(MembersDto dto)
    {
        int n = 0;
        string[] piers = [];

        try
        {
            if (en.PierLabel.GetNameList(ref n, ref piers) != 0 || piers is null)
                piers = [];
        }
        catch
        {
            piers = [];
        }

        if (piers.Length == 0)
            dto.Notes.Add("The model has no pier labels (PierLabel.GetNameList).");

        foreach (var pier in piers)
        {
            // Labels that are blank or "None" are not real piers and are skipped.
            if (!HasLabel(pier))
                continue;

            int count = 0;
            string[] stories = [];
            string[] materials = [];
            double[] angles = [], widths = [], thicknesses = [], widthsTop = [], thicknessesTop = [];
            double[] cgX = [], cgY = [], zBot = [], cgTopX = [], cgTopY = [], zTop = [];
            int[] nAreas = [], nLines = [];

            try
            {
                if (en.PierLabel.GetSectionProperties(pier, ref count, ref stories, ref angles, ref nAreas,
                    ref nLines, ref widths, ref thicknesses, ref widthsTop, ref thicknessesTop, ref materials,
                    ref cgX, ref cgY, ref zBot, ref cgTopX, ref cgTopY, ref zTop) != 0)
                    continue;
            }
            catch
            {
                continue;
            }

            // There is one entry per story of the pier, so one label can give several members.
            for (int i = 0; i < count; i++)
                dto.Members.Add(new MemberEntryDto { Kind = "pier", Label = pier, UniqueName = pier, Story = stories[i] ?? "" });
        }
    }

    /// <summary>Every frame whose design orientation is a column, with story and label.</summary>
    private void ListColumns(MembersDto dto)
    {
        int count = 0;
        string[] names = [];

        try
        {
            if (en.FrameObj.GetNameList(ref count, ref names) != 0 || names is null)
            {
                dto.Notes.Add("Couldn't list the frame objects (FrameObj.GetNameList).");
                return;
            }
        }
        catch (Exception ex)
        {
            dto.Notes.Add($"Couldn't list the frame objects (FrameObj.GetNameList): {BridgeErrors.Describe(ex)}.");
            return;
        }

        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            try
            {
                eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;

                // A failed read is treated as not a column.
                if (en.FrameObj.GetDesignOrientation(name, ref orientation) != 0 || orientation != eFrameDesignOrientation.Column)
                    continue;

                string label = "";
                string story = "";
                en.FrameObj.GetLabelFromName(name, ref label, ref story);

                dto.Members.Add(new MemberEntryDto { Kind = "column", Label = label ?? "", UniqueName = name, Story = story ?? "" });
            }
            catch
            {
                // a frame with no readable orientation is skipped like a pier with no story
            }
        }

        if (dto.Members.Count == 0)
            dto.Notes.Add("The model has no frames whose design orientation is Column.");
    }

    /// <summary>
    /// For the page to set up a new eccentric shear wall run without the engineer typing the
    /// model back at it: every labelled pier panel with its whole plan segment, its thickness and
    /// the concrete of each pier section, and the forces of the strength combinations at every
    /// station of its design.
    /// </summary>
    public PierModelDto GetPierModel(IReadOnlyList<string> caseNames, bool designForces = false)
    {
        var (fk, mk, lf) = UnitConversion.FactorsFor((int)en.GetPresentUnits());
        // lf gives feet, so times 12 gives inches: with lf = 1, a 0.75 ft thickness reads as 9 in.
        double toIn = lf * 12;
        // Converts the model's force/length² to psi, assuming fk gives kips and lf gives feet:
        // kip/ft² × 1000 lb/kip ÷ 144 in²/ft². With fk = lf = 1, 4.5 kip/ft² reads as 4.5 × 1000 /
        // 144 ≈ 31.25 psi.
        double toPsi = fk / (lf * lf) * 1000 / 144;
        var dto = new PierModelDto();

        try
        {
            dto.Units = ((eUnits)en.GetPresentUnits()).ToString();
        }
        catch
        {
            // the page keeps its own unit
        }

        int n = 0;
        string[] labels = [];

        try
        {
            if (en.PierLabel.GetNameList(ref n, ref labels) != 0 || labels is null)
                labels = [];
        }
        catch
        {
            labels = [];
        }

        if (labels.Length == 0)
            dto.Notes.Add("The model has no pier labels (PierLabel.GetNameList) — assign a pier label to each wall, then read again.");

        // The panels are read before the labels are looped over, because planarity per pier and
        // story depends on all of them.
        dto.Panels = PierPanels(toIn, dto.Notes);
        var planar = PierPlanarity(dto.Panels);
        // Many sections share one concrete. The cache holds one material read per name, and a null
        // result is cached too.
        var fcCache = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();

        foreach (var pier in labels)
        {
            if (!HasLabel(pier))
                continue;

            int count = 0;
            string[] stories = [];
            string[] materials = [];
            double[] angles = [], widths = [], thicknesses = [], widthsTop = [], thicknessesTop = [];
            double[] cgX = [], cgY = [], zBot = [], cgTopX = [], cgTopY = [], zTop = [];
            int[] nAreas = [], nLines = [];

            // Unlike ListPiers, nothing is caught here, so an exception from this call propagates
            // out of GetPierModel.
            if (en.PierLabel.GetSectionProperties(pier, ref count, ref stories, ref angles, ref nAreas,
                ref nLines, ref widths, ref thicknesses, ref widthsTop, ref thicknessesTop, ref materials,
                ref cgX, ref cgY, ref zBot, ref cgTopX, ref cgTopY, ref zTop) != 0 || count == 0)
            {
                missing.Add(pier);
                continue;
            }

            for (int i = 0; i < count; i++)
            {
                string material = materials[i] ?? "";

                if (!fcCache.TryGetValue(material, out double? fc))
                {
                    fc = ConcreteFc(material, toPsi);
                    fcCache[material] = fc;
                }

                dto.Sections.Add(new PierSectionDto
                {
                    Pier = pier,
                    Story = stories[i],
                    Width = widths[i] * toIn,
                    Thickness = thicknesses[i] * toIn,
                    WidthTop = widthsTop[i] * toIn,
                    ThicknessTop = thicknessesTop[i] * toIn,
                    CgX = cgX[i] * toIn,
                    CgY = cgY[i] * toIn,
                    ZBot = zBot[i] * toIn,
                    ZTop = zTop[i] * toIn,
                    AxisAngle = angles[i],
                    Material = material,
                    Fc = fc,
                    NumAreas = nAreas[i],
                    NumLines = nLines[i],
                    Planar = planar.TryGetValue(pier + "|" + stories[i], out bool flat) ? flat : null,
                });
            }
        }

        if (missing.Count > 0)
            dto.Notes.Add($"The section of pier{(missing.Count == 1 ? "" : "s")} {string.Join(", ", missing.Take(6))}{(missing.Count > 6 ? "…" : "")} couldn't be read — a label assigned to no wall.");

        if (designForces)
        {
            var design = DesignForces.Read(en, "pier", out string designReason);
            var designRows = design?.Where(r => DesignForces.InCases(r.Combo, caseNames)).ToList();

            if (designRows is { Count: > 0 })
            {
                dto.ForcesSource = "design";

                // The design tables hold each combination's forces as the design read them: every
                // case of the combination, live load reduced and all.
                dto.Combos = designRows.Select(r => r.Combo).Distinct().ToList();
                dto.Forces = designRows.Select(r => new PierForceRowDto
                {
                    Story = r.Story,
                    Pier = r.Label,
                    Combo = r.Combo,
                    StepType = "",
                    Location = r.Location,
                    P = r.P,
                    V2 = r.V2,
                    V3 = r.V3,
                    T = r.T,
                    M2 = r.M2,
                    M3 = r.M3,
                }).ToList();

                dto.Notes.Add("Forces from ETABS's shear wall design (Design Forces - Piers): every case of a combination as it acts, with the live load reduced as the design reduces it.");

                return dto;
            }

            dto.Notes.Add((designReason.Length > 0 ? designReason : "ETABS's shear wall design has no forces for these combinations.")
                + " These are the analysis forces instead: where a combination holds wind cases, eccentricities or a response spectrum, "
                + "its \"step 1\" and \"step 2\" are the maximum and the minimum of each force on its own, not forces that act together, "
                + "and the live load isn't reduced.");
        }

        // The list is copied, so the DTO does not share the caller's list.
        dto.Combos = caseNames is { Count: > 0 } ? [.. caseNames] : [.. StrengthCombos("pier")];
        dto.ForcesSource = "analysis";

        // Only the page's combinations are read out.
        en.Results.Setup.DeselectAllCasesAndCombosForOutput();

        foreach (var combo in dto.Combos)
        {
            en.Results.Setup.SetComboSelectedForOutput(combo, true);

            try
            {
                en.Results.Setup.SetCaseSelectedForOutput(combo, true);
            }
            catch
            {
                // already selected through its combination
            }
        }

        // PierForce takes no pier name — every combination's forces at every station.
        int np = 0;
        string[] forceStories = [];
        string[] piers = [];
        string[] comboNames = [];
        string[] locations = [];
        double[] p = [], v2 = [], v3 = [], t = [], m2 = [], m3 = [];

        if (en.Results.PierForce(ref np, ref forceStories, ref piers, ref comboNames, ref locations,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0
            || np == 0)
        {
            dto.Notes.Add("ETABS gave no pier forces — run the analysis (and check the design combinations have results), then read again.");

            return dto;
        }

        // As with the member forces, a row's place among its combination's rows says which step it is.
        var seen = new Dictionary<string, int>();

        for (int i = 0; i < np; i++)
        {
            // The fields here run story-first, so the lookup below has to use the same order.
            string key = $"{forceStories[i]}|{piers[i]}|{comboNames[i]}|{locations[i]}";
            seen[key] = seen.TryGetValue(key, out int c) ? c + 1 : 0;

            dto.Forces.Add(new PierForceRowDto
            {
                Story = forceStories[i],
                Pier = piers[i],
                Combo = comboNames[i],
                StepType = seen[key] == 0 ? "" : $"step {seen[key] + 1}",
                Location = locations[i],
                P = p[i] * fk,
                V2 = v2[i] * fk,
                V3 = v3[i] * fk,
                T = t[i] * mk,
                M2 = m2[i] * mk,
                M3 = m3[i] * mk,
            });
        }

        foreach (var r in dto.Forces)
            if (r.StepType.Length == 0 && seen.TryGetValue($"{r.Story}|{r.Pier}|{r.Combo}|{r.Location}", out int c) && c > 0)
                r.StepType = "step 1";

        return dto;
    }

    /// <summary>
    /// Every area object with a pier label — the backbone of each labelled wall's plan segment —
    /// and, from the wall property behind it, that wall's thickness.
    /// </summary>
    private List<PierPanelDto> PierPanels(double toIn, List<string> notes)
    {
        var panels = new List<PierPanelDto>();

        int n = 0;
        string[] areas = [];

        try
        {
            if (en.AreaObj.GetNameList(ref n, ref areas) != 0 || areas is null)
                return panels;
        }
        catch
        {
            return panels;
        }

        var thickness = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        int unread = 0;

        foreach (var area in areas)
        {
            string pier = "";

            if (en.AreaObj.GetPier(area, ref pier) != 0 || !HasLabel(pier))
                continue;

            string label = "";
            string story = "";
            en.AreaObj.GetLabelFromName(area, ref label, ref story);

            int pointCount = 0;
            string[] points = [];

            // Fewer than two points cannot make a segment.
            if (en.AreaObj.GetPoints(area, ref pointCount, ref points) != 0 || points is null || points.Length < 2)
                continue;

            var c = new List<(double X, double Y, double Z)>();

            foreach (var point in points)
            {
                double x = 0;
                double y = 0;
                double z = 0;

                // A point whose coordinates fail to read is dropped, and the remaining corners
                // still form the panel.
                if (en.PointObj.GetCoordCartesian(point, ref x, ref y, ref z, "Global") == 0)
                    c.Add((x * toIn, y * toIn, z * toIn));
            }

            // The backbone is the pair of corners farthest apart in plan.
            double long2 = -1;
            (double X1, double Y1, double X2, double Y2) ends = default;

            for (int a = 0; a < c.Count; a++)
            {
                for (int b = a + 1; b < c.Count; b++)
                {
                    double d = Math.Pow(c[a].X - c[b].X, 2) + Math.Pow(c[a].Y - c[b].Y, 2);

                    if (d > long2)
                    {
                        long2 = d;
                        ends = (c[a].X, c[a].Y, c[b].X, c[b].Y);
                    }
                }
            }

            // The corners are in inches here, so this drops panels whose longest plan diagonal is
            // at most 1 in. A panel whose corners lie one above another is one of these.
            if (long2 <= 1)
                continue;

            var panel = new PierPanelDto
            {
                Pier = pier,
                Story = story ?? "",
                Area = area,
                Label = label ?? "",
                X1 = ends.X1,
                Y1 = ends.Y1,
                X2 = ends.X2,
                Y2 = ends.Y2,
                ZMin = c.Min(q => q.Z),
                ZMax = c.Max(q => q.Z),
            };

            string property = "";

            try
            {
                if (en.AreaObj.GetProperty(area, ref property) == 0 && !string.IsNullOrWhiteSpace(property))
                {
                    panel.Property = property;

                    // The thickness is cached per wall property, including a null when it could
                    // not be read, so each property is looked up only once.
                    if (!thickness.TryGetValue(property, out double? t))
                    {
                        var wall = FoundationModelReader.Call(en.PropArea, typeof(cPropArea), "GetWall",
                            new Dictionary<string, object> { ["Name"] = property });
                        // Only a positive double counts as a thickness. Anything else leaves the
                        // panel thickness null.
                        t = wall is not null && wall.TryGetValue("Thickness", out object? v) && v is double d && d > 0
                            ? d * toIn
                            : null;
                        thickness[property] = t;
                    }

                    panel.Thickness = t;
                }
            }
            catch
            {
                // no section — the page keeps the pier's thickness for this panel
            }

            // This also counts panels with no property, or whose read threw above.
            if (panel.Thickness is null)
                unread++;

            panels.Add(panel);
        }

        if (unread > 0)
            notes.Add($"{unread} wall panel(s) whose thickness couldn't be read (PropArea.GetWall) — the page takes the pier's thickness for them.");

        return panels;
    }

    /// <summary>
    /// For each story of a pier, whether its panels all lie in one plane — one wall, or two or
    /// more collinear walls with the same label.
    /// </summary>
    private static Dictionary<string, bool> PierPlanarity(List<PierPanelDto> panels)
    {
        var planar = new Dictionary<string, bool>();

        // The first panel of each pier and story is the reference line, so the result depends on
        // the order of the panels.
        foreach (var story in panels.GroupBy(p => p.Pier + "|" + p.Story))
        {
            var first = story.First();
            double length = Math.Sqrt((first.X2 - first.X1) * (first.X2 - first.X1) + (first.Y2 - first.Y1) * (first.Y2 - first.Y1));
            // This assumes the first panel has a nonzero length. Panels at 1 in or less were
            // already dropped in PierPanels.
            double ux = (first.X2 - first.X1) / length, uy = (first.Y2 - first.Y1) / length;

            bool flat = true;

            foreach (var panel in story.Skip(1))
            {
                double l = Math.Sqrt((panel.X2 - panel.X1) * (panel.X2 - panel.X1) + (panel.Y2 - panel.Y1) * (panel.Y2 - panel.Y1));

                // parallel (5°) and offset sideways (1 ft) from the first panel's line
                double parallel = Math.Abs(ux * (panel.Y2 - panel.Y1) / l - uy * (panel.X2 - panel.X1) / l);
                double mx = (panel.X1 + panel.X2) / 2 - first.X1, my = (panel.Y1 + panel.Y2) / 2 - first.Y1;
                // This is the perpendicular distance of the panel's midpoint from the first
                // panel's line. It is in inches, so 12 means 1 ft.
                double offset = Math.Abs(ux * my - uy * mx);

                if (parallel > Math.Sin(5 * Math.PI / 180) || offset > 12)
                {
                    flat = false;
                    break;
                }
            }

            planar[story.Key] = flat;
        }

        return planar;
    }

    /// <summary>The strength combinations of one member kind's design, else every combination of the model.</summary>
    private IReadOnlyList<string> StrengthCombos(string kind)
    {
        int count = 0;
        string[] names = [];

        try
        {
            if (kind == "column")
            {
                // A failed or empty read drops through to every combination of the model.
                if (en.DesignConcrete.GetComboStrength(ref count, ref names) == 0 && count > 0 && names is not null)
                    return names;
            }
            else
            {
                var wall = ShearWallStrengthCombos();

                if (wall is { Length: > 0 })
                    return wall;
            }
        }
        catch
        {
            // older model or no concrete design — fall through
        }

        int all = 0;
        string[] combos = [];
        // The final fallback is every combination of the model, not only the strength
        // combinations.
        en.RespCombo.GetNameList(ref all, ref combos);

        return combos ?? [];
    }

    /// <summary>
    /// The strength combinations of the shear wall design (DesignShearWall.GetComboStrength),
    /// reached through reflection since the interop assembly may not expose it.
    /// </summary>
    private string[]? ShearWallStrengthCombos()
    {
        var property = typeof(cSapModel).GetProperty("DesignShearWall");
        object? design = property?.GetValue(en);
        var method = property?.PropertyType.GetMethod("GetComboStrength");

        if (design is null || method is null)
            return null;

        // The out arguments are written back into args by Invoke. The string array is read from
        // args[1] afterwards.
        object?[] args = [0, Array.Empty<string>()];

        // Only a zero return counts. Any other code gives null, and the caller falls back.
        return method.Invoke(design, args) is int r && r == 0 ? args[1] as string[] : null;
    }

    /// <summary>
    /// The checkable rectangle of one wall pier or column read out of the model: its size, its
    /// concrete and, for a column, its flexural bar layout.
    /// </summary>
    public MemberGeometryDto GetMemberGeometry(string kind, string name, string story)
    {
        var (fk, mk, lf) = UnitConversion.FactorsFor((int)en.GetPresentUnits());
        // Feet to inches, so a 2 ft section side reads as 24 in.
        double toIn = lf * 12;
        // Same psi conversion as in GetPierModel: kip/ft² × 1000 / 144. A 576 kip/ft² concrete
        // strength reads as 4000 psi when fk = lf = 1.
        double toPsi = fk / (lf * lf) * 1000 / 144;

        var g = new MemberGeometryDto { Kind = kind, Label = name, Story = story };

        if (kind == "pier")
            ReadPier(g, name, story, toIn, toPsi);
        else
            ReadColumn(g, name, toIn, toPsi);

        // The model's storey height goes in as a starting point for the unsupported length, and
        // the note says where it came from.
        double height = 0;

        // The height is taken only from a story that is named and has a positive height.
        if (g.Story.Length > 0 && en.Story.GetHeight(g.Story, ref height) == 0 && height > 0)
        {
            // lf converts the model's length to feet.
            g.HeightFt = height * lf;
            g.Notes.Add($"Unsupported length set to the story height, {g.HeightFt:0.##} ft. ACI takes lu as the clear height between floors, beams or capitals — reduce it by the slab or beam depth where that applies.");
        }

        return g;
    }

    /// <summary>
    /// A wall pier's section at one story and its concrete grade.
    /// </summary>
    private void ReadPier(MemberGeometryDto g, string pier, string story, double toIn, double toPsi)
    {
        int count = 0;
        string[] stories = [];
        string[] materials = [];
        double[] angles = [], widths = [], thicknesses = [], widthsTop = [], thicknessesTop = [];
        double[] cgX = [], cgY = [], zBot = [], cgTopX = [], cgTopY = [], zTop = [];
        int[] panels = [], lines = [];

        if (en.PierLabel.GetSectionProperties(pier, ref count, ref stories, ref angles, ref panels,
            ref lines, ref widths, ref thicknesses, ref widthsTop, ref thicknessesTop, ref materials,
            ref cgX, ref cgY, ref zBot, ref cgTopX, ref cgTopY, ref zTop) != 0 || count == 0)
        {
            g.Notes.Add($"Couldn't read the section of pier {pier}; enter the size by hand.");
            return;
        }

        // A story that is missing or not listed falls back to the pier's first story. g.Story is
        // then reset so it shows the story that was actually used.
        int index = Array.FindIndex(stories, s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = 0;

        g.Story = stories[index];
        g.SectionName = "Pier " + pier;

        double thickness = thicknesses[index] * toIn;
        double width = widths[index] * toIn;
        // B is always the smaller side and H the larger, whichever of width and thickness is
        // which.
        g.B = Math.Min(thickness, width);
        g.H = Math.Max(thickness, width);

        // A note is added when the pier is anything other than a single area panel, because the
        // check treats it as one rectangle.
        if (lines[index] > 0 || panels[index] != 1)
            g.Notes.Add($"Pier {pier} at {g.Story} is made of {panels[index]} wall panel(s) and {lines[index]} line object(s); the check treats it as one rectangle {g.B:0.#} × {g.H:0.#} in.");

        g.Fc = ConcreteFc(materials[index], toPsi);
        g.Notes.Add("Pier reinforcement isn't part of the pier label in ETABS — enter the bar layout, bar size and cover by hand.");
    }

    /// <summary>
    /// A frame column's rectangular section, its concrete and its bar layout.
    /// </summary>
    private void ReadColumn(MemberGeometryDto g, string frame, double toIn, double toPsi)
    {
        string section = "";
        string sAuto = "";

        if (en.FrameObj.GetSection(frame, ref section, ref sAuto) != 0)
        {
            g.Notes.Add($"Couldn't read the section of column {frame}.");
            return;
        }

        g.SectionName = section;

        string label = "";
        string labelStory = "";

        if (en.FrameObj.GetLabelFromName(frame, ref label, ref labelStory) == 0)
        {
            g.Label = label;

            // A story the caller passed wins over the frame's own story.
            if (g.Story.Length == 0)
                g.Story = labelStory;
        }

        string fileName = "";
        string material = "";
        string notes = "";
        string guid = "";
        double t3 = 0;
        double t2 = 0;
        int color = 0;

        // A nonzero return is taken to mean the section is not a rectangle.
        if (en.PropFrame.GetRectangle(section, ref fileName, ref material, ref t3, ref t2, ref color, ref notes, ref guid) != 0)
        {
            g.Notes.Add($"Section {section} isn't a rectangle; this check handles rectangular columns only.");
            return;
        }

        double depth = t3 * toIn;
        double width = t2 * toIn;
        g.B = Math.Min(width, depth);
        g.H = Math.Max(width, depth);
        // The swap is flagged when t3 is the shorter side, so that M2 and M3 can be exchanged
        // downstream.
        g.SwapAxes = depth < width;

        if (g.SwapAxes)
            g.Notes.Add("This column's depth t3 is its shorter side, so ETABS's M3 bends it about the weak axis — M2 and M3 were swapped to match the check.");

        g.Fc = ConcreteFc(material, toPsi);

        string longMat = "";
        string tieMat = "";
        string longSize = "";
        string tieSize = "";
        int pattern = 0;
        int confineType = 0;
        int numberCBars = 0;
        int numberR3Bars = 0;
        int numberR2Bars = 0;
        int number2DirTieBars = 0;
        int number3DirTieBars = 0;
        double cover = 0;
        double tieSpacing = 0;
        bool toBeDesigned = false;

        if (en.PropFrame.GetRebarColumn(section, ref longMat, ref tieMat, ref pattern, ref confineType, ref cover,
            ref numberCBars, ref numberR3Bars, ref numberR2Bars, ref longSize, ref tieSize,
            ref tieSpacing, ref number2DirTieBars, ref number3DirTieBars, ref toBeDesigned) != 0 || pattern != 1)
        {
            g.Notes.Add($"No rectangular rebar layout on section {section}; enter the bars by hand.");
            return;
        }

        if (toBeDesigned)
            g.Notes.Add($"Section {section} is set to 'Reinforcement to be Designed' — the bar layout read is the one ETABS starts from, not a designed one.");

        g.Fy = RebarFy(longMat, toPsi);

        double longDia = RebarDiameterIn(longSize, toIn);
        double tieDia = RebarDiameterIn(tieSize, toIn);

        if (longDia > 0)
        {
            // The diameter goes to the page in millimetres, at 25.4 mm per inch.
            g.BarDiaMm = longDia * 25.4;
            // For example: 1.5 in clear cover, a #4 tie (0.5 in) and a #8 bar (1.0 in) give 1.5 +
            // 0.5 + 0.5 = 2.5 in to the bar centre. If the tie size is unknown, tieDia is 0 and
            // the tie is left out.
            g.Cover = cover * toIn + tieDia + longDia / 2; // the check measures cover to the bar centre
            g.Notes.Add($"Cover to bar centre = clear cover {cover * toIn:0.##} in + tie {tieDia:0.###} in + half bar {longDia / 2:0.###} in.");
        }

        // The counts follow which of width and depth is the shorter side, the one that becomes B,
        // so Nb and Nh stay with B and H.
        g.Nb = width <= depth ? numberR3Bars : numberR2Bars;
        g.Nh = width <= depth ? numberR2Bars : numberR3Bars;
        g.Notes.Add($"Bar counts per face were mapped from ETABS's R3/R2 bar counts — check them against the section before relying on the result.");
    }

    /// <summary>Concrete grade from its ETABS material, in psi.</summary>
    private double? ConcreteFc(string? material, double toPsi)
    {
        if (string.IsNullOrWhiteSpace(material))
            return null;

        try
        {
            double fc = 0;
            double fcsFactor = 0;
            double strainAtFc = 0;
            double strainUltimate = 0;
            double finalSlope = 0;
            double frictionAngle = 0;
            double dilatationalAngle = 0;
            bool isLightweight = false;
            int ssType = 0;
            int ssHysType = 0;

            // The final argument, 0, is the temperature passed to the call.
            int ret = en.PropMaterial.GetOConcrete_1(material, ref fc, ref isLightweight, ref fcsFactor, ref ssType,
                ref ssHysType, ref strainAtFc, ref strainUltimate, ref finalSlope, ref frictionAngle, ref dilatationalAngle, 0);

            if (ret == 0 && fc > 0)
                return fc * toPsi;
        }
        catch
        {
            // older model — read it by hand
        }

        return null;
    }

    /// <summary>Bar yield strength from its ETABS material, in psi.</summary>
    private double? RebarFy(string? material, double toPsi)
    {
        if (string.IsNullOrWhiteSpace(material))
            return null;

        try
        {
            double fy = 0;
            double fu = 0;
            double eFy = 0;
            double eFu = 0;
            double strainAtHardening = 0;
            double strainUltimate = 0;
            double finalSlope = 0;
            int ssType = 0;
            int ssHysType = 0;
            bool useCaltransDefaults = false;

            int ret = en.PropMaterial.GetORebar_1(material, ref fy, ref fu, ref eFy, ref eFu, ref ssType, ref ssHysType,
                ref strainAtHardening, ref strainUltimate, ref finalSlope, ref useCaltransDefaults, 0);

            if (ret == 0 && fy > 0)
                return fy * toPsi;
        }
        catch
        {
            // older model
        }

        return null;
    }

    /// <summary>
    /// The diameter of a rebar size name, in inches. The read-out's signature varies across ETABS
    /// versions, so the method is found by its name shape and its return shape rather than a
    /// fixed signature.
    /// </summary>
    private double RebarDiameterIn(string size, double toIn)
    {
        if (string.IsNullOrWhiteSpace(size))
            return 0;

        var prop = en.PropRebar;
        var type = typeof(cPropRebar);

        try
        {
            var methods = type.GetMethods();

            // Variants whose only return value is the diameter.
            foreach (var method in methods)
            {
                if (!method.Name.StartsWith("GetRebarProp", StringComparison.Ordinal))
                    continue;

                var parameters = method.GetParameters();

                // Only the three-argument form is accepted: the name, then two values, with the
                // diameter in the last, by-reference slot.
                if (parameters.Length != 3 || parameters[0].ParameterType != typeof(string) || !parameters[2].ParameterType.IsByRef)
                    continue;

                object?[] args = [size, 0.0, 0.0];

                // The first overload that returns 0 with a positive diameter wins.
                if (method.Invoke(prop, args) is int ok && ok == 0 && args[2] is double dia && dia > 0)
                    return dia * toIn;
            }

            // The list of rebar sizes in the model with their areas and diameters
            // (NumberItems, Names, Areas, Diameters).
            var list = type.GetMethod("GetNameListWithData");

            // The diameters are taken from the fourth argument, so the shape must be exactly four
            // parameters.
            if (list is not null && list.GetParameters().Length == 4)
            {
                object?[] args = [0, Array.Empty<string>(), Array.Empty<double>(), Array.Empty<double>()];

                if (list.Invoke(prop, args) is int ok && ok == 0
                    && args[1] is string[] names && args[3] is double[] diameters)
                {
                    // The size name is matched without regard to case.
                    int at = Array.FindIndex(names, n => string.Equals(n, size, StringComparison.OrdinalIgnoreCase));

                    if (at >= 0 && at < diameters.Length && diameters[at] > 0)
                        return diameters[at] * toIn;
                }
            }
        }
        catch
        {
            // no read-out to ask
        }

        // When the model gives none, the diameter is read off the size name.
        return RebarDiameterFromName(size);
    }

    /// <summary>
    /// A rebar size name's diameter when ETABS doesn't say it: the ASTM bar number (#8, #11, …),
    /// or a metric size's millimetres ("12M", "#12 M", "10mm").
    /// </summary>
    internal static double RebarDiameterFromName(string size)
    {
        string trimmed = size.Trim();

        // "#8" and "# 8" match. An ASTM number with no entry in the table gives 0, not a metric
        // reading.
        var astm = Regex.Match(trimmed, @"^#\s*(\d+)$");

        if (astm.Success)
            return AstmBarIn.TryGetValue(int.Parse(astm.Groups[1].Value), out double d) ? d : 0;

        // Up to two letters, a number, and an optional mm or M, with case ignored. So "12M" reads
        // as 12 mm, which is about 0.472 in.
        var metric = Regex.Match(trimmed, @"^[A-Za-z]{0,2}\s*(\d+(?:\.\d+)?)\s*(?:mm|M)?$", RegexOptions.IgnoreCase);

        return metric.Success
            && double.TryParse(metric.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mm)
            && mm >= 6 && mm <= 60
                ? mm / 25.4
                : 0;
    }

    /// <summary>ASTM A615 (USCS) bar diameters, #3–#18, in inches.</summary>
    private static readonly Dictionary<int, double> AstmBarIn = new()
    {
        [3] = 0.375, [4] = 0.5, [5] = 0.625, [6] = 0.75, [7] = 0.875, [8] = 1.0,
        [9] = 1.128, [10] = 1.27, [11] = 1.41, [14] = 1.693, [18] = 2.257,
    };

    /// <summary>
    /// ETABS reports "None" for an object that has no pier assigned, so it counts as no label, the
    /// same as a blank.
    /// </summary>
    private static bool HasLabel(string? pier) =>
        !string.IsNullOrWhiteSpace(pier) && !string.Equals(pier, "None", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are ETABS selection object-type codes: 2 for a frame and 5 for an area.
    /// </summary>
    private const int FrameType = 2;
    private const int AreaType = 5;
}
