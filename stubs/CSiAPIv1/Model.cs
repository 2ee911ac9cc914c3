/*
 * Stand-in for ETABS's open model: a plain JSON file (ETABS_MODEL) read once when the bridge
 * attaches. Writes change only this copy in memory.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace CSiAPIv1
{
    public sealed class SapModel : cSapModel
    {
        internal readonly JsonObject Root;
        internal readonly string Path;
        private bool _locked;

        /// <summary>The cases and combos selected for output (Results.Setup); results give only these.</summary>
        internal readonly System.Collections.Generic.HashSet<string> Output = new System.Collections.Generic.HashSet<string>();

        /// <summary>The cases and combos selected for display (DatabaseTables); result tables give only these.</summary>
        internal string[] DisplayCases = new string[0], DisplayCombos = new string[0];

        private SapModel(string path, JsonObject root)
        {
            Path = path;
            Root = root;
            PointObj = new cPointObj(this); FrameObj = new cFrameObj(this); AreaObj = new cAreaObj(this);
            PropFrame = new cPropFrame(this); PropArea = new cPropArea(this); PropMaterial = new cPropMaterial(this);
            PropRebar = new cPropRebar(); Story = new cStory(this); PierLabel = new cPierLabel(this);
            GridSys = new cGridSys(this); LoadCases = new cLoadCases(this); LoadPatterns = new cLoadPatterns(this);
            RespCombo = new cCombo(this); Results = new cAnalysisResults(this); DatabaseTables = new cDatabaseTables(this);
            DesignConcrete = new cDesignConcrete(this); SelectObj = new cSelect(this); View = new cView();
            Diaphragm = new cDiaphragm(this); DesignShearWall = new cDesignShearWall(this);
            _locked = (bool?)root["locked"] ?? false;
        }

        public static SapModel Load(string path)
            => new SapModel(System.IO.Path.GetFullPath(path), (JsonObject)JsonNode.Parse(File.ReadAllText(path)));

        public eUnits GetPresentUnits() => (eUnits)((int?)Root["units"] ?? (int)eUnits.kip_ft_F);

        public string GetModelFilename(bool IncludePath = true)
        {
            var file = (string)Root["file"] ?? Path;
            return IncludePath ? file : System.IO.Path.GetFileName(file);
        }

        public int GetVersion(ref string Version, ref double MyVersionNumber)
        {
            Version = (string)Root["version"] ?? "";
            MyVersionNumber = (double?)Root["versionNumber"] ?? 0;
            return Version.Length == 0 ? 1 : 0;
        }

        public bool GetModelIsLocked() => _locked;
        public int SetModelIsLocked(bool LockIt) { _locked = LockIt; return 0; }

        public cPointObj PointObj { get; }
        public cFrameObj FrameObj { get; }
        public cAreaObj AreaObj { get; }
        public cPropFrame PropFrame { get; }
        public cPropArea PropArea { get; }
        public cPropMaterial PropMaterial { get; }
        public cPropRebar PropRebar { get; }
        public cStory Story { get; }
        public cPierLabel PierLabel { get; }
        public cGridSys GridSys { get; }
        public cLoadCases LoadCases { get; }
        public cLoadPatterns LoadPatterns { get; }
        public cCombo RespCombo { get; }
        public cAnalysisResults Results { get; }
        public cDatabaseTables DatabaseTables { get; }
        public cDesignConcrete DesignConcrete { get; }
        public cSelect SelectObj { get; }
        public cView View { get; }
        public cDiaphragm Diaphragm { get; }
        public cDesignShearWall DesignShearWall { get; }

        /// <summary>The objects of one kind in the file ("points", "frames", ...), in file order.</summary>
        internal JsonObject[] List(string kind)
            => (Root[kind] as JsonArray)?.OfType<JsonObject>().ToArray() ?? new JsonObject[0];

        /// <summary>The object of that kind with that name, or null.</summary>
        internal JsonObject Find(string kind, string name)
            => List(kind).FirstOrDefault(o => (string)o["name"] == name);

        /// <summary>A number of an object, 0 where the file lacks it.</summary>
        internal static double Num(JsonObject o, string key) => (double?)o[key] ?? 0;

        /// <summary>A number member of an object, 0 where the file lacks it; 1 when there is no such object.</summary>
        internal static int Number(JsonObject o, string key, ref double value)
        {
            if (o == null) return 1;
            value = Num(o, key);
            return 0;
        }

        /// <summary>A text member of an object, or the default where the file lacks it; 1 when there is no such object.</summary>
        internal static int Text(JsonObject o, string key, string absent, ref string value)
        {
            if (o == null) return 1;
            value = (string)o[key] ?? absent;
            return 0;
        }

        /// <summary>The names of one kind, as a name list call gives them; 0 also for none.</summary>
        internal int Names(string kind, ref int n, ref string[] names, System.Func<JsonObject, bool> where = null)
        {
            names = List(kind).Where(o => where == null || where(o)).Select(o => (string)o["name"]).ToArray();
            n = names.Length;
            return 0;
        }
    }

    /// <summary>A model part that reads the file's objects.</summary>
    public abstract class ModelPart
    {
        internal readonly SapModel M;
        internal ModelPart(SapModel m) => M = m;
    }
}
