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
        /// <summary>
        /// In this stub CSys is ignored, so the values are always the point's x, y and z from the
        /// file; ETABS reports the coordinates in the coordinate system named by CSys.
        /// </summary>
        public int GetCoordCartesian(string Name, ref double X, ref double Y, ref double Z, string CSys = "Global")
        {
            var o = M.Find("points", Name);
            if (o == null) return 1;
            X = SapModel.Num(o, "x"); Y = SapModel.Num(o, "y"); Z = SapModel.Num(o, "z");
            return 0;
        }
        public int GetRestraint(string Name, ref bool[] Value)
        {
            var o = M.Find("points", Name);
            if (o == null) return 1;
            Value = (o["restraint"] as JsonArray)?.Select(r => (bool)r).ToArray() ?? new bool[6];
            return 0;
        }
        public int GetDiaphragm(string Name, ref eDiaphragmOption DiaphragmOption, ref string DiaphragmName)
        {
            var o = M.Find("points", Name);
            if (o == null) return 1;
            DiaphragmName = (string)o["diaphragm"] ?? "";
            DiaphragmOption = DiaphragmName.Length > 0 ? eDiaphragmOption.DefinedDiaphragm : eDiaphragmOption.FromShellObject;
            return 0;
        }
    }

    public class cFrameObj : ModelPart
    {
        internal cFrameObj(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("frames", ref NumberNames, ref MyName);
        public int GetLabelFromName(string Name, ref string Label, ref string Story) => Labels.Of(M.Find("frames", Name), ref Label, ref Story);
        public int GetPier(string Name, ref string PierName) => SapModel.Text(M.Find("frames", Name), "pier", "None", ref PierName);
        public int GetPoints(string Name, ref string Point1, ref string Point2)
        {
            if (!(M.Find("frames", Name)?["points"] is JsonArray p)) return 1;
            Point1 = (string)p[0]; Point2 = (string)p[1];
            return 0;
        }
        /// <summary>
        /// In this stub SAuto is never set and keeps what the caller passed; ETABS fills it with
        /// the frame's auto select list, or a blank string when none is assigned.
        /// </summary>
        public int GetSection(string Name, ref string PropName, ref string SAuto) => SapModel.Text(M.Find("frames", Name), "section", "", ref PropName);
        /// <summary>
        /// In this stub Advanced is left as passed; ETABS sets it to whether advanced local axes
        /// are assigned to the frame.
        /// </summary>
        public int GetLocalAxes(string Name, ref double Ang, ref bool Advanced) => SapModel.Number(M.Find("frames", Name), "angle", ref Ang);
        public int GetDesignOrientation(string Name, ref eFrameDesignOrientation DesignOrientation)
        {
            var o = M.Find("frames", Name);
            if (o == null) return 1;
            DesignOrientation = (eFrameDesignOrientation)System.Enum.Parse(typeof(eFrameDesignOrientation), (string)o["orientation"] ?? "Other");
            return 0;
        }
    }

    public class cAreaObj : ModelPart
    {
        internal cAreaObj(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("areas", ref NumberNames, ref MyName);
        public int GetNameListOnStory(string StoryName, ref int NumberNames, ref string[] MyName) => M.Names("areas", ref NumberNames, ref MyName, o => (string)o["story"] == StoryName);
        public int GetLabelFromName(string Name, ref string Label, ref string Story) => Labels.Of(M.Find("areas", Name), ref Label, ref Story);
        public int GetPier(string Name, ref string PierName) => SapModel.Text(M.Find("areas", Name), "pier", "None", ref PierName);
        public int GetProperty(string Name, ref string PropName) => SapModel.Text(M.Find("areas", Name), "property", "", ref PropName);

        public int GetPoints(string Name, ref int NumberPoints, ref string[] Point)
        {
            var o = M.Find("areas", Name);
            if (o == null) return 1;
            Point = ((JsonArray)o["points"]).Select(p => (string)p).ToArray();
            NumberPoints = Point.Length;
            return 0;
        }
        public int GetDiaphragm(string Name, ref string DiaphragmName) => SapModel.Text(M.Find("areas", Name), "diaphragm", "None", ref DiaphragmName);

        /// <summary>Whether the area is an opening: its "opening" flag.</summary>
        public int GetOpening(string Name, ref bool IsOpening)
        {
            var o = M.Find("areas", Name);
            if (o == null) return 1;
            IsOpening = (bool?)o["opening"] ?? false;
            return 0;
        }
    }

    public class cPropFrame : ModelPart
    {
        internal cPropFrame(SapModel m) : base(m) { SDShape = new cPropFrameSDShape(m); }
        /// <summary>
        /// In this stub PropType is ignored, so every frame section is listed; ETABS lists only
        /// sections of that type when PropType is nonzero.
        /// </summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eFramePropType PropType = 0) => M.Names("frameSections", ref NumberNames, ref MyName);
        /// <summary>
        /// In this stub only the material and the dimensions are filled, here and in the other
        /// section getters below; FileName, Color, Notes and GUID keep the caller's values, whereas
        /// ETABS fills them too.
        /// </summary>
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

        /// <summary>A concrete L ("shape": "concreteL"): depth, flange width and thickness, web thicknesses, mirroring.</summary>
        public int GetConcreteL(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double TwC, ref double TwT, ref bool MirrorAbout2, ref bool MirrorAbout3, ref int Color, ref string Notes, ref string GUID)
        {
            var o = Shaped(Name, "concreteL", ref MatProp);
            if (o == null) return 1;
            T3 = SapModel.Num(o, "t3"); T2 = SapModel.Num(o, "t2"); Tf = SapModel.Num(o, "tf");
            TwC = SapModel.Num(o, "twC"); TwT = SapModel.Num(o, "twT");
            MirrorAbout2 = (bool?)o["mirror2"] ?? false; MirrorAbout3 = (bool?)o["mirror3"] ?? false;
            return 0;
        }

        /// <summary>A concrete Tee ("shape": "concreteTee"): depth, flange width and thickness, web thicknesses, mirroring.</summary>
        public int GetConcreteTee(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double TwF, ref double TwT, ref bool MirrorAbout3, ref int Color, ref string Notes, ref string GUID)
        {
            var o = Shaped(Name, "concreteTee", ref MatProp);
            if (o == null) return 1;
            T3 = SapModel.Num(o, "t3"); T2 = SapModel.Num(o, "t2"); Tf = SapModel.Num(o, "tf");
            TwF = SapModel.Num(o, "twF"); TwT = SapModel.Num(o, "twT");
            MirrorAbout3 = (bool?)o["mirror3"] ?? false;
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
        public int GetMaterial(string Name, ref string MatProp) => SapModel.Text(M.Find("frameSections", Name), "material", "", ref MatProp);
        public int GetTypeOAPI(string Name, ref eFramePropType PropType)
        {
            var shape = (string)M.Find("frameSections", Name)?["shape"];
            if (shape == null) return 1;
            PropType = shape == "rectangle" ? eFramePropType.Rectangular : shape == "sd" ? eFramePropType.General
                : (eFramePropType)System.Enum.Parse(typeof(eFramePropType), shape, true);
            return 0;
        }

        /// <summary>A Section Designer section ("shape": "sd"): its material and the shapes in it.</summary>
        public int GetSDSection(string Name, ref string MatProp, ref int NumberItems, ref string[] ShapeName, ref int[] MyType, ref int DesignType, ref int Color, ref string Notes, ref string GUID)
        {
            // In this stub DesignType, Color, Notes and GUID are left untouched; ETABS reports
            // them along with the shapes.
            var shapes = cPropFrameSDShape.Shapes(M, Name);
            if (shapes == null) return 1;
            MatProp = (string)M.Find("frameSections", Name)["material"] ?? "";
            NumberItems = shapes.Length;
            ShapeName = shapes.Select(o => (string)o["name"]).ToArray();
            MyType = shapes.Select(o => (int)o["type"]).ToArray();
            return 0;
        }

        public cPropFrameSDShape SDShape { get; }
        public int GetRebarBeam(string Name, ref string MatPropLong, ref string MatPropConfine, ref double CoverTop, ref double CoverBot, ref double TopLeftArea, ref double TopRightArea, ref double BotLeftArea, ref double BotRightArea)
        {
            // A beam's rebar: a "rebar" object on its section with covers and corner areas.
            if (!(M.Find("frameSections", Name)?["rebar"] is JsonObject r)) return 1;
            MatPropLong = (string)r["material"] ?? ""; MatPropConfine = (string)r["confineMaterial"] ?? MatPropLong;
            CoverTop = SapModel.Num(r, "coverTop"); CoverBot = SapModel.Num(r, "coverBot");
            // In this stub the left and right corners get the same file value; ETABS reports each
            // of the four corner areas on its own.
            TopLeftArea = TopRightArea = SapModel.Num(r, "topArea"); BotLeftArea = BotRightArea = SapModel.Num(r, "botArea");
            return 0;
        }
        public int GetRebarColumn(string Name, ref string MatPropLong, ref string MatPropConfine, ref int Pattern, ref int ConfineType, ref double Cover, ref int NumberCBars, ref int NumberR3Bars, ref int NumberR2Bars, ref string RebarSize, ref string TieSize, ref double TieSpacingLongit, ref int Number2DirTieBars, ref int Number3DirTieBars, ref bool ToBeDesigned)
        {
            // A column's rebar: a "rebar" object on its section.
            if (!(M.Find("frameSections", Name)?["rebar"] is JsonObject r)) return 1;
            MatPropLong = (string)r["material"] ?? ""; MatPropConfine = (string)r["confineMaterial"] ?? MatPropLong;
            Pattern = (int?)r["pattern"] ?? 1; ConfineType = (int?)r["confineType"] ?? 1; Cover = SapModel.Num(r, "cover");
            NumberCBars = (int?)r["cornerBars"] ?? 4; NumberR3Bars = (int?)r["r3Bars"] ?? 0; NumberR2Bars = (int?)r["r2Bars"] ?? 0;
            RebarSize = (string)r["size"] ?? ""; TieSize = (string)r["tieSize"] ?? ""; TieSpacingLongit = SapModel.Num(r, "tieSpacing");
            Number2DirTieBars = (int?)r["ties2"] ?? 0; Number3DirTieBars = (int?)r["ties3"] ?? 0; ToBeDesigned = (bool?)r["toBeDesigned"] ?? false;
            return 0;
        }
    }

    /// <summary>
    /// The shapes of a Section Designer section: 101 a solid rectangle, 102 a solid circle, 201 a
    /// polygon, 300 a concrete Tee, 301 a concrete L.
    /// </summary>
    public class cPropFrameSDShape : ModelPart
    {
        internal cPropFrameSDShape(SapModel m) : base(m) { }

        internal static JsonObject[] Shapes(SapModel m, string section)
        {
            var o = m.Find("frameSections", section);
            return (string)o?["shape"] == "sd" ? ((JsonArray)o["shapes"]).OfType<JsonObject>().ToArray() : null;
        }

        private JsonObject Shape(string section, string shape, int type)
            => Shapes(M, section)?.FirstOrDefault(o => (string)o["name"] == shape && (int)o["type"] == type);

        /// <summary>
        /// In this stub MatProp, SSOverwrite and Color are never set, here and in the other shape
        /// getters below; ETABS returns each shape's material, stress-strain overwrite and color.
        /// </summary>
        public int GetSolidRect(string Name, string ShapeName, ref string MatProp, ref string SSOverwrite, ref double XCenter, ref double YCenter, ref double H, ref double W, ref double Rotation, ref int Color)
        {
            var o = Shape(Name, ShapeName, 101);
            if (o == null) return 1;
            XCenter = SapModel.Num(o, "x"); YCenter = SapModel.Num(o, "y");
            H = SapModel.Num(o, "h"); W = SapModel.Num(o, "w"); Rotation = SapModel.Num(o, "rotation");
            return 0;
        }

        public int GetSolidCircle(string Name, string ShapeName, ref string MatProp, ref string SSOverwrite, ref double XCenter, ref double YCenter, ref double Diameter, ref int Color)
        {
            var o = Shape(Name, ShapeName, 102);
            if (o == null) return 1;
            XCenter = SapModel.Num(o, "x"); YCenter = SapModel.Num(o, "y"); Diameter = SapModel.Num(o, "diameter");
            return 0;
        }

        /// <summary>A polygon: its corners, "x" and "y" arrays.</summary>
        public int GetPolygon(string Name, string ShapeName, ref string MatProp, ref int NumberPoints, ref double[] X, ref double[] Y)
        {
            var o = Shape(Name, ShapeName, 201);
            if (o == null) return 1;
            X = ((JsonArray)o["x"]).Select(v => (double)v).ToArray(); Y = ((JsonArray)o["y"]).Select(v => (double)v).ToArray();
            NumberPoints = X.Length;
            return 0;
        }

        public int GetConcreteL(string Name, string ShapeName, ref string MatProp, ref double XCenter, ref double YCenter, ref double H, ref double Bf, ref double Tf, ref double Tw, ref double Rotation, ref bool MirrorAbout2, ref bool MirrorAbout3)
        {
            var o = Shape(Name, ShapeName, 301);
            if (o == null) return 1;
            Legs(o, ref XCenter, ref YCenter, ref H, ref Bf, ref Tf, ref Tw, ref Rotation);
            MirrorAbout2 = (bool?)o["mirror2"] ?? false; MirrorAbout3 = (bool?)o["mirror3"] ?? false;
            return 0;
        }

        public int GetConcreteTee(string Name, string ShapeName, ref string MatProp, ref double XCenter, ref double YCenter, ref double H, ref double Bf, ref double Tf, ref double Tw, ref double Rotation, ref bool MirrorAbout3)
        {
            var o = Shape(Name, ShapeName, 300);
            if (o == null) return 1;
            Legs(o, ref XCenter, ref YCenter, ref H, ref Bf, ref Tf, ref Tw, ref Rotation);
            MirrorAbout3 = (bool?)o["mirror3"] ?? false;
            return 0;
        }

        private static void Legs(JsonObject o, ref double XCenter, ref double YCenter, ref double H, ref double Bf, ref double Tf, ref double Tw, ref double Rotation)
        {
            XCenter = SapModel.Num(o, "x"); YCenter = SapModel.Num(o, "y"); Rotation = SapModel.Num(o, "rotation");
            H = SapModel.Num(o, "h"); Bf = SapModel.Num(o, "bf"); Tf = SapModel.Num(o, "tf"); Tw = SapModel.Num(o, "tw");
        }
    }

    /// <summary>Area properties: "areaSections" of the file.</summary>
    public class cPropArea : ModelPart
    {
        internal cPropArea(SapModel m) : base(m) { }
        /// <summary>
        /// In this stub WallPropType, ShellType, color, notes and GUID are never set, and GetSlab
        /// likewise leaves SlabType and ShellType; ETABS reports them.
        /// </summary>
        public int GetWall(string Name, ref int WallPropType, ref int ShellType, ref string MatProp, ref double Thickness, ref int color, ref string notes, ref string GUID)
        {
            var o = M.Find("areaSections", Name);
            if (o == null || (string)o["type"] != "wall") return 1;
            MatProp = (string)o["material"] ?? ""; Thickness = SapModel.Num(o, "thickness");
            return 0;
        }

        public int GetSlab(string Name, ref int SlabType, ref int ShellType, ref string MatProp, ref double Thickness, ref int color, ref string notes, ref string GUID)
        {
            var o = M.Find("areaSections", Name);
            if (o == null || (string)o["type"] != "slab") return 1;
            MatProp = (string)o["material"] ?? ""; Thickness = SapModel.Num(o, "thickness");
            return 0;
        }
    }

    /// <summary>Rebar properties: the bridge reads them only by name, where present.</summary>
    public class cPropRebar { }

    public class cPropMaterial : ModelPart
    {
        internal cPropMaterial(SapModel m) : base(m) { }
        /// <summary>
        /// In this stub only Fc is read; IsLightweight, FcsFactor, the stress-strain settings and
        /// the strains keep the caller's values, whereas ETABS fills them all.
        /// </summary>
        public int GetOConcrete_1(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType, ref double StrainAtFc, ref double StrainUltimate, ref double FinalSlope, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0)
        {
            var o = Of(Name, "concrete");
            if (o == null) return 1;
            Fc = SapModel.Num(o, "fc");
            return 0;
        }

        /// <summary>
        /// In this stub only Fy and Fu are read; EFy, EFu and the stress-strain values keep the
        /// caller's values, whereas ETABS fills them.
        /// </summary>
        public int GetORebar_1(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType, ref double StrainAtHardening, ref double StrainUltimate, ref double FinalSlope, ref bool UseCaltransSSDefaults, double Temp = 0)
        {
            var o = Of(Name, "rebar");
            if (o == null) return 1;
            Fy = SapModel.Num(o, "fy"); Fu = SapModel.Num(o, "fu");
            return 0;
        }

        /// <summary>The material of that name when it has that type; else null.</summary>
        private JsonObject Of(string name, string type)
        {
            var o = M.Find("materials", name);
            return o != null && (string)o["type"] == type ? o : null;
        }
        /// <summary>
        /// In this stub SymType is never set; ETABS reports the material's directional symmetry
        /// type.
        /// </summary>
        public int GetTypeOAPI(string Name, ref eMatType MatType, ref int SymType)
        {
            var o = M.Find("materials", Name);
            if (o == null) return 1;
            MatType = (eMatType)System.Enum.Parse(typeof(eMatType), (string)o["type"], true);
            return 0;
        }
    }

    public class cStory : ModelPart
    {
        internal cStory(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("stories", ref NumberNames, ref MyName);
        public int GetElevation(string Name, ref double Elevation) => SapModel.Number(M.Find("stories", Name), "elevation", ref Elevation);
        public int GetHeight(string Name, ref double Height) => SapModel.Number(M.Find("stories", Name), "height", ref Height);
    }

    public class cPierLabel : ModelPart
    {
        internal cPierLabel(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("piers", ref NumberNames, ref MyName);
        public int GetSectionProperties(string Name, ref int NumberStories, ref string[] StoryName, ref double[] AxisAngle, ref int[] NumAreaObjs, ref int[] NumLineObjs, ref double[] WidthBot, ref double[] ThicknessBot, ref double[] WidthTop, ref double[] ThicknessTop, ref string[] MatProp, ref double[] CGBotX, ref double[] CGBotY, ref double[] CGBotZ, ref double[] CGTopX, ref double[] CGTopY, ref double[] CGTopZ)
        {
            // A pier's section on each story it spans, worked out from the wall areas labelled with it:
            // width = the panels' length in plan, thickness from their wall property, centroid at the
            // middle of the panels at their bottom and top.
            var areas = M.List("areas").Where(a => (string)a["pier"] == Name).ToArray();
            if (M.Find("piers", Name) == null || areas.Length == 0) return 1;
            var stories = M.List("stories").Select(o => (string)o["name"]).Where(st => areas.Any(a => (string)a["story"] == st)).ToArray();
            NumberStories = stories.Length;
            StoryName = stories;
            int n = stories.Length;
            AxisAngle = new double[n]; NumAreaObjs = new int[n]; NumLineObjs = new int[n]; WidthBot = new double[n]; ThicknessBot = new double[n];
            WidthTop = new double[n]; ThicknessTop = new double[n]; MatProp = new string[n];
            CGBotX = new double[n]; CGBotY = new double[n]; CGBotZ = new double[n]; CGTopX = new double[n]; CGTopY = new double[n]; CGTopZ = new double[n];
            for (int i = 0; i < n; i++)
            {
                var on = areas.Where(a => (string)a["story"] == stories[i]).ToArray();
                var pts = on.SelectMany(a => ((JsonArray)a["points"]).Select(p => M.Find("points", (string)p))).ToArray();
                double x0 = pts.Min(p => SapModel.Num(p, "x")), x1 = pts.Max(p => SapModel.Num(p, "x"));
                double y0 = pts.Min(p => SapModel.Num(p, "y")), y1 = pts.Max(p => SapModel.Num(p, "y"));
                var wall = M.Find("areaSections", (string)on[0]["property"]);
                NumAreaObjs[i] = on.Length;
                NumLineObjs[i] = M.List("frames").Count(f => (string)f["pier"] == Name && (string)f["story"] == stories[i]);
                AxisAngle[i] = System.Math.Atan2(y1 - y0, x1 - x0) * 180 / System.Math.PI;
                WidthBot[i] = WidthTop[i] = System.Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                ThicknessBot[i] = ThicknessTop[i] = wall == null ? 0 : SapModel.Num(wall, "thickness");
                MatProp[i] = wall == null ? "" : (string)wall["material"] ?? "";
                CGBotX[i] = CGTopX[i] = (x0 + x1) / 2; CGBotY[i] = CGTopY[i] = (y0 + y1) / 2;
                CGBotZ[i] = pts.Min(p => SapModel.Num(p, "z")); CGTopZ[i] = pts.Max(p => SapModel.Num(p, "z"));
            }
            return 0;
        }
    }

    public class cGridSys : ModelPart
    {
        internal cGridSys(SapModel m) : base(m) { }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("grids", ref NumberNames, ref MyName);
        public int GetGridSys_2(string Name, ref double Xo, ref double Yo, ref double RZ, ref string GridSysType, ref int NumXLines, ref int NumYLines, ref string[] GridLineIDX, ref string[] GridLineIDY, ref double[] OrdinateX, ref double[] OrdinateY, ref bool[] VisibleX, ref bool[] VisibleY, ref string[] BubbleLocX, ref string[] BubbleLocY)
        {
            // A grid system: its origin, rotation and the lines along each axis ({ "id", "ordinate" }).
            var o = M.Find("grids", Name);
            if (o == null) return 1;
            Xo = SapModel.Num(o, "x0"); Yo = SapModel.Num(o, "y0"); RZ = SapModel.Num(o, "rz");
            GridSysType = (string)o["type"] ?? "Cartesian";
            var xs = (o["x"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? new JsonObject[0];
            var ys = (o["y"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? new JsonObject[0];
            NumXLines = xs.Length; NumYLines = ys.Length;
            GridLineIDX = xs.Select(l => (string)l["id"]).ToArray(); GridLineIDY = ys.Select(l => (string)l["id"]).ToArray();
            OrdinateX = xs.Select(l => SapModel.Num(l, "ordinate")).ToArray(); OrdinateY = ys.Select(l => SapModel.Num(l, "ordinate")).ToArray();
            // In this stub every grid line comes back visible, with bubbles at End for x lines and
            // at Start for y lines; ETABS reports each line's own visibility and bubble location.
            VisibleX = xs.Select(l => true).ToArray(); VisibleY = ys.Select(l => true).ToArray();
            BubbleLocX = xs.Select(l => "End").ToArray(); BubbleLocY = ys.Select(l => "Start").ToArray();
            return 0;
        }
    }

    public class cLoadCases : ModelPart
    {
        internal cLoadCases(SapModel m) : base(m) { ResponseSpectrum = new cCaseResponseSpectrum(m); }
        public cCaseResponseSpectrum ResponseSpectrum { get; }
        /// <summary>The cases of that type ("type" in the file), or all of them for the default 0.</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eLoadCaseType CaseType = 0)
            => M.Names("loadCases", ref NumberNames, ref MyName, o => CaseType == 0 || (string)o["type"] == CaseType.ToString());
    }

    public class cCaseResponseSpectrum : ModelPart
    {
        internal cCaseResponseSpectrum(SapModel m) : base(m) { }
        // A response spectrum case: "loads" ({ "dir", "func", "sf", "ang" }), "eccentricity", "overrides".
        public int GetLoads(string Name, ref int NumberLoads, ref string[] LoadName, ref string[] Func, ref double[] SF, ref string[] CSys, ref double[] Ang)
        {
            var o = Case(Name);
            if (o == null) return 1;
            var loads = (o["loads"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? new JsonObject[0];
            NumberLoads = loads.Length;
            LoadName = loads.Select(l => (string)l["dir"]).ToArray();
            Func = loads.Select(l => (string)l["func"] ?? "").ToArray();
            SF = loads.Select(l => (double?)l["sf"] ?? 1).ToArray();
            // In this stub each load's coordinate system is fixed to Global; ETABS reports the
            // coordinate system set for that load.
            CSys = loads.Select(l => "Global").ToArray();
            Ang = loads.Select(l => SapModel.Num(l, "ang")).ToArray();
            return 0;
        }

        public int GetEccentricity(string Name, ref double Eccen) => SapModel.Number(Case(Name), "eccentricity", ref Eccen);

        public int SetEccentricity(string Name, double Eccen)
        {
            var o = Case(Name);
            if (o == null) return 1;
            o["eccentricity"] = Eccen;
            return 0;
        }

        public int GetDiaphragmEccentricityOverride(string Name, ref int Num, ref string[] Diaph, ref double[] Eccen) => Overrides.Of(Case(Name), ref Num, ref Diaph, ref Eccen);

        private JsonObject Case(string name)
        {
            var o = M.Find("loadCases", name);
            return (string)o?["type"] == "ResponseSpectrum" ? o : null;
        }
    }

    public class cLoadPatterns : ModelPart
    {
        internal cLoadPatterns(SapModel m) : base(m) { AutoSeismic = new cAutoSeismic(m); }
        public cAutoSeismic AutoSeismic { get; }
        public int GetNameList(ref int NumberNames, ref string[] MyName) => M.Names("loadPatterns", ref NumberNames, ref MyName);
        public int GetLoadType(string Name, ref eLoadPatternType MyType)
        {
            var o = M.Find("loadPatterns", Name);
            if (o == null) return 1;
            MyType = (eLoadPatternType)System.Enum.Parse(typeof(eLoadPatternType), (string)o["type"] ?? "Dead");
            return 0;
        }

        public int GetAutoSeismicCode(string Name, ref string CodeName) => SapModel.Text(M.Find("loadPatterns", Name), "code", "", ref CodeName);
    }

    public class cAutoSeismic : ModelPart
    {
        internal cAutoSeismic(SapModel m) : base(m) { }
        public int GetDiaphragmEccentricityOverride(string Name, ref int Num, ref string[] Diaph, ref double[] Eccen) => Overrides.Of(M.Find("loadPatterns", Name), ref Num, ref Diaph, ref Eccen);

        // One code's auto seismic settings of a pattern ("seismic": { "dirFlag", "eccentricity", "r", "cd", "i" }).
        public int GetASCE716(string Name, ref int DirFlag, ref double Eccen, ref double R, ref double Cd, ref double I)
        {
            if (!(M.Find("loadPatterns", Name)?["seismic"] is JsonObject o)) return 1;
            DirFlag = (int?)o["dirFlag"] ?? 1; Eccen = SapModel.Num(o, "eccentricity");
            R = SapModel.Num(o, "r"); Cd = SapModel.Num(o, "cd"); I = SapModel.Num(o, "i");
            return 0;
        }

        public int SetASCE716(string Name, int DirFlag, double Eccen, double R, double Cd, double I)
        {
            var p = M.Find("loadPatterns", Name);
            if (p == null) return 1;
            p["code"] = "ASCE 7-16";
            p["seismic"] = new JsonObject { ["dirFlag"] = DirFlag, ["eccentricity"] = Eccen, ["r"] = R, ["cd"] = Cd, ["i"] = I };
            return 0;
        }
    }

    internal static class Overrides
    {
        /// <summary>A load's diaphragm eccentricity overrides ({ "diaphragm", "eccentricity" }); 1 when there is no such load.</summary>
        internal static int Of(JsonObject o, ref int n, ref string[] diaphragms, ref double[] eccentricities)
        {
            if (o == null) return 1;
            var rows = (o["overrides"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? new JsonObject[0];
            n = rows.Length;
            diaphragms = rows.Select(r => (string)r["diaphragm"]).ToArray();
            eccentricities = rows.Select(r => SapModel.Num(r, "eccentricity")).ToArray();
            return 0;
        }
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
        /// <summary>
        /// In this stub "All" is the only group, and ElementElm and SelectionElm are handled like
        /// ObjectElm, so Name must be a point; ETABS answers for any defined group, and for
        /// SelectionElm it ignores Name and uses the selected objects.
        /// </summary>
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
        public int FrameForce(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref double[] ObjSta, ref string[] Elm, ref double[] ElmSta, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3)
        {
            // In this stub any item type but ObjectElm answers 1; ETABS also gives frame forces by
            // element, group or selection.
            if (ItemTypeElm != eItemTypeElm.ObjectElm || M.Find("frames", Name) == null) return 1;
            var rows = Rows("frameForces", o => (string)o["frame"] == Name);
            NumberResults = rows.Length;
            Obj = Elm = rows.Select(o => (string)o["frame"]).ToArray();
            ObjSta = ElmSta = rows.Select(o => SapModel.Num(o, "station")).ToArray();
            LoadCase = rows.Select(o => (string)o["case"]).ToArray();
            StepType = rows.Select(o => (string)o["stepType"] ?? "").ToArray();
            StepNum = rows.Select(o => SapModel.Num(o, "stepNum")).ToArray();
            P = Col(rows, 0); V2 = Col(rows, 1); V3 = Col(rows, 2); T = Col(rows, 3); M2 = Col(rows, 4); M3 = Col(rows, 5);
            return 0;
        }

        public int PierForce(ref int NumberResults, ref string[] StoryName, ref string[] PierName, ref string[] LoadCase, ref string[] Location, ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3)
        {
            var rows = Rows("pierForces", o => true);
            NumberResults = rows.Length;
            StoryName = rows.Select(o => (string)o["story"]).ToArray();
            PierName = rows.Select(o => (string)o["pier"]).ToArray();
            LoadCase = rows.Select(o => (string)o["case"]).ToArray();
            Location = rows.Select(o => (string)o["location"]).ToArray();
            P = Col(rows, 0); V2 = Col(rows, 1); V3 = Col(rows, 2); T = Col(rows, 3); M2 = Col(rows, 4); M3 = Col(rows, 5);
            return 0;
        }
    }

    public class cDatabaseTables : ModelPart
    {
        internal cDatabaseTables(SapModel m) : base(m) { }
        // A table of the file: { "name", "fields": [keys], "units": { key: unit }, "rows": [[cells]] }.
        public int GetAllTables(ref int NumberTables, ref string[] TableKey, ref string[] TableName, ref int[] ImportType, ref bool[] IsEmpty)
        {
            var tables = M.List("tables");
            NumberTables = tables.Length;
            // In this stub each table's name repeats its key and every ImportType is 0; ETABS
            // gives each table its own display name and import type.
            TableKey = TableName = tables.Select(t => (string)t["name"]).ToArray();
            ImportType = new int[tables.Length];
            IsEmpty = tables.Select(t => ((JsonArray)t["rows"]).Count == 0).ToArray();
            return 0;
        }

        public int GetAllFieldsInTable(string TableKey, ref int TableVersion, ref int NumberFields, ref string[] FieldKey, ref string[] FieldName, ref string[] Description, ref string[] UnitsString, ref bool[] IsImportable)
        {
            var t = M.Find("tables", TableKey);
            if (t == null) return 1;
            // In this stub the field names and descriptions repeat the keys, TableVersion is not
            // set and no field is marked importable; ETABS reports each field's own name,
            // description and importability.
            FieldKey = FieldName = Description = Fields(t);
            NumberFields = FieldKey.Length;
            UnitsString = FieldKey.Select(f => (string)t["units"]?[f] ?? "").ToArray();
            IsImportable = new bool[NumberFields];
            return 0;
        }

        public int GetTableForDisplayArray(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion, ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData)
        {
            // Every object is in the group "All" (or no group); the fields asked for, else all of them.
            var t = M.Find("tables", TableKey);
            // In this stub no group other than "All" or blank is accepted; ETABS filters the table
            // to the objects of any defined group.
            if (t == null || GroupName != "All" && GroupName != "") return 1;
            var all = Fields(t);
            var wanted = FieldKeyList != null && FieldKeyList.Length > 0 ? all.Where(FieldKeyList.Contains).ToArray() : all;
            var at = wanted.Select(f => System.Array.IndexOf(all, f)).ToArray();
            // A results table (one with an OutputCase field) gives the rows of the cases and combos selected for display.
            int caseAt = System.Array.IndexOf(all, "OutputCase");
            var rows = ((JsonArray)t["rows"]).OfType<JsonArray>()
                .Where(r => caseAt < 0 || M.DisplayCases.Concat(M.DisplayCombos).Contains((string)r[caseAt])).ToArray();
            FieldsKeysIncluded = wanted;
            NumberRecords = rows.Length;
            TableData = rows.SelectMany(r => at.Select(i => (string)r[i])).ToArray();
            return 0;
        }

        private static string[] Fields(JsonObject t) => ((JsonArray)t["fields"]).Select(f => (string)f).ToArray();
        /// <summary>
        /// In this stub GroupName is ignored, TableVersion is not set, and every row comes back
        /// whatever group is named.
        /// </summary>
        public int GetTableForEditingArray(string TableKey, string GroupName, ref int TableVersion, ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData)
        {
            var t = M.Find("tables", TableKey);
            if (t == null) return 1;
            var rows = ((JsonArray)t["rows"]).OfType<JsonArray>().ToArray();
            FieldsKeysIncluded = Fields(t);
            NumberRecords = rows.Length;
            TableData = rows.SelectMany(r => r.Select(c => (string)c)).ToArray();
            return 0;
        }

        /// <summary>Tables staged for ApplyEditedTables: key, fields and flat rows.</summary>
        private readonly System.Collections.Generic.List<(string Key, string[] Fields, string[] Data)> _edited = new System.Collections.Generic.List<(string, string[], string[])>();

        public int SetTableForEditingArray(string TableKey, ref int TableVersion, ref string[] FieldsKeysIncluded, int NumberRecords, ref string[] TableData)
        {
            var t = M.Find("tables", TableKey);
            if (t == null || FieldsKeysIncluded.Length == 0 || TableData.Length != NumberRecords * FieldsKeysIncluded.Length
                || FieldsKeysIncluded.Except(Fields(t)).Any()) return 1;
            _edited.Add((TableKey, FieldsKeysIncluded, TableData));
            return 0;
        }

        /// <summary>
        /// In this stub FillImportLog is ignored, the four message counts are never set, and staged
        /// data goes in without checks; ETABS checks the imported data and reports its fatal
        /// errors, errors, warnings and info messages.
        /// </summary>
        public int ApplyEditedTables(bool FillImportLog, ref int NumFatalErrors, ref int NumErrorMsgs, ref int NumWarnMsgs, ref int NumInfoMsgs, ref string ImportLog)
        {
            // Each staged table replaces the rows of its table; fields not sent are left blank.
            foreach (var (key, fields, data) in _edited)
            {
                var t = M.Find("tables", key);
                var all = Fields(t);
                var rows = new JsonArray();
                for (int r = 0; r * fields.Length < data.Length; r++)
                    rows.Add(new JsonArray(all.Select(f => (JsonNode)(System.Array.IndexOf(fields, f) is int i && i >= 0 ? data[r * fields.Length + i] : "")).ToArray()));
                t["rows"] = rows;
            }
            ImportLog = $"{_edited.Count} table(s) applied.";
            _edited.Clear();
            return 0;
        }

        public int CancelTableEditing() { _edited.Clear(); return 0; }
        public int GetLoadCasesSelectedForDisplay(ref int NumberSelectedLoadCases, ref string[] LoadCaseList)
        {
            LoadCaseList = M.DisplayCases.ToArray();
            NumberSelectedLoadCases = LoadCaseList.Length;
            return 0;
        }

        /// <summary>Refuses the whole list, changing nothing, when it names one the model lacks.</summary>
        public int SetLoadCasesSelectedForDisplay(ref string[] LoadCaseList)
        {
            if (LoadCaseList.Any(n => M.Find("loadCases", n) == null)) return 1;
            M.DisplayCases = LoadCaseList.ToArray();
            return 0;
        }

        public int GetLoadCombinationsSelectedForDisplay(ref int NumberSelectedLoadCombinations, ref string[] LoadCombinationList)
        {
            LoadCombinationList = M.DisplayCombos.ToArray();
            NumberSelectedLoadCombinations = LoadCombinationList.Length;
            return 0;
        }

        /// <summary>Refuses the whole list, changing nothing, when it names one the model lacks.</summary>
        public int SetLoadCombinationsSelectedForDisplay(ref string[] LoadCombinationList)
        {
            if (LoadCombinationList.Any(n => M.Find("combos", n) == null)) return 1;
            M.DisplayCombos = LoadCombinationList.ToArray();
            return 0;
        }
    }

    public class cDesignConcrete : ModelPart
    {
        /// <summary>
        /// In this stub the four editions share one object, so all of them read the same
        /// overwrites; ETABS keeps each design code's overwrites apart.
        /// </summary>
        internal cDesignConcrete(SapModel m) : base(m) { ACI318_08_IBC2009 = ACI318_11 = ACI318_14 = ACI318_19 = new cDesignConcreteCode(m); }

        /// <summary>The design code, "designCode" of the file; 1 when it names none.</summary>
        public int GetCode(ref string CodeName)
        {
            CodeName = (string)M.Root["designCode"] ?? "";
            return CodeName.Length == 0 ? 1 : 0;
        }

        /// <summary>Whether the design has been run: the file holds column or beam design results.</summary>
        public bool GetResultsAvailable() => M.List("columnDesign").Length + M.List("beamDesign").Length > 0;

        /// <summary>The section the design uses: the frame's "designSection", else its analysis section.</summary>
        public int GetDesignSection(string Name, ref string PropName)
        {
            var o = M.Find("frames", Name);
            return SapModel.Text(o, o?["designSection"] != null ? "designSection" : "section", "", ref PropName);
        }

        /// <summary>The overwrites of each ACI 318 edition's design.</summary>
        public cDesignConcreteCode ACI318_08_IBC2009 { get; }
        public cDesignConcreteCode ACI318_11 { get; }
        public cDesignConcreteCode ACI318_14 { get; }
        public cDesignConcreteCode ACI318_19 { get; }

        /// <summary>A column's design stations: the file's "columnDesign" rows of that frame; 1 when it has none.</summary>
        public int GetSummaryResultsColumn(string Name, ref int NumberItems, ref string[] FrameName, ref int[] MyOption, ref double[] Location, ref string[] PMMCombo, ref double[] PMMArea, ref double[] PMMRatio, ref string[] ErrorSummary, ref string[] WarningSummary, eItemType ItemType = eItemType.Objects)
        {
            // "option": 1 a check, 2 a design of the steel.
            var rows = DesignRows("columnDesign", Name);
            // In this stub ItemType is ignored and Name must be one frame; ETABS with Group or
            // SelectedObjects gives the results for that group or for the selection.
            if (rows.Length == 0) return 1;
            NumberItems = rows.Length;
            FrameName = Texts(rows, "frame"); MyOption = rows.Select(o => (int)SapModel.Num(o, "option")).ToArray(); Location = Nums(rows, "location");
            PMMCombo = Texts(rows, "pmmCombo"); PMMArea = Nums(rows, "pmmArea"); PMMRatio = Nums(rows, "pmmRatio");
            ErrorSummary = Texts(rows, "error"); WarningSummary = Texts(rows, "warning");
            return 0;
        }
        /// <summary>The combos marked "concreteStrength" in the file.</summary>
        public int GetComboStrength(ref int NumberItems, ref string[] MyName) => M.Names("combos", ref NumberItems, ref MyName, o => (bool?)o["concreteStrength"] == true);

        /// <summary>A beam's design stations: the file's "beamDesign" rows of that frame; 1 when it has none.</summary>
        public int GetSummaryResultsBeam(string Name, ref int NumberItems, ref string[] FrameName, ref double[] Location, ref string[] TopCombo, ref double[] TopArea, ref string[] BotCombo, ref double[] BotArea, ref string[] VMajorCombo, ref double[] VMajorArea, ref string[] TLCombo, ref double[] TLArea, ref string[] TTCombo, ref double[] TTArea, ref string[] ErrorSummary, ref string[] WarningSummary, eItemType ItemType = eItemType.Objects)
        {
            var rows = DesignRows("beamDesign", Name);
            if (rows.Length == 0) return 1;
            NumberItems = rows.Length;
            FrameName = Texts(rows, "frame"); Location = Nums(rows, "location");
            TopCombo = Texts(rows, "topCombo"); TopArea = Nums(rows, "topArea"); BotCombo = Texts(rows, "botCombo"); BotArea = Nums(rows, "botArea");
            VMajorCombo = Texts(rows, "vCombo"); VMajorArea = Nums(rows, "vArea"); TLCombo = Texts(rows, "tlCombo"); TLArea = Nums(rows, "tlArea");
            TTCombo = Texts(rows, "ttCombo"); TTArea = Nums(rows, "ttArea"); ErrorSummary = Texts(rows, "error"); WarningSummary = Texts(rows, "warning");
            return 0;
        }

        /// <summary>The file's design rows of one kind for that frame, and their texts and numbers by key.</summary>
        private JsonObject[] DesignRows(string kind, string frame) => M.List(kind).Where(o => (string)o["frame"] == frame).ToArray();
        private static string[] Texts(JsonObject[] rows, string key) => rows.Select(o => (string)o[key] ?? "").ToArray();
        private static double[] Nums(JsonObject[] rows, string key) => rows.Select(o => SapModel.Num(o, key)).ToArray();
    }

    /// <summary>One code's concrete frame design overwrites of a frame; item 1 is its framing type ("framingType" of the frame, 1 to 4).</summary>
    public class cDesignConcreteCode : ModelPart
    {
        internal cDesignConcreteCode(SapModel m) : base(m) { }
        public int GetOverwrite(string Name, int Item, ref double Value, ref bool ProgDeterminedValue)
        {
            var o = M.Find("frames", Name);
            // In this stub only item 1 answers; ETABS's overwrite call also accepts the code's
            // other item numbers.
            if (o == null || Item != 1) return 1;
            ProgDeterminedValue = o["framingType"] == null;
            Value = SapModel.Num(o, "framingType");
            return 0;
        }
    }

    public class cDesignShearWall : ModelPart
    {
        internal cDesignShearWall(SapModel m) : base(m) { }
        /// <summary>The combos marked "shearWallStrength" in the file.</summary>
        public int GetComboStrength(ref int NumberItems, ref string[] MyName) => M.Names("combos", ref NumberItems, ref MyName, o => (bool?)o["shearWallStrength"] == true);
    }

    public class cSelect : ModelPart
    {
        internal cSelect(SapModel m) : base(m) { }
        public int GetSelected(ref int NumberItems, ref int[] ObjectType, ref string[] ObjectName)
        {
            // In this stub the selection is the file's fixed "selected" list; ETABS reports
            // whatever is selected in the model at the time.
            var items = M.List("selected");
            NumberItems = items.Length;
            ObjectType = items.Select(o => (int)o["type"]).ToArray();
            ObjectName = items.Select(o => (string)o["name"]).ToArray();
            return 0;
        }
    }

    public class cView
    {
        /// <summary>
        /// In this stub nothing is redrawn and the arguments are ignored; ETABS refreshes the view
        /// of the given window.
        /// </summary>
        public int RefreshView(int Window = 0, bool Zoom = true) => 0;
    }

    public class cDiaphragm : ModelPart
    {
        internal cDiaphragm(SapModel m) : base(m) { }
        public int GetDiaphragm(string Name, ref bool SemiRigid)
        {
            var o = M.Find("diaphragms", Name);
            if (o == null) return 1;
            SemiRigid = (bool?)o["semiRigid"] ?? false;
            return 0;
        }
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
