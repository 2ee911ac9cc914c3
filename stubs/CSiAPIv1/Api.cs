/*
 * Stand-in for ETABS's API assembly (CSiAPIv1.dll): ETABS is a Windows host program that these
 * machines lack. Only the types and members that the bridge calls are here, in the form it calls
 * them. Every call answers from the model file named by ETABS_MODEL (see Model.cs): 0 on success,
 * nonzero when the model lacks what was asked for, outputs in the ref parameters.
 */
namespace CSiAPIv1
{
    public enum eUnits { lb_in_F = 1, lb_ft_F = 2, kip_in_F = 3, kip_ft_F = 4, kN_mm_C = 5, kN_m_C = 6, kgf_mm_C = 7, kgf_m_C = 8, N_mm_C = 9, N_m_C = 10, Ton_mm_C = 11, Ton_m_C = 12, kN_cm_C = 13, kgf_cm_C = 14 }
    public enum eItemTypeElm { ObjectElm = 0, ElementElm = 1, GroupElm = 2, SelectionElm = 3 }
    public enum eItemType { Objects = 0, Group = 1, SelectedObjects = 2 }
    public enum eFrameDesignOrientation { Column = 1, Beam = 2, Brace = 3, Null = 4, Other = 5 }
    public enum eMatType { Steel = 1, Concrete = 2, NoDesign = 3, Aluminum = 4, ColdFormed = 5, Rebar = 6, Tendon = 7 }
    public enum eFramePropType { I = 1, Channel = 2, T = 3, Angle = 4, DblAngle = 5, Box = 6, Pipe = 7, Rectangular = 8, Circle = 9, General = 10 }
    public enum eLoadCaseType { LinearStatic = 1, NonlinearStatic = 2, Modal = 3, ResponseSpectrum = 4 }
    public enum eLoadPatternType { Dead = 1, SuperDead = 2, Live = 3, ReduceLive = 4, Quake = 5, Wind = 6 }
    public enum eDiaphragmOption { Disconnect = 1, FromShellObject = 2, DefinedDiaphragm = 3 }

    /// <summary>What a plug-in calls back when it is done.</summary>
    public interface cPluginCallback { void Finish(int iVal); }

    /// <summary>The ETABS application object.</summary>
    public interface cOAPI { cSapModel SapModel { get; } }

    /// <summary>Hands out the running ETABS object.</summary>
    public interface cHelper
    {
        cOAPI GetObject(string typeName);
        cOAPI GetObjectProcess(string typeName, int pid);
    }

    /// <summary>The helper: every ETABS it finds is the stand-in, reading ETABS_MODEL.</summary>
    public class Helper : cHelper
    {
        public cOAPI GetObject(string typeName) => ETABSObject.Open(typeName);
        public cOAPI GetObjectProcess(string typeName, int pid) => ETABSObject.Open(typeName);
    }

    public sealed class ETABSObject : cOAPI
    {
        public cSapModel SapModel { get; }
        public ETABSObject(cSapModel model) => SapModel = model;

        internal static cOAPI Open(string typeName)
        {
            if (typeName != "CSI.ETABS.API.ETABSObject")
                throw new System.ArgumentException("No such object: " + typeName);
            var path = System.Environment.GetEnvironmentVariable("ETABS_MODEL");
            if (string.IsNullOrEmpty(path))
                throw new System.InvalidOperationException("ETABS_MODEL names no model file.");
            return new ETABSObject(CSiAPIv1.SapModel.Load(path));
        }
    }

    /// <summary>The open model.</summary>
    public interface cSapModel
    {
        eUnits GetPresentUnits();
        string GetModelFilename(bool IncludePath = true);
        int GetVersion(ref string Version, ref double MyVersionNumber);
        bool GetModelIsLocked();
        int SetModelIsLocked(bool LockIt);
        cPointObj PointObj { get; }
        cFrameObj FrameObj { get; }
        cAreaObj AreaObj { get; }
        cPropFrame PropFrame { get; }
        cPropArea PropArea { get; }
        cPropMaterial PropMaterial { get; }
        cPropRebar PropRebar { get; }
        cStory Story { get; }
        cPierLabel PierLabel { get; }
        cGridSys GridSys { get; }
        cLoadCases LoadCases { get; }
        cLoadPatterns LoadPatterns { get; }
        cCombo RespCombo { get; }
        cAnalysisResults Results { get; }
        cDatabaseTables DatabaseTables { get; }
        cDesignConcrete DesignConcrete { get; }
        cSelect SelectObj { get; }
        cView View { get; }
        cDiaphragm Diaphragm { get; }
        cDesignShearWall DesignShearWall { get; }
    }
}
