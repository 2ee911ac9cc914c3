/*
 * Reads model data through the ETABS API for the dashboard: combo and load case names, the first
 * selected joint, joint and base reactions, frame section dimensions and a status summary. The
 * reaction methods loop over combos. On each pass they clear the output selection, select one
 * combo and then call JointReact, so results from different passes never mix. When no names are
 * given, they fall back on ListCombos. Forces, moments and lengths are multiplied by factors that
 * UnitConversion derives from the model's present units. Most API calls are wrapped so that a
 * failure gives an empty list, a placeholder or null instead of an exception.
 */
namespace EtabsWebBridge;

/// <summary>
/// Holds one model reference for its whole lifetime and reads it live on every call, so results
/// reflect the model as it is at that moment; the label cache in GetBaseReactions lasts only one
/// call.
/// </summary>
public sealed class EtabsDataReader
{
    private readonly CSiAPIv1.cSapModel _model;
    public EtabsDataReader(CSiAPIv1.cSapModel sapModel) => _model = sapModel;
    public CSiAPIv1.cSapModel Model => _model;

    /// <summary>The model's response combos — what the dashboard picks from.</summary>
    public string[] ListCombos()
    {
        // The API fills n and names by ref, and a nonzero return code means failure. Blank entries
        // are dropped so the dashboard never offers an empty name, and any failure or exception
        // gives an empty array rather than null.
        int n = 0; string[] names = Array.Empty<string>();
        try
        {
            if (_model.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
        }
        catch { }
        return Array.Empty<string>();
    }

    /// <summary>Every load case in the model, whatever its type — gravity, wind, seismic, the whole lot.</summary>
    public string[] ListLoadCases()
    {
        int n = 0; string[] names = Array.Empty<string>();
        try
        {
            // The enum's default value is passed as the type filter; blank names are dropped as in
            // ListCombos.
            if (_model.LoadCases.GetNameList(ref n, ref names, default(CSiAPIv1.eLoadCaseType)) == 0 && names != null)
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
        }
        catch { }
        return Array.Empty<string>();
    }

    /// <summary>The joint(s) currently selected in the ETABS window, or null if none.</summary>
    public JointRefDto? GetSelectedJoint()
    {
        try
        {
            int n = 0; int[] oType = Array.Empty<int>(); string[] names = Array.Empty<string>();
            // GetSelected returns parallel arrays of object types and names; a nonzero code or an
            // empty selection means there is no joint to report.
            if (_model.SelectObj.GetSelected(ref n, ref oType, ref names) != 0 || n == 0) return null;

            // Only the first joint in selection order is returned, even when several are selected,
            // and other object types are skipped; the name fills both label and unique name, and
            // story stays empty.
            for (int i = 0; i < n; i++)
            {
                // 1 == joint
                if (oType[i] == 1)
                    return new JointRefDto
                    {
                        Label = names[i],
                        UniqueName = names[i],
                        Story = "",
                    };
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns one row per result step for the named joint across the given combos. Unlike the list
    /// readers, the output-setup and JointReact calls here are not wrapped, so an exception from
    /// them reaches the caller.
    /// </summary>
    public List<ReactionRowDto> GetJointReactions(string joint, IReadOnlyList<string> caseNames)
    {
        // The factors are read once per call; force components get the force factor and moments
        // the moment factor, while the length factor is not needed here.
        var (fForce, fMoment, _) = UnitConversion.FactorsFor((int)_model.GetPresentUnits());
        var rows = new List<ReactionRowDto>();

        // A null or empty list falls back on every combo in the model.
        var combos = caseNames is { Count: > 0 } ? caseNames : ListCombos();
        foreach (var combo in combos)
        {
            // Clearing first keeps the previous combo's selection from carrying over, so each
            // JointReact call returns rows for this combo only.
            _model.Results.Setup.DeselectAllCasesAndCombosForOutput();
            _model.Results.Setup.SetComboSelectedForOutput(combo, true);
            // A combo can also be selected as a case in some setups; try both, harmless if not.
            try { _model.Results.Setup.SetCaseSelectedForOutput(combo, true); } catch { }

            int n = 0;
            string[] obj = Array.Empty<string>();
            string[] elm = Array.Empty<string>();
            string[] loadCase = Array.Empty<string>();
            string[] stepType = Array.Empty<string>();
            double[] stepNum = Array.Empty<double>();
            double[] fx = Array.Empty<double>(), fy = Array.Empty<double>(), fz = Array.Empty<double>();
            double[] mx = Array.Empty<double>(), my = Array.Empty<double>(), mz = Array.Empty<double>();

            // Results come back as n rows in parallel arrays, which can mean several rows for one
            // combo when it has multiple steps.
            int ret = _model.Results.JointReact(joint, CSiAPIv1.eItemTypeElm.ObjectElm, ref n, ref obj, ref elm, ref loadCase, ref stepType, ref stepNum,
                ref fx, ref fy, ref fz, ref mx, ref my, ref mz);
            // A failed or empty result skips only this combo, so the returned list may cover just
            // some of the requested combos.
            if (ret != 0 || n == 0) continue;

            for (int i = 0; i < n; i++)
            {
                rows.Add(new ReactionRowDto
                {
                    Story = "",
                    Label = joint,
                    UniqueName = joint,
                    OutputCase = loadCase[i],
                    CaseType = "",
                    StepType = stepType[i],
                    StepNumber = stepNum[i],
                    Fx = fx[i] * fForce,
                    Fy = fy[i] * fForce,
                    Fz = fz[i] * fForce,
                    Mx = mx[i] * fMoment,
                    My = my[i] * fMoment,
                    Mz = mz[i] * fMoment,
                });
            }
        }
        return rows;
    }

    /// <summary>Base reaction at every joint that has one, for the given combos (empty list = all).</summary>
    public List<ReactionRowDto> GetBaseReactions(IReadOnlyList<string> caseNames)
    {
        var (fForce, fMoment, _) = UnitConversion.FactorsFor((int)_model.GetPresentUnits());
        var rows = new List<ReactionRowDto>();

        // Cache joint label/story so we can label base reaction rows.
        var jointInfo = new Dictionary<string, (string label, string story)>(StringComparer.Ordinal);

        var combos = caseNames is { Count: > 0 } ? caseNames : ListCombos();
        foreach (var combo in combos)
        {
            _model.Results.Setup.DeselectAllCasesAndCombosForOutput();
            _model.Results.Setup.SetComboSelectedForOutput(combo, true);
            try { _model.Results.Setup.SetCaseSelectedForOutput(combo, true); } catch { }

            int n = 0;
            string[] obj = Array.Empty<string>();
            string[] pointElm = Array.Empty<string>();
            string[] loadCase = Array.Empty<string>();
            string[] stepType = Array.Empty<string>();
            double[] stepNum = Array.Empty<double>();
            double[] fx = Array.Empty<double>(), fy = Array.Empty<double>(), fz = Array.Empty<double>();
            double[] mx = Array.Empty<double>(), my = Array.Empty<double>(), mz = Array.Empty<double>();

            // Asks for reactions of every element in the group named "All"; each row's obj entry
            // is the joint's unique name used for labelling below.
            int ret = _model.Results.JointReact("All", CSiAPIv1.eItemTypeElm.GroupElm,
                ref n, ref obj, ref pointElm, ref loadCase, ref stepType, ref stepNum,
                ref fx, ref fy, ref fz, ref mx, ref my, ref mz);
            if (ret != 0 || n == 0) continue;

            for (int i = 0; i < n; i++)
            {
                var unique = obj[i];
                // The first row for a joint triggers the label lookup and later rows reuse it. If
                // the lookup throws or gives a blank label, the unique name stands in, so joint
                // "12" with no label shows as "12".
                if (!jointInfo.TryGetValue(unique, out var info))
                {
                    var label = "";
                    var story = "";
                    try { _model.PointObj.GetLabelFromName(unique, ref label, ref story); } catch { }
                    info = (string.IsNullOrWhiteSpace(label) ? unique : label, story ?? "");
                    jointInfo[unique] = info;
                }

                rows.Add(new ReactionRowDto
                {
                    Story = info.story,
                    Label = info.label,
                    UniqueName = unique,
                    OutputCase = loadCase[i],
                    CaseType = "",
                    StepType = stepType[i],
                    StepNumber = stepNum[i],
                    Fx = fx[i] * fForce,
                    Fy = fy[i] * fForce,
                    Fz = fz[i] * fForce,
                    Mx = mx[i] * fMoment,
                    My = my[i] * fMoment,
                    Mz = mz[i] * fMoment,
                });
            }
        }
        return rows;
    }

    /// <summary>Frame sections in the model, with their dimensions converted by the length factor, read from the typed property getters.</summary>
    public List<FrameSectionDto> ListFrameSections()
    {
        // Only the length factor is taken; every DimensionsFt value is the raw dimension
        // multiplied by it.
        var (_, _, f) = UnitConversion.FactorsFor((int)_model.GetPresentUnits());
        var sections = new List<FrameSectionDto>();

        int n = 0;
        string[] names = Array.Empty<string>();
        try
        {
            // A failed or thrown name list returns an empty list rather than propagating.
            if (_model.PropFrame.GetNameList(ref n, ref names, default(CSiAPIv1.eFramePropType)) != 0 || names == null)
                return sections;
        }
        catch { return sections; }

        // Each name is tried as a rectangle, then an I-section, then a circle, and the first
        // getter returning 0 decides the shape. Names matching none are recorded as "unsupported",
        // and an exception records "error", so every non-blank name yields exactly one entry.
        foreach (var rawName in names)
        {
            if (string.IsNullOrWhiteSpace(rawName)) continue;
            var dto = new FrameSectionDto { Name = rawName };
            try
            {
                string filename = "", mat = "", notes = "", guid = "";
                // Fresh buffers for each name, so a value read for one section can't carry into
                // the next.
                double t3 = 0, t2 = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
                int color = 0;

                if (_model.PropFrame.GetRectangle(rawName, ref filename, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0)
                {
                    dto.Shape = "rectangle";
                    dto.Material = mat;
                    dto.DimensionsFt["depth"] = t3 * f;
                    dto.DimensionsFt["width"] = t2 * f;
                    sections.Add(dto);
                    continue;
                }

                if (_model.PropFrame.GetISection(rawName, ref filename, ref mat, ref t3, ref t2, ref tf, ref tw, ref t2b, ref tfb, ref color, ref notes, ref guid) == 0)
                {
                    dto.Shape = "i-section";
                    dto.Material = mat;
                    dto.DimensionsFt["depth"] = t3 * f;
                    dto.DimensionsFt["flangeWidth"] = t2 * f;
                    dto.DimensionsFt["flangeThickness"] = tf * f;
                    dto.DimensionsFt["webThickness"] = tw * f;
                    sections.Add(dto);
                    continue;
                }

                double dCircle = 0;
                if (_model.PropFrame.GetCircle(rawName, ref filename, ref mat, ref dCircle, ref color, ref notes, ref guid) == 0)
                {
                    dto.Shape = "circle";
                    dto.Material = mat;
                    dto.DimensionsFt["diameter"] = dCircle * f;
                    sections.Add(dto);
                    continue;
                }

                dto.Shape = "unsupported";
                sections.Add(dto);
            }
            catch
            {
                dto.Shape = "error";
                sections.Add(dto);
            }
        }
        return sections;
    }

    public HealthDto GetHealth()
    {
        // Each field is gathered on its own, so a failure leaves that field blank instead of
        // failing the whole report.
        string version = "";
        double number = 0;
        try { _model.GetVersion(ref version, ref number); } catch { }

        string units = "";
        try { units = _model.GetPresentUnits().ToString(); } catch { }

        // The bridge assembly's own version, cut to three parts, for example 1.4.2.
        var bridge = typeof(EtabsDataReader).Assembly.GetName().Version?.ToString(3) ?? "";

        // Open when the model answers with its file or its units.
        var path = TryGetModelPath();
        return new HealthDto
        {
            ModelOpen = path is not null || units != "",
            ModelPath = path,
            Version = version,
            Units = units,
            Bridge = bridge,
        };
    }

    private string? TryGetModelPath()
    {
        try
        {
            // An exception or a blank path both become null.
            var path = _model.GetModelFilename(true);
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch { return null; }
    }
}
