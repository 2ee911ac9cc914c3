/*
 * Reads data from an open ETABS model through the CSi API object given to the constructor and
 * shapes it into DTOs: name lists, the selected joint, joint and base reactions, frame section
 * dimensions and a health summary. The name-list, selection and health methods catch exceptions
 * and return empty arrays, null or blank fields instead. Reaction queries scale forces and moments
 * by factors chosen from the model's present units. Each requested combo or case is fetched by
 * clearing the model's output selection, selecting that one name and calling JointReact, so the
 * shared output selection stays changed after a call.
 */
using System;
using System.Collections.Generic;
using CSiAPIv1;

namespace EtabsWebBridge;

public sealed class EtabsDataReader
{
    /// <summary>
    /// Object type code matched against GetSelected output; selected entries with any other code
    /// are skipped.
    /// </summary>
    private const int PointObjectType = 1;

    private readonly cSapModel _model;
    public EtabsDataReader(cSapModel sapModel) { _model = sapModel; }

    public cSapModel Model => _model;

    public string[] ListCombos()
    {
        int n = 0; string[] names = Array.Empty<string>();
        try
        {
            // A return code of 0 means the API call succeeded; blank names are dropped, and a
            // failure or exception yields an empty array.
            if (_model.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
        }
        catch { }
        return Array.Empty<string>();
    }

    public string[] ListLoadCases()
    {
        int n = 0; string[] names = Array.Empty<string>();
        try
        {
            if (_model.LoadCases.GetNameList(ref n, ref names) == 0 && names != null)
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
        }
        catch { }
        return Array.Empty<string>();
    }

    // Returns the first selected joint, or null.
    public JointRefDto? GetSelectedJoint()
    {
        try
        {
            int n = 0; int[] ot = Array.Empty<int>(); string[] names = Array.Empty<string>();
            // GetSelected fills parallel arrays of type codes and names; a non-zero return or an
            // empty selection gives null.
            if (_model.SelectObj.GetSelected(ref n, ref ot, ref names) != 0 || n == 0) return null;
            for (int i = 0; i < n; i++)
            {
                if (ot[i] != PointObjectType) continue;
                string label = names[i];
                // The object name fills both Label and UniqueName and Story is left empty, because
                // no label lookup is done here as it is for base reactions.
                return new JointRefDto { Label = label, UniqueName = label, Story = "" };
            }
        }
        catch { }
        return null;
    }

    public List<ReactionRowDto> GetJointReactions(string joint, IReadOnlyList<string> caseNames)
    {
        // FactorsFor is keyed by the integer value of the present units; Item1 scales forces and
        // Item2 scales moments.
        var f = UnitConversion.FactorsFor((int)_model.GetPresentUnits());
        var forceF = f.Item1;
        var momentF = f.Item2;

        var rows = new List<ReactionRowDto>();
        // A null or empty list means every response combo, which does not include plain load
        // cases.
        var combosToPull = (caseNames == null || caseNames.Count == 0) ? ListCombos() : caseNames;
        foreach (var combo in combosToPull)
        {
            // Clearing first keeps results from earlier iterations or other callers out of this
            // JointReact call.
            _model.Results.Setup.DeselectAllCasesAndCombosForOutput();
            _model.Results.Setup.SetComboSelectedForOutput(combo, true);
            // The name is selected as both a combo and a case so either kind works; return codes
            // are ignored and only the case call is guarded against exceptions.
            try { _model.Results.Setup.SetCaseSelectedForOutput(combo, true); } catch { }

            int n = 0;
            string[] objNames = Array.Empty<string>();
            string[] elmNames = Array.Empty<string>();
            string[] lcNames = Array.Empty<string>();
            string[] stepTypes = Array.Empty<string>();
            double[] stepNums = Array.Empty<double>();
            double[] fx = Array.Empty<double>(), fy = Array.Empty<double>(), fz = Array.Empty<double>();
            double[] mx = Array.Empty<double>(), my = Array.Empty<double>(), mz = Array.Empty<double>();

            int ret = _model.Results.JointReact(joint, eItemTypeElm.ObjectElm, ref n,
                ref objNames, ref elmNames, ref lcNames, ref stepTypes, ref stepNums,
                ref fx, ref fy, ref fz, ref mx, ref my, ref mz);
            // A failed or empty result skips this name without adding a row or raising an error.
            if (ret != 0 || n == 0) continue;

            for (int i = 0; i < n; i++)
            {
                // One row per returned result; with forceF 0.5 a raw Fx of 10 becomes 5, and
                // moments use momentF the same way.
                rows.Add(new ReactionRowDto
                {
                    Story = "",
                    Label = joint,
                    UniqueName = joint,
                    OutputCase = lcNames[i],
                    CaseType = "",
                    StepType = stepTypes[i],
                    StepNumber = stepNums[i],
                    Fx = fx[i] * forceF, Fy = fy[i] * forceF, Fz = fz[i] * forceF,
                    Mx = mx[i] * momentF, My = my[i] * momentF, Mz = mz[i] * momentF,
                });
            }
        }
        return rows;
    }

    public List<ReactionRowDto> GetBaseReactions(IReadOnlyList<string> caseNames)
    {
        var f = UnitConversion.FactorsFor((int)_model.GetPresentUnits());
        var forceF = f.Item1;
        var momentF = f.Item2;

        var rows = new List<ReactionRowDto>();
        var combosToPull = (caseNames == null || caseNames.Count == 0) ? ListCombos() : caseNames;
        // Caches point name to (label, story) across all combos so GetLabelFromName runs once per
        // point; keys compare ordinally.
        var storyAtLocal = new Dictionary<string,(string,string)>(StringComparer.Ordinal);
        foreach (var combo in combosToPull)
        {
            _model.Results.Setup.DeselectAllCasesAndCombosForOutput();
            _model.Results.Setup.SetComboSelectedForOutput(combo, true);
            try { _model.Results.Setup.SetCaseSelectedForOutput(combo, true); } catch { }

            int n = 0;
            string[] pointNames = Array.Empty<string>();
            string[] elmNames = Array.Empty<string>();
            string[] lcNames = Array.Empty<string>();
            string[] stepTypes = Array.Empty<string>();
            double[] stepNums = Array.Empty<double>();
            double[] fx = Array.Empty<double>(), fy = Array.Empty<double>(), fz = Array.Empty<double>();
            double[] mx = Array.Empty<double>(), my = Array.Empty<double>(), mz = Array.Empty<double>();

            // Whole-model retrieval: use the built-in "All" group.
            int ret = _model.Results.JointReact("All", eItemTypeElm.GroupElm, ref n,
                ref pointNames, ref elmNames, ref lcNames, ref stepTypes, ref stepNums,
                ref fx, ref fy, ref fz, ref mx, ref my, ref mz);
            // Same skip rule as the single-joint query: a non-zero return or no rows moves on to
            // the next name.
            if (ret != 0 || n == 0) continue;

            for (int i = 0; i < n; i++)
            {
                var pt = pointNames[i];
                if (!storyAtLocal.TryGetValue(pt, out var lbl))
                {
                    var label = "";
                    var story = "";
                    try { _model.PointObj.GetLabelFromName(pt, ref label, ref story); } catch { }
                    // A blank label falls back to the point name and a null story becomes empty;
                    // if the lookup throws, both stay empty, so Label equals the unique name.
                    lbl = (string.IsNullOrWhiteSpace(label) ? pt : label, story ?? "");
                    storyAtLocal[pt] = lbl;
                }
                rows.Add(new ReactionRowDto
                {
                    Story = lbl.Item2,
                    Label = lbl.Item1,
                    UniqueName = pt,
                    OutputCase = lcNames[i],
                    CaseType = "",
                    StepType = stepTypes[i],
                    StepNumber = stepNums[i],
                    Fx = fx[i]*forceF, Fy = fy[i]*forceF, Fz = fz[i]*forceF,
                    Mx = mx[i]*momentF, My = my[i]*momentF, Mz = mz[i]*momentF,
                });
            }
        }
        return rows;
    }

    public List<FrameSectionDto> ListFrameSections()
    {
        // Item3 is the length factor; every dimension below is multiplied by it before being
        // stored in DimensionsFt.
        double lenFactor = UnitConversion.FactorsFor((int)_model.GetPresentUnits()).Item3;
        var rows = new List<FrameSectionDto>();
        int n = 0;
        string[] names = Array.Empty<string>();
        try
        {
            // A failed or null name list returns an empty list rather than throwing.
            if (_model.PropFrame.GetNameList(ref n, ref names) != 0 || names == null) return rows;
        }
        catch { return rows; }

        foreach (var fullName in names)
        {
            if (string.IsNullOrWhiteSpace(fullName)) continue;
            var s = new FrameSectionDto { Name = fullName };
            try
            {
                string matProp = "", propName = "", displayColor = "", notes = "";
                double t3 = 0, t2 = 0, tf = 0, tw = 0, tfKL = 0, tfKR = 0;
                int color = 0;

                // Shapes are tried in order rectangle, I-section, circle; the first getter
                // returning 0 decides the shape, and the shared ref variables are only read on
                // that success.
                if (_model.PropFrame.GetRectangle(fullName, ref propName, ref matProp, ref t3, ref t2, ref color, ref notes, ref displayColor) == 0)
                {
                    s.Shape = "rectangle";
                    s.Material = matProp;
                    s.DimensionsFt["depth"] = t3 * lenFactor;
                    s.DimensionsFt["width"] = t2 * lenFactor;
                    rows.Add(s);
                    continue;
                }
                if (_model.PropFrame.GetISection(fullName, ref propName, ref matProp, ref t3, ref t2, ref tf, ref tw,
                    ref tfKL, ref tfKR, ref color, ref notes, ref displayColor) == 0)
                {
                    s.Shape = "i-section";
                    s.Material = matProp;
                    s.DimensionsFt["depth"] = t3 * lenFactor;
                    s.DimensionsFt["flangeWidth"] = t2 * lenFactor;
                    s.DimensionsFt["flangeThickness"] = tf * lenFactor;
                    s.DimensionsFt["webThickness"] = tw * lenFactor;
                    rows.Add(s);
                    continue;
                }
                // Separate variable for the circle's diameter output, scaled by the same length
                // factor.
                double rd = 0;
                if (_model.PropFrame.GetCircle(fullName, ref propName, ref matProp, ref rd, ref color, ref notes, ref displayColor) == 0)
                {
                    s.Shape = "circle";
                    s.Material = matProp;
                    s.DimensionsFt["diameter"] = rd * lenFactor;
                    rows.Add(s);
                    continue;
                }
                // No getter succeeded, so the section is listed with its name and this shape only,
                // leaving Material and dimensions unset.
                s.Shape = "unsupported";
                rows.Add(s);
            }
            catch { s.Shape = "error"; rows.Add(s); }
        }
        return rows;
    }

    public HealthDto GetHealth()
    {
        // Version and units stay empty if their calls throw; the API version value is not passed
        // on.
        string version = ""; double apiVer = 0;
        try { _model.GetVersion(ref version, ref apiVer); } catch { }
        string units = "";
        try { units = _model.GetPresentUnits().ToString(); } catch { }
        // First three parts of the bridge assembly version, or empty if the assembly has none.
        string bridge = typeof(EtabsDataReader).Assembly.GetName().Version?.ToString(3) ?? "";
        return new HealthDto
        {
            ModelOpen = true,
            ModelPath = TryGetModelPath(),
            Version = version,
            Units = units,
            Bridge = bridge,
        };
    }

    private string? TryGetModelPath()
    {
        try
        {
            // A blank file name is reported as null, as is any exception.
            var p = _model.GetModelFilename(true);
            return string.IsNullOrWhiteSpace(p) ? null : p;
        }
        catch { return null; }
    }
}
