/*
 * Stand-in for the sub-objects of ETABS's model (points, frames, areas, properties, cases,
 * results, tables ...): each answers from the model file; what the file lacks answers 1.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace CSiAPIv1
{
    public class cPointObj : ModelPart
    {
        internal cPointObj(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("points", ref NumberNames, ref MyName);
        public int GetNameListOnStory(string StoryName, ref int NumberNames, ref string[] MyName) => M.Names("points", ref NumberNames, ref MyName, o => (string)o["story"] == StoryName);
        public int GetLabelFromName(string Name, ref string Label, ref string Story) => Labels.Of(M.Find("points", Name), ref Label, ref Story);
        public int GetCoordCartesian(string Name, ref double X, ref double Y, ref double Z, string CSys = "Global") => 1;
        public int GetRestraint(string Name, ref bool[] Value) => 1;
        public int GetDiaphragm(string Name, ref eDiaphragmOption DiaphragmOption, ref string DiaphragmName) => 1;
    }

    public class cFrameObj : ModelPart
    {
        internal cFrameObj(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("frames", ref NumberNames, ref MyName);
        public int GetLabelFromName(string Name, ref string Label, ref string Story) => Labels.Of(M.Find("frames", Name), ref Label, ref Story);
        public int GetPier(string Name, ref string PierName) => 1;
        public int GetPoints(string Name, ref string Point1, ref string Point2) => 1;
        public int GetSection(string Name, ref string PropName, ref string SAuto) => 1;
        public int GetLocalAxes(string Name, ref double Ang, ref bool Advanced) => 1;
        public int GetDesignOrientation(string Name, ref eFrameDesignOrientation DesignOrientation) => 1;
    }

    public class cAreaObj : ModelPart
    {
        internal cAreaObj(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("areas", ref NumberNames, ref MyName);
        public int GetNameListOnStory(string StoryName, ref int NumberNames, ref string[] MyName) => M.Names("areas", ref NumberNames, ref MyName, o => (string)o["story"] == StoryName);
        public int GetLabelFromName(string Name, ref string Label, ref string Story) => Labels.Of(M.Find("areas", Name), ref Label, ref Story);
        public int GetPier(string Name, ref string PierName) => 1;
        public int GetPoints(string Name, ref int NumberPoints, ref string[] Point) => 1;
        public int GetProperty(string Name, ref string PropName) => 1;
        public int GetDiaphragm(string Name, ref string DiaphragmName) => 1;
    }

    public class cPropFrame : ModelPart
    {
        internal cPropFrame(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName, eFramePropType PropType = 0) => M.Names("frameSections", ref NumberNames, ref MyName);
        public int GetRectangle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref int Color, ref string Notes, ref string GUID)
        {
            var o = Shaped(Name, "rectangle", ref MatProp);
            if (o == null) return 1;
            T3 = SapModel.Num(o, "t3"); T2 = SapModel.Num(o, "t2");
            return 0;
        }

        public int GetCircle(string Name, ref string FileName, ref string MatProp, ref double T3, ref int Color, ref string Notes, ref string GUID)
        {
            var o = Shaped(Name, "circle", ref MatProp);
            if (o == null) return 1;
            T3 = SapModel.Num(o, "t3");
            return 0;
        }

        public int GetISection(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw, ref double T2b, ref double Tfb, ref int Color, ref string Notes, ref string GUID)
        {
            var o = Shaped(Name, "i", ref MatProp);
            if (o == null) return 1;
            T3 = SapModel.Num(o, "t3"); T2 = SapModel.Num(o, "t2"); Tf = SapModel.Num(o, "tf");
            Tw = SapModel.Num(o, "tw"); T2b = SapModel.Num(o, "t2b"); Tfb = SapModel.Num(o, "tfb");
            return 0;
        }

        /// <summary>The section of that name when it has that shape, with its material; else null.</summary>
        private JsonObject Shaped(string name, string shape, ref string mat)
        {
            var o = M.Find("frameSections", name);
            if (o == null || (string)o["shape"] != shape) return null;
            mat = (string)o["material"] ?? "";
            return o;
        }
        public int GetMaterial(string Name, ref string MatProp) => 1;
        public int GetTypeOAPI(string Name, ref eFramePropType PropType) => 1;
        public int GetRebarBeam(string Name, ref string MatPropLong, ref string MatPropConfine, ref double CoverTop, ref double CoverBot, ref double TopLeftArea, ref double TopRightArea, ref double BotLeftArea, ref double BotRightArea) => 1;
        public int GetRebarColumn(string Name, ref string MatPropLong, ref string MatPropConfine, ref int Pattern, ref int ConfineType, ref double Cover, ref int NumberCBars, ref int NumberR3Bars, ref int NumberR2Bars, ref string RebarSize, ref string TieSize, ref double TieSpacingLongit, ref int Number2DirTieBars, ref int Number3DirTieBars, ref bool ToBeDesigned) => 1;
    }

    /// <summary>Area properties: the bridge reads them only by name, where present.</summary>
    public class cPropArea { }

    /// <summary>Rebar properties: the bridge reads them only by name, where present.</summary>
    public class cPropRebar { }

    public class cPropMaterial : ModelPart
    {
        internal cPropMaterial(SapModel m) : base(m) { }
        public int GetOConcrete_1(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType, ref double StrainAtFc, ref double StrainUltimate, ref double FinalSlope, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0) => 1;
        public int GetORebar_1(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType, ref double StrainAtHardening, ref double StrainUltimate, ref double FinalSlope, ref bool UseCaltransSSDefaults, double Temp = 0) => 1;
        public int GetTypeOAPI(string Name, ref eMatType MatType, ref int SymType) => 1;
    }

    public class cStory : ModelPart
    {
        internal cStory(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("stories", ref NumberNames, ref MyName);
        public int GetElevation(string Name, ref double Elevation) => 1;
        public int GetHeight(string Name, ref double Height) => 1;
    }

    public class cPierLabel : ModelPart
    {
        internal cPierLabel(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("piers", ref NumberNames, ref MyName);
        public int GetSectionProperties(string Name, ref int NumberStories, ref string[] StoryName, ref double[] AxisAngle, ref int[] NumAreaObjs, ref int[] NumLineObjs, ref double[] WidthBot, ref double[] ThicknessBot, ref double[] WidthTop, ref double[] ThicknessTop, ref string[] MatProp, ref double[] CGBotX, ref double[] CGBotY, ref double[] CGBotZ, ref double[] CGTopX, ref double[] CGTopY, ref double[] CGTopZ) => 1;
    }

    public class cGridSys : ModelPart
    {
        internal cGridSys(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("grids", ref NumberNames, ref MyName);
        public int GetGridSys_2(string Name, ref double Xo, ref double Yo, ref double RZ, ref string GridSysType, ref int NumXLines, ref int NumYLines, ref string[] GridLineIDX, ref string[] GridLineIDY, ref double[] OrdinateX, ref double[] OrdinateY, ref bool[] VisibleX, ref bool[] VisibleY, ref string[] BubbleLocX, ref string[] BubbleLocY) => 1;
    }

    public class cLoadCases : ModelPart
    {
        internal cLoadCases(SapModel m) : base(m) { ResponseSpectrum = new cCaseResponseSpectrum(m); }
        public cCaseResponseSpectrum ResponseSpectrum { get; }
        public int GetNameList(ref int NumberNames, ref string[] MyName, eLoadCaseType CaseType = 0) => M.Names("loadCases", ref NumberNames, ref MyName);
    }

    public class cCaseResponseSpectrum : ModelPart
    {
        internal cCaseResponseSpectrum(SapModel m) : base(m) { }
        public int GetLoads(string Name, ref int NumberLoads, ref string[] LoadName, ref string[] Func, ref double[] SF, ref string[] CSys, ref double[] Ang) => 1;
        public int GetEccentricity(string Name, ref double Eccen) => 1;
        public int SetEccentricity(string Name, double Eccen) => 1;
        public int GetDiaphragmEccentricityOverride(string Name, ref int Num, ref string[] Diaph, ref double[] Eccen) => 1;
    }

    public class cLoadPatterns : ModelPart
    {
        internal cLoadPatterns(SapModel m) : base(m) { AutoSeismic = new cAutoSeismic(m); }
        public cAutoSeismic AutoSeismic { get; }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("loadPatterns", ref NumberNames, ref MyName);
        public int GetLoadType(string Name, ref eLoadPatternType MyType) => 1;
        public int GetAutoSeismicCode(string Name, ref string CodeName) => 1;
    }

    public class cAutoSeismic : ModelPart
    {
        internal cAutoSeismic(SapModel m) : base(m) { }
        public int GetDiaphragmEccentricityOverride(string Name, ref int Num, ref string[] Diaph, ref double[] Eccen) => 1;
    }

    public class cCombo : ModelPart
    {
        internal cCombo(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("combos", ref NumberNames, ref MyName);
    }

    public class cAnalysisResultsSetup : ModelPart
    {
        internal cAnalysisResultsSetup(SapModel m) : base(m) { }
        public int DeselectAllCasesAndCombosForOutput() { M.Output.Clear(); return 0; }
        public int SetCaseSelectedForOutput(string Name, bool Selected = true) => Select("loadCases", Name, Selected);
        public int SetComboSelectedForOutput(string Name, bool Selected = true) => Select("combos", Name, Selected);

        private int Select(string kind, string name, bool selected)
        {
            if (M.Find(kind, name) == null) return 1;
            if (selected) M.Output.Add(name); else M.Output.Remove(name);
            return 0;
        }
    }

    public class cAnalysisResults : ModelPart
    {
        internal cAnalysisResults(SapModel m) : base(m) { Setup = new cAnalysisResultsSetup(m); }
        public cAnalysisResultsSetup Setup { get; }
        public int JointReact(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] F1, ref double[] F2, ref double[] F3, ref double[] M1, ref double[] M2, ref double[] M3)
        {
            // A group call answers for every joint of the group; the file's only group is "All".
            if (ItemTypeElm == eItemTypeElm.GroupElm ? Name != "All" : M.Find("points", Name) == null) return 1;
            var rows = Rows("jointReactions", o => ItemTypeElm == eItemTypeElm.GroupElm || (string)o["joint"] == Name);
            NumberResults = rows.Length;
            Obj = Elm = rows.Select(o => (string)o["joint"]).ToArray();
            LoadCase = rows.Select(o => (string)o["case"]).ToArray();
            StepType = rows.Select(o => (string)o["stepType"] ?? "").ToArray();
            StepNum = rows.Select(o => SapModel.Num(o, "stepNum")).ToArray();
            F1 = Col(rows, 0); F2 = Col(rows, 1); F3 = Col(rows, 2); M1 = Col(rows, 3); M2 = Col(rows, 4); M3 = Col(rows, 5);
            return 0;
        }

        /// <summary>The file's result rows of one kind for the cases and combos selected for output.</summary>
        private JsonObject[] Rows(string kind, System.Func<JsonObject, bool> where)
            => M.List(kind).Where(o => M.Output.Contains((string)o["case"]) && where(o)).ToArray();

        /// <summary>Column i of the rows' "values".</summary>
        private static double[] Col(JsonObject[] rows, int i) => rows.Select(o => (double)o["values"][i]).ToArray();
        public int FrameForce(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref double[] ObjSta, ref string[] Elm, ref double[] ElmSta, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3) => 1;
        public int PierForce(ref int NumberResults, ref string[] StoryName, ref string[] PierName, ref string[] LoadCase, ref string[] Location, ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3) => 1;
    }

    public class cDatabaseTables : ModelPart
    {
        internal cDatabaseTables(SapModel m) : base(m) { }
        public int GetAllTables(ref int NumberTables, ref string[] TableKey, ref string[] TableName, ref int[] ImportType, ref bool[] IsEmpty) => 1;
        public int GetAllFieldsInTable(string TableKey, ref int TableVersion, ref int NumberFields, ref string[] FieldKey, ref string[] FieldName, ref string[] Description, ref string[] UnitsString, ref bool[] IsImportable) => 1;
        public int GetTableForDisplayArray(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion, ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData) => 1;
        public int GetTableForEditingArray(string TableKey, string GroupName, ref int TableVersion, ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData) => 1;
        public int SetTableForEditingArray(string TableKey, ref int TableVersion, ref string[] FieldsKeysIncluded, int NumberRecords, ref string[] TableData) => 1;
        public int ApplyEditedTables(bool FillImportLog, ref int NumFatalErrors, ref int NumErrorMsgs, ref int NumWarnMsgs, ref int NumInfoMsgs, ref string ImportLog) => 1;
        public int CancelTableEditing() => 0;
        public int GetLoadCasesSelectedForDisplay(ref int NumberSelectedLoadCases, ref string[] LoadCaseList) => 1;
        public int SetLoadCasesSelectedForDisplay(ref string[] LoadCaseList) => 1;
        public int GetLoadCombinationsSelectedForDisplay(ref int NumberSelectedLoadCombinations, ref string[] LoadCombinationList) => 1;
        public int SetLoadCombinationsSelectedForDisplay(ref string[] LoadCombinationList) => 1;
    }

    public class cDesignConcrete : ModelPart
    {
        internal cDesignConcrete(SapModel m) : base(m) { }
        public int GetComboStrength(ref int NumberItems, ref string[] MyName) => 1;
    }

    public class cSelect : ModelPart
    {
        internal cSelect(SapModel m) : base(m) { }
        public int GetSelected(ref int NumberItems, ref int[] ObjectType, ref string[] ObjectName)
        {
            var items = M.List("selected");
            NumberItems = items.Length;
            ObjectType = items.Select(o => (int)o["type"]).ToArray();
            ObjectName = items.Select(o => (string)o["name"]).ToArray();
            return 0;
        }
    }

    public class cView
    {
        public int RefreshView(int Window = 0, bool Zoom = true) => 0;
    }

    public class cDiaphragm : ModelPart
    {
        internal cDiaphragm(SapModel m) : base(m) { }
        public int GetDiaphragm(string Name, ref bool SemiRigid) => 1;
    }

    internal static class Labels
    {
        /// <summary>An object's label and story; 1 when there is no such object.</summary>
        internal static int Of(JsonObject o, ref string label, ref string story)
        {
            if (o == null) return 1;
            label = (string)o["label"] ?? (string)o["name"];
            story = (string)o["story"] ?? "";
            return 0;
        }
    }
}
