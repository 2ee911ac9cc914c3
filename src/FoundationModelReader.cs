/*
 * Gathers the foundation level of an open structural model into one FoundationModelDto, with every
 * coordinate and size in inches and a note for anything that couldn't be read or was skipped.
 * GetFoundationModel drives the sequence: the restrained joints are found first. The column pass,
 * the wall search and the slab search all work from those joints. The pier pass also uses the pier
 * labels the walls carry, and the grid pass runs on its own. Most model queries go straight
 * through the typed API. A few are made through the reflection helper Call: the Section Designer
 * shapes, the wall and slab thicknesses and the opening flag. Any call that fails yields null or
 * an empty list rather than an exception.
 */
using CSiAPIv1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EtabsWebBridge
{
    /// <summary>
    /// Reads the model's foundation level, with every length in inches:
    /// <list type="bullet">
    /// <item>the restrained joints;</item>
    /// <item>the columns standing on them, with section, size and local-axis angle;</item>
    /// <item>the wall areas at the base, with their pier label and thickness;</item>
    /// <item>the pier sections;</item>
    /// <item>the slab areas at the base elevation;</item>
    /// <item>the grid lines.</item>
    /// </list>
    /// Anything that can't be read is left out, with a note.
    /// </summary>
    public sealed class FoundationModelReader
    {
        /// <summary>
        /// The single model handle that every query in this class goes through; it is set once, by
        /// the constructor.
        /// </summary>
        private cSapModel sapModel;

        /// <summary>
        /// This one tolerance serves several tests: whether a column is plumb over its joint,
        /// whether a wall's ends coincide, whether a point lies in a wall's plane, whether an area
        /// is flat, and whether a slab sits at the base level.
        /// </summary>
        private const double PlumbIn = 1.0;   // tolerance, in inches, for "directly above the joint"

        // Section Designer shape type codes: 0 tries every solid reader, 300 and up are not solid shapes.
        private const int SdAnyShape = 0, SdRectangle = 101, SdCircle = 102, SdPolygon = 201, SdFirstNonSolid = 300;

        /// <summary>
        /// Stores the model only; nothing is read until GetFoundationModel is called.
        /// </summary>
        public FoundationModelReader(cSapModel sapModel)
        {
            this.sapModel = sapModel;
        }

        /// <summary>
        /// A pier label counts only when it is non-blank and isn't the word "None" in any letter
        /// case, so unassigned walls never carry a pier.
        /// </summary>
        private static bool HasLabel(string pier) =>
            !string.IsNullOrWhiteSpace(pier) && !string.Equals(pier, "None", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each call builds a fresh model and a fresh notes list, so calling it twice reads the
        /// model twice.
        /// </summary>
        public FoundationModelDto GetFoundationModel()
        {
            // Every length goes to inches.
            var from = UnitConversion.FactorsFor((int)sapModel.GetPresentUnits());
            // The multiplier applied to every raw length below. The length factor from
            // UnitConversion is scaled by 12 to reach inches.
            double toIn = from.Length * 12;
            var model = new FoundationModelDto();
            // The units name is informational only; if it can't be read, the DTO keeps its
            // default.
            try { model.Units = sapModel.GetPresentUnits().ToString(); } catch { }

            // The joints must come first: columns, walls and slabs are all located relative to
            // them.
            model.Joints = BaseJoints(toIn, model.Notes);
            // Fills the Column property of the joints in place rather than returning a list.
            AddColumns(model.Joints, toIn, model.Notes);
            // The walls have to be read before the piers, because their pier labels decide which
            // unreadable pier labels get reported.
            model.Walls = WallsAtBase(model.Joints, toIn, model.Notes);
            model.Piers = PiersAtBase(toIn, model.Notes,
                new HashSet<string>(model.Walls.Select(w => w.Pier).Where(HasLabel), StringComparer.OrdinalIgnoreCase));
            model.Slabs = SlabsAtBase(model.Joints, toIn, model.Notes);
            model.Grids = GridLines(toIn, model.Notes);
            return model;
        }

        /// <summary>
        /// Every joint in the model with at least one restraint, with its label, story and coordinates.
        /// </summary>
        private List<FoundationJointDto> BaseJoints(double toIn, List<string> notes)
        {
            // An empty list here is a valid result; every later step checks the count before using
            // the joints.
            var restrained = new List<FoundationJointDto>();
            int n = 0; string[] names = Array.Empty<string>();
            if (sapModel.PointObj.GetNameList(ref n, ref names) != 0 || names == null)
            { notes.Add("Couldn't list the model's joints (PointObj.GetNameList)."); return restrained; }
            int skipped = 0;
            foreach (string nm in names)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                bool[] restr = new bool[6];
                // Six restraint flags are requested. A joint whose restraints can't be read is
                // dropped silently, unlike one whose coordinates fail.
                if (sapModel.PointObj.GetRestraint(nm, ref restr) != 0 || restr == null) continue;
                // A single fixed degree of freedom is enough for the joint to count as a support.
                if (!Array.Exists(restr, r => r)) continue;   // unrestrained joint
                double x = 0, y = 0, z = 0;
                // Only joints that are restrained but unreadable are counted, so the note below
                // reports real supports that were lost.
                if (sapModel.PointObj.GetCoordCartesian(nm, ref x, ref y, ref z, "Global") != 0) { skipped++; continue; }
                string label = "", story = "";
                // The return code is ignored; a failed lookup leaves label blank, and the unique
                // name is used instead.
                sapModel.PointObj.GetLabelFromName(nm, ref label, ref story);
                restrained.Add(new FoundationJointDto
                {
                    UniqueName = nm,
                    Label = string.IsNullOrWhiteSpace(label) ? nm : label,
                    Story = story ?? "",
                    X = x * toIn, Y = y * toIn, Z = z * toIn
                });
            }
            if (skipped > 0) notes.Add($"{skipped} restrained joint(s) whose coordinates couldn't be read were left out.");
            // The model still gets an empty list, and the note explains why the page has nothing
            // to show.
            if (restrained.Count == 0)
            {
                notes.Add("No restrained joints in the model — assign the supports (Assign ▸ Joint ▸ Restraints) and read again.");
                return restrained;
            }

            return restrained;
        }

        /// <summary>
        /// Columns standing on the base joints: frame objects with one end at a base joint that has no
        /// column yet and that pass <see cref="IsColumn"/>. Each carries its label, story, section,
        /// section size and local-axis angle.
        /// </summary>
        private void AddColumns(List<FoundationJointDto> joints, double toIn, List<string> notes)
        {
            // Without base joints no frame can stand on anything, so the frame list isn't even
            // requested.
            if (joints.Count == 0) return;
            // Joints are looked up by unique name, matching the point names GetPoints returns,
            // with exact ordinal comparison.
            var byName = new Dictionary<string, FoundationJointDto>(StringComparer.Ordinal);
            foreach (var j in joints) byName[j.UniqueName] = j;

            int n = 0; string[] frames = Array.Empty<string>();
            if (sapModel.FrameObj.GetNameList(ref n, ref frames) != 0 || frames == null)
            { notes.Add("Couldn't list the frame objects (FrameObj.GetNameList); no column sizes were read."); return; }

            // Section name → (t3, t2, shape), the sizes in inches.
            var sizes = new Dictionary<string, (double? t3, double? t2, string shape)>(StringComparer.Ordinal);
            // A sorted set keeps the names in the note unique and in a stable order.
            var sdSections = new SortedSet<string>(StringComparer.Ordinal);   // sized by outline, not declared size
            int localAxes = 0;

            foreach (string frame in frames)
            {
                if (string.IsNullOrWhiteSpace(frame)) continue;
                string i = "", j = "";
                if (sapModel.FrameObj.GetPoints(frame, ref i, ref j) != 0) continue;
                FoundationJointDto at = null; string otherEnd = "";
                if (byName.TryGetValue(i, out var joint) && joint.Column == null) { otherEnd = j; at = joint; }
                else if (byName.TryGetValue(j, out joint) && joint.Column == null) { otherEnd = i; at = joint; }
                // The frame must also pass the column test; a beam or brace that merely touches a
                // support is skipped.
                if (at == null || !IsColumn(frame, otherEnd, at, toIn)) continue;

                var column = new FoundationColumnDto { UniqueName = frame, PointI = i, PointJ = j };
                string label = "", story = "";
                if (sapModel.FrameObj.GetLabelFromName(frame, ref label, ref story) == 0)
                { column.Label = label ?? ""; column.Story = story ?? ""; }
                string prop = "", autoSelect = "";
                if (sapModel.FrameObj.GetSection(frame, ref prop, ref autoSelect) == 0 && !string.IsNullOrWhiteSpace(prop))
                {
                    column.Section = prop;
                    // Reading through the cache means that a section whose size couldn't be found
                    // is also cached as (null, null, "") and isn't queried again.
                    if (!sizes.TryGetValue(prop, out var s)) sizes[prop] = s = SectionSize(prop, toIn);
                    (column.T3, column.T2, column.Shape) = s;
                    // The "sd" shape marks sizes that came from the outline of the shapes rather
                    // than from declared dimensions, so they are listed in a note.
                    if (s.shape == "sd") sdSections.Add(prop);
                }
                double ang = 0; bool advanced = false;
                if (sapModel.FrameObj.GetLocalAxes(frame, ref ang, ref advanced) == 0)
                { column.Angle = ang; if (advanced) localAxes++; }
                at.Column = column;
            }

            // Counts support joints that ended up with no column after every frame was tried.
            int stranded = joints.Count(j => j.Column == null);
            if (stranded > 0) notes.Add($"{stranded} base joint(s) with no column standing on them (walls, or a column not set to design orientation Column).");
            // At most six section names are listed; an ellipsis marks that more exist.
            if (sdSections.Count > 0) notes.Add("Section Designer section(s) " + string.Join(", ", sdSections.Take(6)) + (sdSections.Count > 6 ? "…" : "") +
                                                " sized by the outline of their shapes (width along the section's X axis as t2, height along Y as t3) — check them.");
            // The property pattern matches only joints that have a column whose T3 is null, that
            // is, a section SectionSize couldn't size.
            int unsized = joints.Count(j => j.Column is { T3: null });
            if (unsized > 0) notes.Add($"{unsized} column(s) whose section is neither a rectangle, a circle nor a Section Designer shape — size taken from the section name, or the default.");
            if (localAxes > 0) notes.Add($"{localAxes} column(s) with advanced local axes — only the angle was read.");
        }

        /// <summary>
        /// True when the frame's design orientation is Column. When the model gives no orientation, true
        /// when the frame's other end sits directly above or below the joint, off its level.
        /// </summary>
        private bool IsColumn(string frame, string otherEnd, FoundationJointDto at, double toIn)
        {
            // The declared design orientation decides whenever the model provides one; geometry is
            // the fallback only for Null.
            eFrameDesignOrientation orient = eFrameDesignOrientation.Null;
            if (sapModel.FrameObj.GetDesignOrientation(frame, ref orient) == 0 && orient != eFrameDesignOrientation.Null)
                return orient == eFrameDesignOrientation.Column;
            double ox = 0, oy = 0, oz = 0;
            // Example: joint at (0, 0, 0) and other end at (0.5, 0, 144) inches: the horizontal
            // offsets 0.5 and 0 are within 1, the vertical gap 144 exceeds 1, so the frame is a
            // column. A horizontal frame fails the last test.
            return sapModel.PointObj.GetCoordCartesian(otherEnd, ref ox, ref oy, ref oz, "Global") == 0
                   && Math.Abs(ox * toIn - at.X) <= PlumbIn && Math.Abs(oy * toIn - at.Y) <= PlumbIn
                   && Math.Abs(oz * toIn - at.Z) > PlumbIn;
        }

        /// <summary>
        /// Frame section → (t3, t2, shape) in inches: a rectangle's or a circle's own dimensions, else the
        /// outline of a Section Designer section. Both sizes are null, with an empty shape, when none of
        /// these gives an answer.
        /// </summary>
        private (double? t3, double? t2, string shape) SectionSize(string prop, double toIn)
        {
            // Shared out parameters for both section readers; only their dimension values are
            // used.
            string file = "", material = "", sectionNotes = "", guid = "";
            int color = 0;
            try
            {
                double t3 = 0, t2 = 0;
                // Both dimensions must be positive, so a zero-size rectangle falls through to the
                // circle and Section Designer readers.
                if (sapModel.PropFrame.GetRectangle(prop, ref file, ref material, ref t3, ref t2, ref color, ref sectionNotes, ref guid) == 0 && t3 > 0 && t2 > 0)
                    return (t3 * toIn, t2 * toIn, "rectangle");
                double dia = 0;
                // A circle reports its diameter as both depth and width.
                if (sapModel.PropFrame.GetCircle(prop, ref file, ref material, ref dia, ref color, ref sectionNotes, ref guid) == 0 && dia > 0)
                    return (dia * toIn, dia * toIn, "circle");
            }
            catch { }
            // The tuple's first value becomes t3 and the second t2, matching the order
            // SectionDesignerSize returns them in.
            if (SectionDesignerSize(prop) is (double w, double h) && w > 0 && h > 0)
                return (w * toIn, h * toIn, "sd");
            // Both sizes null with an empty shape marks an unsized section; AddColumns counts
            // these in its note.
            return (null, null, "");
        }

        /// <summary>
        /// Bounding box of a Section Designer section's solid shapes, in model units, read through
        /// reflection on PropFrame's SDShape accessor. Rectangles are turned by their rotation about
        /// their center; circles and polygons are taken as given. Shapes that aren't solid are skipped.
        /// </summary>
        private (double w, double h)? SectionDesignerSize(string prop)
        {
            // Goes through Call, so a method missing from the API library or a non-zero return
            // code yields null instead of an exception.
            var result = Call(sapModel.PropFrame, typeof(cPropFrame), "GetSDSection", new Dictionary<string, object> { ["Name"] = prop });
            var accessor = typeof(cPropFrame).GetProperty("SDShape");
            object sdShape = null;
            // The shape accessor is read by reflection; failure to read it ends the attempt with
            // no size.
            try { sdShape = accessor?.GetValue(sapModel.PropFrame); } catch { return null; }
            if (result == null || accessor == null || sdShape == null) return null;
            // Prefers the "ShapeName" output; otherwise it takes the first string array among the
            // outputs.
            string[] names = (result.TryGetValue("ShapeName", out var v) ? v as string[] : null)
                             ?? result.Values.OfType<string[]>().FirstOrDefault();
            // Without a type array every shape gets type 0 below, so every solid reader is tried
            // on it.
            int[] types = result.TryGetValue("MyType", out var t) ? t as int[] : null;
            if (names == null || names.Length == 0) return null;

            // The box starts inverted. Add widens it point by point, and the final comparison
            // rejects a box that never grew.
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            void Add(double x, double y) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }

            Type sdType = accessor.PropertyType;
            for (int i = 0; i < names.Length; i++)
            {
                // Types at or above the non-solid threshold are skipped outright.
                int type = types != null && i < types.Length ? types[i] : 0;
                if (type >= SdFirstNonSolid) continue;

                var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = prop, ["ShapeName"] = names[i]
                };
                // Each corner of the rectangle is rotated about its center before being added.
                // Example: W 10, H 20 at 90°: the corners land at x offsets of ±10 and y offsets
                // of ±5, so the box is 20 wide and 10 tall.
                if (type == SdAnyShape || type == SdRectangle)
                {
                    var o = Call(sdShape, sdType, "GetSolidRect", args);
                    if (o != null && Num(o, "H") is double rh && rh > 0 && Num(o, "W") is double rw && rw > 0)
                    {
                        double cx = Num(o, "XCenter") ?? 0, cy = Num(o, "YCenter") ?? 0;
                        double a = (Num(o, "Rotation") ?? 0) * Math.PI / 180;
                        foreach (var (ox, oy) in new[] { (-rw / 2, -rh / 2), (rw / 2, -rh / 2), (rw / 2, rh / 2), (-rw / 2, rh / 2) })
                            Add(cx + ox * Math.Cos(a) - oy * Math.Sin(a), cy + ox * Math.Sin(a) + oy * Math.Cos(a));
                        // Once the rectangle has been read, the loop moves on, so a shape of type
                        // 0 isn't counted again as a circle or a polygon.
                        continue;
                    }
                }
                // A circle adds its bounding square, from its center minus the radius to its
                // center plus the radius.
                if (type == SdAnyShape || type == SdCircle)
                {
                    var o = Call(sdShape, sdType, "GetSolidCircle", args);
                    if (o != null && Num(o, "Diameter") is double dia && dia > 0)
                    { double cx = Num(o, "XCenter") ?? 0, cy = Num(o, "YCenter") ?? 0; Add(cx - dia / 2, cy - dia / 2); Add(cx + dia / 2, cy + dia / 2); continue; }
                }
                // A polygon adds every vertex; when the two arrays differ in length, the extra
                // entries are ignored.
                if (type == SdAnyShape || type == SdPolygon)
                {
                    var o = Call(sdShape, sdType, "GetPolygon", args);
                    if (o != null && o.TryGetValue("X", out var x) && x is double[] xs && o.TryGetValue("Y", out var y) && y is double[] ys)
                        for (int k = 0; k < Math.Min(xs.Length, ys.Length); k++) Add(xs[k], ys[k]);
                }
            }
            // A box with no width or no height returns null. Otherwise the Y extent comes first so
            // that it becomes t3.
            return x1 > x0 && y1 > y0 ? (y1 - y0, x1 - x0) : null;   // (extent along Y, extent along X): t3 first
        }

        /// <summary>
        /// Yields a value only when the entry exists and is boxed as a double; any other type gives
        /// null.
        /// </summary>
        private static double? Num(Dictionary<string, object> values, string name) =>
            values.TryGetValue(name, out var v) && v is double d ? d : null;

        /// <summary>
        /// Invokes an API method by name through reflection. Inputs are matched to parameters by name
        /// (ignoring case); every other parameter gets its default value, or else an empty string, an
        /// empty array or the default of its type. Null when the method is missing, throws or returns a
        /// non-zero code; otherwise every parameter's value after the call, keyed by parameter name.
        /// </summary>
        internal static Dictionary<string, object> Call(object target, Type api, string method,
                                                        Dictionary<string, object> inputs)
        {
            // Takes the first public method with that name, so for overloaded methods the overload
            // chosen depends on reflection order.
            MethodInfo mi = api.GetMethods().FirstOrDefault(x => x.Name == method);
            if (mi == null) return null;
            // The inputs are copied into a case-insensitive dictionary, so "Name" matches a
            // parameter called "name".
            var given = new Dictionary<string, object>(inputs, StringComparer.OrdinalIgnoreCase);
            var ps = mi.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i];
                // Supplied inputs win, then declared defaults. For ref parameters the placeholder
                // is made from the element type, so the method gets an empty string, an empty
                // array or a zero value to write into.
                if (p.Name != null && given.TryGetValue(p.Name, out var v)) { args[i] = v; continue; }
                if (p.HasDefaultValue) { args[i] = p.DefaultValue; continue; }
                var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                args[i] = type == typeof(string) ? ""
                        : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0)
                        : type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            try
            {
                // A method returning something other than int is accepted as a success whatever it
                // returns.
                if (mi.Invoke(target, args) is int rc && rc != 0) return null;
            }
            catch { return null; }
            // Invoke writes ref and out results back into the args array, so the outputs hold the
            // inputs as passed plus everything the method filled in.
            var outs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].Name != null) outs[ps[i].Name] = args[i];
            return outs;
        }

        /// <summary>
        /// Wall areas standing on the base: area objects with at least two points at base joints, whose
        /// two farthest-apart base points are the wall's ends and whose other points rise above the base
        /// within the vertical plane through those ends. Each carries its label, story, pier label and
        /// thickness (PropArea.GetWall).
        /// </summary>
        private List<FoundationWallDto> WallsAtBase(List<FoundationJointDto> joints, double toIn, List<string> notes)
        {
            var walls = new List<FoundationWallDto>();
            // Walls are defined by base joints, so with none there is nothing to search.
            if (joints.Count == 0) return walls;   // no base joints: no walls to find
            var byName = new Dictionary<string, FoundationJointDto>(StringComparer.Ordinal);
            foreach (var j in joints) byName[j.UniqueName] = j;

            int n = 0; string[] areas = Array.Empty<string>();
            // A non-zero return code ends the search silently; only an exception adds a note.
            try { if (sapModel.AreaObj.GetNameList(ref n, ref areas) != 0 || areas == null) return walls; }
            catch { notes.Add("Couldn't list the area objects (AreaObj.GetNameList); walls come from the pier sections instead of as drawn."); return walls; }

            // Caches the thickness for each area property; a null entry also stops an unreadable
            // property from being queried again.
            var thickness = new Dictionary<string, double?>(StringComparer.Ordinal);   // area property → wall thickness in inches (null = unreadable)
            int unthicknessed = 0;
            foreach (string nm in areas)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                int np = 0; string[] pts = Array.Empty<string>();
                try { if (sapModel.AreaObj.GetPoints(nm, ref np, ref pts) != 0 || pts == null) continue; }
                catch { continue; }

                // Keeps each base point once, in the order the area lists them. An area touching
                // the base at fewer than two joints can't stand on it.
                var wall = pts.Distinct().Where(byName.ContainsKey).Select(p => byName[p]).ToList();
                if (wall.Count < 2) continue;
                var end1 = wall[0]; var end2 = wall[1];
                double longest = -1;
                // The ends are the farthest-apart pair in plan. Example: base points at x = 0, 60
                // and 120 inches on one line: the pair (0, 120) wins, with a squared distance of
                // 14400 and a length of 120.
                for (int i = 0; i < wall.Count; i++)
                    for (int q = i + 1; q < wall.Count; q++)
                    {
                        double d2 = Math.Pow(wall[i].X - wall[q].X, 2) + Math.Pow(wall[i].Y - wall[q].Y, 2);
                        if (d2 > longest) { (end1, end2, longest) = (wall[i], wall[q], d2); }
                    }
                double length = Math.Sqrt(longest);
                // An area whose base points nearly coincide has no usable wall line.
                if (length < PlumbIn) continue;   // its base joints all but coincide

                // Its other points must rise above the base and lie in the vertical plane through its ends.
                bool aboveBase = false, flat = true;
                // Only the points off the base are checked; the base points define the line
                // itself.
                foreach (string p in pts.Distinct())
                {
                    if (byName.ContainsKey(p)) continue;
                    double px = 0, py = 0, pz = 0;
                    if (sapModel.PointObj.GetCoordCartesian(p, ref px, ref py, ref pz, "Global") != 0) { flat = false; break; }
                    pz *= toIn;
                    // The height is measured against end1, so a point more than 1 inch above that
                    // end is enough to make the area rise.
                    if (pz - end1.Z > PlumbIn) aboveBase = true;
                    // The 2D cross product divided by the length gives the point's distance from
                    // the wall line. Example: ends (0, 0) and (120, 0), point (60, 0.5): cross is
                    // 120 × 0.5 = 60, and 60 / 120 = 0.5, within 1 inch.
                    double cross = (end2.X - end1.X) * (py * toIn - end1.Y) - (end2.Y - end1.Y) * (px * toIn - end1.X);
                    if (Math.Abs(cross) / length > PlumbIn) { flat = false; break; }
                }
                if (!aboveBase) continue;   // nothing above the base: a floor, not a wall
                if (!flat) continue;        // out of the wall's plane, or a point that couldn't be read
                var dto = new FoundationWallDto
                {
                    Area = nm,
                    X1 = end1.X, Y1 = end1.Y, X2 = end2.X, Y2 = end2.Y,
                    Joints = wall.Select(j => j.UniqueName).ToList()
                };
                string label = "", story = "";
                if (sapModel.AreaObj.GetLabelFromName(nm, ref label, ref story) == 0)
                { dto.Label = label ?? ""; dto.Story = story ?? ""; }
                // The pier label, when one is assigned.
                string pier = "";
                // GetPier is wrapped in a try so that an exception only leaves Pier unset.
                try { if (sapModel.AreaObj.GetPier(nm, ref pier) == 0 && HasLabel(pier)) dto.Pier = pier; } catch { }
                // The thickness comes from the area property (PropArea.GetWall); when it can't be read
                // Thickness stays empty and the page assumes one.
                string prop = "";
                // When the property can't be read, Thickness stays null and the wall is counted as
                // unthicknessed below.
                if (sapModel.AreaObj.GetProperty(nm, ref prop) == 0 && !string.IsNullOrWhiteSpace(prop))
                {
                    if (!thickness.TryGetValue(prop, out var inches))
                    {
                        var values = Call(sapModel.PropArea, typeof(cPropArea), "GetWall", new Dictionary<string, object> { ["Name"] = prop });
                        // The wall thickness comes from the "Thickness" output of GetWall,
                        // converted only when it is positive.
                        thickness[prop] = inches = values != null && Num(values, "Thickness") is double t && t > 0 ? t * toIn : null;
                    }
                    dto.Thickness = inches;
                }
                if (dto.Thickness == null) unthicknessed++;
                walls.Add(dto);
            }

            // One note covers every wall without a thickness, whether the property or the
            // thickness was unreadable.
            if (unthicknessed > 0) notes.Add($"{unthicknessed} wall panel(s) at the base whose thickness couldn't be read (PropArea.GetWall) — the page assumes one.");
            return walls;
        }

        /// <summary>
        /// Flat area objects (all points within the plumb tolerance of one level) at the base elevation —
        /// the lowest base joint, or the lowest flat area when there are no base joints: the mat as drawn.
        /// Each carries its label, story and opening flag; a slab that isn't an opening also carries its
        /// property and thickness (PropArea.GetSlab), which stays empty when it can't be read.
        /// </summary>
        private List<FoundationSlabDto> SlabsAtBase(List<FoundationJointDto> joints, double toIn, List<string> notes)
        {
            var slabs = new List<FoundationSlabDto>();
            int n = 0; string[] areas = Array.Empty<string>();
            // Slabs are searched independently of walls, so the area list is requested again here.
            try { if (sapModel.AreaObj.GetNameList(ref n, ref areas) != 0 || areas == null) return slabs; }
            catch { return slabs; }

            // Each candidate keeps its level and its plan polygon, in inches.
            var flat = new List<(string name, double z, List<double[]> points)>();
            foreach (string nm in areas)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                int np = 0; string[] pts = Array.Empty<string>();
                // Fewer than three points can't form a polygon, so the area is skipped before any
                // coordinates are read.
                try { if (sapModel.AreaObj.GetPoints(nm, ref np, ref pts) != 0 || pts == null || pts.Length < 3) continue; }
                catch { continue; }
                var poly = new List<double[]>(); double? z = null; bool isFlat = true;
                foreach (string p in pts)
                {
                    double px = 0, py = 0, pz = 0;
                    if (sapModel.PointObj.GetCoordCartesian(p, ref px, ref py, ref pz, "Global") != 0) { isFlat = false; break; }
                    pz *= toIn;
                    // The first point sets the level. Each later point must lie within 1 inch of
                    // that first point, not of its neighbour.
                    if (z == null) z = pz;
                    else if (Math.Abs(pz - z.Value) > PlumbIn) { isFlat = false; break; }
                    poly.Add(new[] { px * toIn, py * toIn });
                }
                // The check on isFlat guarantees that z was set, so z.Value is safe to read.
                if (isFlat && poly.Count >= 3) flat.Add((nm, z.Value, poly));
            }
            if (flat.Count == 0) return slabs;

            // Example: base joints at Z = 0 and −6 inches give a base of −6, so only flat areas
            // between −7 and −5 inches are kept.
            double baseZ = joints.Count > 0 ? joints.Min(j => j.Z) : flat.Min(f => f.z);
            var thickness = new Dictionary<string, double?>(StringComparer.Ordinal);   // slab property → thickness in inches (null = unreadable)
            int unthicknessed = 0;
            foreach (var (name, z, poly) in flat)
            {
                if (Math.Abs(z - baseZ) > PlumbIn) continue;   // a raised floor, not this foundation's base
                var slab = new FoundationSlabDto { Area = name, Z = z, Points = poly };
                string label = "", story = "";
                if (sapModel.AreaObj.GetLabelFromName(name, ref label, ref story) == 0)
                { slab.Label = label ?? ""; slab.Story = story ?? ""; }
                // The opening flag is taken as the first boolean among the outputs of GetOpening;
                // an unreadable result leaves the area as a solid slab.
                var opening = Call(sapModel.AreaObj, typeof(cAreaObj), "GetOpening", new Dictionary<string, object> { ["Name"] = name });
                if (opening != null && opening.Values.OfType<bool>().FirstOrDefault())
                    slab.Opening = true;
                string prop = "";
                // An opening gets no property or thickness and isn't counted as unthicknessed.
                if (!slab.Opening && sapModel.AreaObj.GetProperty(name, ref prop) == 0 && !string.IsNullOrWhiteSpace(prop))
                {
                    slab.Property = prop;
                    if (!thickness.TryGetValue(prop, out var inches))
                    {
                        var props = Call(sapModel.PropArea, typeof(cPropArea), "GetSlab", new Dictionary<string, object> { ["Name"] = prop });
                        thickness[prop] = inches = props != null && Num(props, "Thickness") is double t && t > 0 ? t * toIn : null;
                    }
                    slab.Thickness = inches;
                    if (inches == null) unthicknessed++;
                }
                slabs.Add(slab);
            }

            // Solid slabs and openings are counted separately; the openings are mentioned only
            // when there is at least one.
            if (slabs.Count > 0) notes.Add($"{slabs.Count(s => !s.Opening)} slab area(s){(slabs.Any(s => s.Opening) ? $" and {slabs.Count(s => s.Opening)} opening(s)" : "")} at the base level — the mat as drawn.");
            if (unthicknessed > 0) notes.Add($"{unthicknessed} slab area(s) at the base whose thickness couldn't be read (PropArea.GetSlab) — the page keeps its own.");
            return slabs;
        }

        /// <summary>
        /// Every pier label's section at its lowest story (PierLabel.GetSectionProperties): the bottom
        /// center, width and thickness in inches and the axis angle. Labels whose sections can't be read
        /// and that no base wall carries are noted as not part of the foundation.
        /// </summary>
        private List<FoundationPierDto> PiersAtBase(double toIn, List<string> notes, HashSet<string> atBase)
        {
            var piers = new List<FoundationPierDto>();
            int n = 0; string[] labels = Array.Empty<string>();
            // As with the walls, a non-zero return code ends the pass silently and only an
            // exception adds a note.
            try { if (sapModel.PierLabel.GetNameList(ref n, ref labels) != 0 || labels == null) return piers; }
            catch { notes.Add("Couldn't list the pier labels (PierLabel.GetNameList); walls were not read."); return piers; }

            var noWall = new List<string>();
            foreach (string nm in labels)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                int np = 0; string[] stories = Array.Empty<string>(); string[] materials = Array.Empty<string>();
                double[] angles = Array.Empty<double>(); double[] widths = Array.Empty<double>(); double[] thicknesses = Array.Empty<double>();
                double[] topWidths = Array.Empty<double>(); double[] topThicknesses = Array.Empty<double>();
                double[] cxs = Array.Empty<double>(); double[] cys = Array.Empty<double>(); double[] czs = Array.Empty<double>();
                double[] topXs = Array.Empty<double>(); double[] topYs = Array.Empty<double>(); double[] topZs = Array.Empty<double>();
                int[] areaCounts = Array.Empty<int>(); int[] lineCounts = Array.Empty<int>();
                int rc = sapModel.PierLabel.GetSectionProperties(nm, ref np, ref stories, ref angles, ref areaCounts, ref lineCounts, ref widths,
                    ref thicknesses, ref topWidths, ref topThicknesses, ref materials, ref cxs, ref cys, ref czs, ref topXs, ref topYs, ref topZs);
                // A label with no readable section or with zero stories is set aside, to be judged
                // against the wall labels below.
                if (rc != 0 || np == 0) { noWall.Add(nm); continue; }
                int lowest = 0;
                // The lowest story is the one whose bottom center Z is smallest; a tie keeps the
                // earliest entry.
                for (int i = 1; i < np; i++) if (czs[i] < czs[lowest]) lowest = i;
                // All the arrays are indexed by story, so every value here comes from that same
                // lowest story.
                piers.Add(new FoundationPierDto
                {
                    Pier = nm, Story = stories[lowest], X = cxs[lowest] * toIn, Y = cys[lowest] * toIn, Z = czs[lowest] * toIn,
                    Width = widths[lowest] * toIn, Thickness = thicknesses[lowest] * toIn, AxisAngle = angles[lowest]
                });
            }

            // A label that a base wall carries isn't reported, even though its section couldn't be
            // read.
            var missing = noWall.Where(p => !atBase.Contains(p)).ToList();
            // Up to six labels are listed, and both the wording and the verb follow the count.
            if (missing.Count > 0) notes.Add($"Pier label{(missing.Count == 1 ? "" : "s")} {string.Join(", ", missing.Take(6))}{(missing.Count > 6 ? "…" : "")} {(missing.Count == 1 ? "has" : "have")} no wall standing on the base — not part of the foundation.");
            return piers;
        }

        /// <summary>
        /// The model's grid lines in inches, from every Cartesian, unrotated grid system
        /// (GridSys.GetGridSys_2); any other system is left out with a note.
        /// </summary>
        internal List<GridLineDto> GridLines(double toIn, List<string> notes)
        {
            var lines = new List<GridLineDto>();

            int n = 0; string[] names = Array.Empty<string>();
            // A failed return code and an exception both produce the same note and an empty grid.
            try { if (sapModel.GridSys.GetNameList(ref n, ref names) != 0 || names == null) { notes.Add("Couldn't list the grid systems (GridSys.GetNameList); no grid was read."); return lines; } }
            catch { notes.Add("Couldn't list the grid systems (GridSys.GetNameList); no grid was read."); return lines; }

            foreach (string nm in names)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                double x0 = 0, y0 = 0, rz = 0; string type = ""; int nX = 0, nY = 0;
                string[] xNames = Array.Empty<string>(), yNames = Array.Empty<string>();
                string[] xBubbles = Array.Empty<string>(), yBubbles = Array.Empty<string>();
                double[] xVals = Array.Empty<double>(), yVals = Array.Empty<double>();
                bool[] xVisible = Array.Empty<bool>(), yVisible = Array.Empty<bool>();
                try
                {
                    if (sapModel.GridSys.GetGridSys_2(nm, ref x0, ref y0, ref rz, ref type, ref nX, ref nY, ref xNames, ref yNames,
                                                ref xVals, ref yVals, ref xVisible, ref yVisible, ref xBubbles, ref yBubbles) != 0)
                    { notes.Add($"Couldn't read grid system {nm}; left out."); continue; }
                }
                catch (Exception ex) { notes.Add($"Couldn't read grid system {nm} ({ex.Message}); left out."); continue; }

                // An empty type string is let through, so a system with no reported type is
                // treated as Cartesian.
                if (!string.IsNullOrWhiteSpace(type) && !type.StartsWith("Cart", StringComparison.OrdinalIgnoreCase))
                { notes.Add($"Grid system {nm} is {type}, not Cartesian — left out."); continue; }
                // Rotations up to 0.01 degrees are treated as zero.
                if (Math.Abs(rz) > 0.01) { notes.Add($"Grid system {nm} is rotated {rz:0.##}° — left out; the layout draws grid lines along the global axes only."); continue; }

                for (int i = 0; i < nX && i < xNames.Length && i < xVals.Length; i++)   // line normal to X = one grid line along Y
                {
                    // The system origin is added before converting. Example: with x0 of 10 and a
                    // grid value of 20, and toIn of 12, the ordinate is (10 + 20) × 12 = 360
                    // inches.
                    lines.Add(new GridLineDto { Id = xNames[i], Dir = "x", Ordinate = (x0 + xVals[i]) * toIn });
                }
                // The loop stops at the shortest of the count, names and values, so mismatched
                // arrays never index out of range.
                for (int i = 0; i < nY && i < yNames.Length && i < yVals.Length; i++)
                {
                    lines.Add(new GridLineDto { Id = yNames[i], Dir = "y", Ordinate = (y0 + yVals[i]) * toIn });
                }
            }
            return lines;
        }
    }
}
