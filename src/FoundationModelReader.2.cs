/*
 * Reads the supports, the columns on them, wall panels, piers, base slabs and grid lines from the
 * open model through the API, and gathers them in inches into one foundation model along with a
 * list of notes for the user. GetFoundationModel runs the readers in a fixed order. Base joints
 * come first, then columns attached to those joints, then walls and slabs filtered by the same
 * joints, then piers checked against the walls' pier labels. API calls that report failure are
 * skipped or turned into lines in the shared notes list, so one bad object doesn't stop the read.
 * Calls the typed API isn't used for go through Call, a reflection helper that returns every
 * argument by parameter name, and Num pulls doubles out of that result.
 */
using CSiAPIv1;
using System.Diagnostics.CodeAnalysis;

namespace EtabsWebBridge;

using JsonInputs = Dictionary<string, object?>;

/// <summary>
/// Reads the open ETABS model and assembles a <see cref="FoundationModelDto"/>. It holds the restrained
/// joints and the columns standing on them. It also holds the walls, piers, slabs and grid lines at
/// the base. All lengths are in inches.
/// </summary>
public sealed class FoundationModelReader(cSapModel sapModel)
{
    // Tolerance, in inches, for the plumb, planar and level tests.
    private const double PlumbIn = 1.0;

    /// <summary>
    /// True for a label that is neither blank nor the word None in any letter case. The attribute
    /// lets the compiler treat the label as non-null when this returns true, which is what the
    /// Where filter in GetFoundationModel relies on.
    /// </summary>
    private static bool HasLabel([NotNullWhen(true)] string? pier)
        => !string.IsNullOrWhiteSpace(pier) && !string.Equals(pier, "None", StringComparison.OrdinalIgnoreCase);

    public FoundationModelDto GetFoundationModel()
    {
        // This factor multiplies every model length and coordinate below, and it is taken once
        // before any reader runs and passed to each of them.
        var inches = UnitConversion.FactorsFor((int)sapModel.GetPresentUnits()).Item3 * 12;

        var model = new FoundationModelDto();
        // The unit label is only descriptive, so if reading it throws, the read carries on with
        // the DTO's starting Units value.
        try
        { model.Units = sapModel.GetPresentUnits().ToString(); }
        catch { /* keep the default label */ }

        // The order matters: the base joints gate everything after them, AddColumns fills their
        // Column fields in place, and walls and slabs are matched or levelled against them.
        model.Joints = ReadBaseJoints(inches, model.Notes);
        AddColumns(model.Joints, inches, model.Notes);
        model.Walls = ReadWallsAtBase(model.Joints, inches, model.Notes);
        // Pier labels carried by walls found at the base are collected case-insensitively, so
        // ReadPiers won't list them as orphans when their section properties can't be read.
        model.Piers = ReadPiers(inches, model.Notes,
            model.Walls.Select(w => w.Pier).Where(HasLabel).ToHashSet(StringComparer.OrdinalIgnoreCase));
        model.Slabs = ReadSlabsAtBase(model.Joints, inches, model.Notes);
        model.Grids = GridLines(inches, model.Notes);
        return model;
    }

    // The supported joints (one or more DOFs restrained), with their coordinates in inches.
    private List<FoundationJointDto> ReadBaseJoints(double toIn, List<string> notes)
    {
        var joints = new List<FoundationJointDto>();

        var joints0 = 0;
        var names = Array.Empty<string>();
        // A nonzero return code is the API's failure signal; the null check covers a name array
        // that was never filled.
        if (sapModel.PointObj.GetNameList(ref joints0, ref names) != 0 || names is null)
        {
            notes.Add("Couldn't list the model's joints (PointObj.GetNameList).");
            return joints;
        }

        var unreadCoords = 0;
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Six flags, one per degree of freedom; a joint counts as a support when any single
            // flag is true, not only when it is fully fixed.
            var restraint = new bool[6];
            if (sapModel.PointObj.GetRestraint(name, ref restraint) != 0 || restraint is null
                || !Array.Exists(restraint, r => r))
                continue;

            double x = 0, y = 0, z = 0;
            // Coordinates are read in the global system; joints whose coordinates fail are counted
            // and reported once in a single note rather than one note each.
            if (sapModel.PointObj.GetCoordCartesian(name, ref x, ref y, ref z, "Global") != 0)
            {
                unreadCoords++;
                continue;
            }

            var label = ""; var story = "";
            // The return code is ignored here; a blank label falls back to the unique name, so
            // Label is never blank for a joint that gets this far.
            sapModel.PointObj.GetLabelFromName(name, ref label, ref story);
            joints.Add(new FoundationJointDto
            {
                UniqueName = name,
                Label      = string.IsNullOrWhiteSpace(label) ? name : label,
                Story      = story ?? "",
                X = x * toIn, Y = y * toIn, Z = z * toIn
            });
        }

        if (unreadCoords > 0)
            notes.Add($"{unreadCoords} restrained joint(s) whose coordinates couldn't be read were left out.");
        // An empty list cascades: AddColumns and the wall reader return at once, and the slab
        // reader falls back to the lowest planar area for its level.
        if (joints.Count == 0)
            notes.Add("No restrained joints in the model — assign the supports (Assign ▸ Joint ▸ Restraints) and read again.");

        return joints;
    }

    // Column sizes. A frame with one end on a base joint that has no column yet becomes that joint's
    // Column when it is a column (IsColumn). Its label, section, size and local-axis angle are read.
    private void AddColumns(List<FoundationJointDto> joints, double toIn, List<string> notes)
    {
        if (joints.Count == 0) return;

        // Joints keyed by unique name so each frame end is matched directly; with duplicate names
        // the last joint wins.
        var byName = new Dictionary<string, FoundationJointDto>(StringComparer.Ordinal);
        foreach (var j in joints) byName[j.UniqueName] = j;

        var frames0 = 0;
        var frames = Array.Empty<string>();
        if (sapModel.FrameObj.GetNameList(ref frames0, ref frames) != 0 || frames is null)
        {
            notes.Add("Couldn't list the frame objects (FrameObj.GetNameList); no column sizes were read.");
            return;
        }

        // Sizes are cached per section name so each section is sized once however many columns use
        // it; sd gathers Section Designer names in sorted order for the note.
        var sizes = new Dictionary<string, (double? T3, double? T2, string Shape)>(StringComparer.Ordinal);
        var sd    = new SortedSet<string>(StringComparer.Ordinal);
        var advanced = 0;
        foreach (var frame in frames)
        {
            if (string.IsNullOrWhiteSpace(frame)) continue;
            var p1 = ""; var p2 = "";
            if (sapModel.FrameObj.GetPoints(frame, ref p1, ref p2) != 0) continue;

            FoundationJointDto? at = null;
            var otherEnd = "";
            // The first end that is an unclaimed base joint becomes the base, and the other end
            // goes to the plumb test. Once a joint's Column is set it is no longer matched, so a
            // second column on the same joint is ignored, and which frame wins follows the order
            // of the frame list.
            if (byName.TryGetValue(p1, out var j1) && j1.Column is null) { at = j1; otherEnd = p2; }
            else if (byName.TryGetValue(p2, out var j2) && j2.Column is null) { at = j2; otherEnd = p1; }
            if (at is null || !IsColumn(frame, otherEnd, at, toIn)) continue;

            // PointI and PointJ keep the frame's own end order, whichever of them is the base
            // joint.
            var column = new FoundationColumnDto { UniqueName = frame, PointI = p1, PointJ = p2 };
            var label = ""; var story = "";
            if (sapModel.FrameObj.GetLabelFromName(frame, ref label, ref story) == 0)
            { column.Label = label ?? ""; column.Story = story ?? ""; }
            var section = ""; var autoSelect = "";
            if (sapModel.FrameObj.GetSection(frame, ref section, ref autoSelect) == 0 && !string.IsNullOrWhiteSpace(section))
            {
                column.Section = section;
                if (!sizes.TryGetValue(section, out var size))
                    sizes[section] = size = SectionSize(section, toIn);
                (column.T3, column.T2, column.Shape) = size;
                // Only sections sized from their Section Designer outline are listed, since that
                // size is an approximation the user is asked to check.
                if (size.Shape == "sd") sd.Add(section);
            }
            double angle = 0;
            var isAdvanced = false;
            // The angle is kept even when the local axes are advanced; such columns are only
            // counted for the note.
            if (sapModel.FrameObj.GetLocalAxes(frame, ref angle, ref isAdvanced) == 0)
            {
                column.Angle = angle;
                if (isAdvanced) advanced++;
            }
            // The column is attached even if its label, section or angle read failed, so a column
            // can have no Section and null sizes.
            at.Column = column;
        }

        // Joints left without a column after every frame has been tried.
        var unsupported = joints.Count(j => j.Column is null);
        if (unsupported > 0)
            notes.Add($"{unsupported} base joint(s) with no column standing on them (walls, or a column not set to design orientation Column).");
        if (sd.Count > 0)
            notes.Add($"Section Designer section(s) {string.Join(", ", sd.Take(6))}{(sd.Count > 6 ? "…" : "")} sized by the outline of their shapes (width along the section's X axis as t2, height along Y as t3) — check them.");
        // The property pattern only matches joints that have a column whose T3 is null, which
        // includes columns whose section couldn't be read at all.
        var unsized = joints.Count(j => j.Column is { T3: null });
        if (unsized > 0)
            notes.Add($"{unsized} column(s) whose section is neither a rectangle, a circle nor a Section Designer shape — size taken from the section name, or the default.");
        if (advanced > 0)
            notes.Add($"{advanced} column(s) with advanced local axes — only the angle was read.");
    }

    /// <summary>A frame is a column when its design orientation says so. Without a design
    /// orientation, it is a column when its other end stands plumb above or below its base joint.</summary>
    private bool IsColumn(string frame, string otherEnd, FoundationJointDto at, double toIn)
    {
        // A set design orientation decides on its own: a frame marked as anything other than
        // Column is rejected even if it stands plumb. Only an unset orientation or a failed call
        // falls through to the geometry test.
        var orientation = eFrameDesignOrientation.Null;
        if (sapModel.FrameObj.GetDesignOrientation(frame, ref orientation) == 0 && orientation != eFrameDesignOrientation.Null)
            return orientation == eFrameDesignOrientation.Column;

        double x = 0, y = 0, z = 0;
        // Plumb means the other end lies within PlumbIn of the base joint in plan and more than
        // PlumbIn away in height. For example, a base at (0, 0, 0) with the other end at (0.5, 0,
        // 144) passes, while an end at (24, 0, 144) is sloped and fails.
        return sapModel.PointObj.GetCoordCartesian(otherEnd, ref x, ref y, ref z, "Global") == 0
            && Math.Abs(x * toIn - at.X) <= PlumbIn
            && Math.Abs(y * toIn - at.Y) <= PlumbIn
            && Math.Abs(z * toIn - at.Z) > PlumbIn;
    }

    /// <summary>A rectangle's depth and width, or a circle's diameter twice, in inches. For any other
    /// section, the outline of a Section Designer section is used. The sizes are null when none applies.</summary>
    private (double? T3, double? T2, string Shape) SectionSize(string prop, double toIn)
    {
        // These out-parameters are shared by both property reads; only the sizes are used.
        var fileName = ""; var material = ""; var sectionNotes = ""; var guid = "";
        var color = 0;
        try
        {
            double t3 = 0, t2 = 0;
            // Both dimensions must be positive; the tuple puts depth t3 first and width t2 second,
            // matching T3 and T2 on the column.
            if (sapModel.PropFrame.GetRectangle(prop, ref fileName, ref material, ref t3, ref t2, ref color, ref sectionNotes, ref guid) == 0
                && t3 > 0 && t2 > 0)
                return (t3 * toIn, t2 * toIn, "rectangle");
            double diameter = 0;
            // A circle's diameter fills both T3 and T2.
            if (sapModel.PropFrame.GetCircle(prop, ref fileName, ref material, ref diameter, ref color, ref sectionNotes, ref guid) == 0
                && diameter > 0)
                return (diameter * toIn, diameter * toIn, "circle");
        }
        catch { /* fall through to Section Designer */ }

        // The outline comes back in model units as height along Y then width along X, so height
        // becomes T3 and width T2 after scaling.
        if (SectionDesignerSize(prop) is var (height, width) && height > 0 && width > 0)
            return (height * toIn, width * toIn, "sd");
        return (null, null, "");
    }

    /// <summary>The span of a Section Designer section's shapes in the model's units: the height
    /// along Y first, then the width along X. The rectangles, circles and polygons are read through
    /// PropFrame.SDShape. The result is null when there is none.</summary>
    private (double, double)? SectionDesignerSize(string prop)
    {
        // The section query goes through Call, whose result holds the method's arrays under their
        // parameter names, such as ShapeName and MyType.
        var section = Call(sapModel.PropFrame, typeof(cPropFrame), "GetSDSection", new JsonInputs { ["Name"] = prop });
        // The shape API is reached through this property by reflection; any step that yields null
        // ends the sizing with no result.
        var shapeProperty = typeof(cPropFrame).GetProperty("SDShape");
        object? shapes = null;
        try { shapes = shapeProperty?.GetValue(sapModel.PropFrame); }
        catch { /* no shape API */ }
        if (section is null || shapeProperty is null || shapes is null) return null;

        // When no string array is found under ShapeName, the first string array among the outputs
        // is taken as the shape names.
        var names = section.TryGetValue("ShapeName", out var shapeNames) && shapeNames is string[] named
            ? named
            : section.Values.OfType<string[]>().FirstOrDefault();
        // The type array is optional; a shape with no type gets 0, which lets it try the
        // rectangle, circle and polygon readers in that order.
        var types = section.TryGetValue("MyType", out var shapeTypes) && shapeTypes is int[] typed ? typed : null;
        if (names is null || names.Length == 0) return null;

        // Bounds start at the opposite extremes so the first point sets both; if no point is ever
        // added, the final check fails and the result is null.
        var x0 = double.MaxValue; var x1 = double.MinValue;
        var y0 = double.MaxValue; var y1 = double.MinValue;
        void Add(double x, double y)
        {
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }

        var shapeType = shapeProperty.PropertyType;
        for (var i = 0; i < names.Length; i++)
        {
            var type = types is not null && i < types.Length ? types[i] : 0;
            // Shapes with a type code of 300 or more are skipped without being read.
            if (type >= 300) continue;

            var args = new JsonInputs(StringComparer.OrdinalIgnoreCase) { ["Name"] = prop, ["ShapeName"] = names[i] };

            // A rectangle counts when both H and W are positive; its four corners are rotated
            // about the centre before they widen the bounds. For example, W = 10 and H = 4 at the
            // origin rotated 90 gives corners from (2, -5) to (-2, 5), so the span is 4 wide and
            // 10 high.
            if (type is 0 or 101
                && Call(shapes, shapeType, "GetSolidRect", args) is { } rect
                && Num(rect, "H") is { } h && h > 0
                && Num(rect, "W") is { } w && w > 0)
            {
                var cx = Num(rect, "XCenter") ?? 0;
                var cy = Num(rect, "YCenter") ?? 0;
                // The rotation is treated as degrees and converted to radians for Cos and Sin.
                var th = (Num(rect, "Rotation") ?? 0) * Math.PI / 180;
                (double, double)[] corners =
                [
                    (-w / 2, -h / 2), (w / 2, -h / 2), (w / 2, h / 2), (-w / 2, h / 2)
                ];
                foreach (var (dx, dy) in corners)
                    Add(cx + dx * Math.Cos(th) - dy * Math.Sin(th),
                        cy + dx * Math.Sin(th) + dy * Math.Cos(th));
                continue;
            }

            if (type is 0 or 102
                && Call(shapes, shapeType, "GetSolidCircle", args) is { } circle
                && Num(circle, "Diameter") is { } diameter && diameter > 0)
            {
                var cx = Num(circle, "XCenter") ?? 0;
                var cy = Num(circle, "YCenter") ?? 0;
                // A circle adds the two opposite corners of its bounding square.
                Add(cx - diameter / 2, cy - diameter / 2); Add(cx + diameter / 2, cy + diameter / 2);
                continue;
            }

            // Polygon vertices are paired by index up to the shorter of the two arrays.
            if (type is 0 or 201
                && Call(shapes, shapeType, "GetPolygon", args) is { } polygon
                && polygon.TryGetValue("X", out var px) && px is double[] xs
                && polygon.TryGetValue("Y", out var py) && py is double[] ys)
                for (var k = 0; k < Math.Min(xs.Length, ys.Length); k++) Add(xs[k], ys[k]);
        }
        // A zero span on either axis, such as all points on one line, gives null rather than a
        // flat size.
        return x1 > x0 && y1 > y0 ? (y1 - y0, x1 - x0) : null;
    }

    /// <summary>The wall panels standing on the base. The panel's base line is the longest chord
    /// between its base joints. Every other corner must lie in the vertical plane through that line,
    /// and at least one must rise above it. The thickness comes from the panel's wall property
    /// (PropArea.GetWall). It is null where it can't be read.</summary>
    private List<FoundationWallDto> ReadWallsAtBase(List<FoundationJointDto> joints, double toIn, List<string> notes)
    {
        var walls = new List<FoundationWallDto>();
        // With no supports there is nothing for a wall to stand on.
        if (joints.Count == 0) return walls;

        var byName = new Dictionary<string, FoundationJointDto>(StringComparer.Ordinal);
        foreach (var j in joints) byName[j.UniqueName] = j;

        var areas0 = 0;
        var areas = Array.Empty<string>();
        try
        {
            // A nonzero return gives no walls silently; only an exception adds the note.
            if (sapModel.AreaObj.GetNameList(ref areas0, ref areas) != 0 || areas is null) return walls;
        }
        catch
        {
            notes.Add("Couldn't list the area objects (AreaObj.GetNameList); walls come from the pier sections instead of as drawn.");
            return walls;
        }
        // A null thickness is cached too, so a property that fails isn't queried again for each
        // panel.
        var thicknesses = new Dictionary<string, double?>(StringComparer.Ordinal);     // by property name
        var missingThickness = 0;

        foreach (var area in areas)
        {
            if (string.IsNullOrWhiteSpace(area)) continue;

            var pts0 = 0;
            var pts = Array.Empty<string>();
            try
            {
                if (sapModel.AreaObj.GetPoints(area, ref pts0, ref pts) != 0 || pts is null) continue;
            }
            catch { continue; }

            // Distinct keeps a repeated point name from counting twice; these are the panel's
            // corners that are base joints, in the panel's point order.
            var supported = pts.Distinct().Where(byName.ContainsKey).Select(p => byName[p]).ToList();
            if (supported.Count < 2) continue;

            // The pair farthest apart in plan becomes the base line. With base joints at (0, 0),
            // (60, 0) and (120, 0) it picks the first and third, giving a length of 120.
            var (a, b) = (supported[0], supported[1]);
            var bestSq = -1.0;
            for (var i = 0; i < supported.Count; i++)
                for (var j = i + 1; j < supported.Count; j++)
                {
                    var sq = Math.Pow(supported[i].X - supported[j].X, 2) + Math.Pow(supported[i].Y - supported[j].Y, 2);
                    if (sq > bestSq) { (a, b) = (supported[i], supported[j]); bestSq = sq; }
                }
            var length = Math.Sqrt(bestSq);
            // With two or more supported corners the loop always sets bestSq; a length under
            // PlumbIn means they coincide in plan, and skipping the panel also keeps the division
            // by length below well away from zero.
            if (length < PlumbIn) continue;

            // The corners that aren't base joints are read from the model.
            var above    = false;          // one corner standing above the base
            var vertical = true;           // every corner readable and in the wall plane
            // Only corners that aren't base joints need reading; one unreadable corner
            // disqualifies the whole panel.
            foreach (var p in pts.Distinct())
            {
                if (byName.ContainsKey(p)) continue;

                double qx = 0, qy = 0, qz = 0;
                if (sapModel.PointObj.GetCoordCartesian(p, ref qx, ref qy, ref qz, "Global") != 0)
                { vertical = false; break; }
                qx *= toIn; qy *= toIn; qz *= toIn;

                // Height is measured from the first base-line joint's level.
                if (qz - a.Z > PlumbIn) above = true;
                // The cross product divided by the length is the corner's plan distance from the
                // base line. With a at (0, 0) and b at (120, 0), a corner at (60, 0.5) is 0.5 off
                // and stays in the plane, while one at (60, 3) is 3 off and rejects the panel.
                if (Math.Abs((b.X - a.X) * (qy - a.Y) - (b.Y - a.Y) * (qx - a.X)) / length > PlumbIn)
                { vertical = false; break; }
            }
            // A panel with no corner above the base, such as a flat one at the base level, is not
            // a wall here.
            if (!above || !vertical) continue;

            var wall = new FoundationWallDto
            {
                Area = area,
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Joints = supported.Select(j => j.UniqueName).ToList()
            };
            var label = ""; var story = "";
            if (sapModel.AreaObj.GetLabelFromName(area, ref label, ref story) == 0)
            { wall.Label = label ?? ""; wall.Story = story ?? ""; }

            var pier = "";
            try
            {
                // An exception here only leaves the pier unset; the wall is still kept.
                if (sapModel.AreaObj.GetPier(area, ref pier) == 0 && HasLabel(pier))
                    wall.Pier = pier;
            }
            catch { /* pier label unavailable */ }

            var property = "";
            if (sapModel.AreaObj.GetProperty(area, ref property) == 0 && !string.IsNullOrWhiteSpace(property))
            {
                if (!thicknesses.TryGetValue(property, out var cached))
                {
                    // The wall property is read through Call; its thickness is converted to
                    // inches, and a missing or non-positive value caches as null.
                    cached = Call(sapModel.PropArea, typeof(cPropArea), "GetWall", new JsonInputs { ["Name"] = property }) is { } wallProperty
                        && Num(wallProperty, "Thickness") is { } unitThickness && unitThickness > 0
                        ? unitThickness * toIn : null;
                    thicknesses[property] = cached;
                }
                wall.Thickness = cached;
            }
            // Panels with no readable property also count as missing a thickness.
            if (wall.Thickness is null) missingThickness++;
            walls.Add(wall);
        }

        if (missingThickness > 0)
            notes.Add($"{missingThickness} wall panel(s) at the base whose thickness couldn't be read (PropArea.GetWall) — the page assumes one.");

        return walls;
    }

    // Slab areas on the base level. These are the planar areas whose level lies within PlumbIn of the
    // lowest base joint, or of the lowest planar area when there are no base joints. Each outline is in
    // inches. Openings are flagged. Every other slab carries its property's thickness (PropArea.GetSlab),
    // which is null where it can't be read.
    private List<FoundationSlabDto> ReadSlabsAtBase(List<FoundationJointDto> joints, double toIn, List<string> notes)
    {
        var slabs = new List<FoundationSlabDto>();

        var areas0 = 0;
        var areas = Array.Empty<string>();
        try
        {
            // Unlike walls, a slab listing failure of either kind adds no note.
            if (sapModel.AreaObj.GetNameList(ref areas0, ref areas) != 0 || areas is null) return slabs;
        }
        catch { return slabs; }

        // Every planar area collected here holds its level and its plan outline, both in inches.
        var levelOfSlab = new List<(string Name, double Z, List<double[]> Outline)>();
        foreach (var area in areas)
        {
            if (string.IsNullOrWhiteSpace(area)) continue;
            var pts0 = 0;
            var pts = Array.Empty<string>();
            try
            {
                // An area needs at least three points to give an outline.
                if (sapModel.AreaObj.GetPoints(area, ref pts0, ref pts) != 0 || pts is null || pts.Length < 3) continue;
            }
            catch { continue; }

            var outline = new List<double[]>();
            // NaN marks that the first readable point sets the reference level; later points are
            // compared with that first level, not with each other. Points at 0, 0.8 and -0.8 all
            // pass, although they span 1.6.
            var z = double.NaN;
            var planar = true;
            foreach (var p in pts)
            {
                var qx = 0.0; var qy = 0.0; var qz = 0.0;
                if (sapModel.PointObj.GetCoordCartesian(p, ref qx, ref qy, ref qz, "Global") != 0)
                { planar = false; break; }
                qz *= toIn;
                if (double.IsNaN(z)) z = qz;
                else if (Math.Abs(qz - z) > PlumbIn) { planar = false; break; }
                outline.Add([qx * toIn, qy * toIn]);
            }
            // Vertical wall panels fail the level test above and never reach this list.
            if (planar && outline.Count >= 3) levelOfSlab.Add((area, z, outline));
        }
        if (levelOfSlab.Count == 0) return slabs;

        // The base level is the lowest support; only without supports is it the lowest planar
        // area.
        var footprintLevel = joints.Count > 0 ? joints.Min(j => j.Z) : levelOfSlab.Min(s => s.Z);

        var thicknesses = new Dictionary<string, double?>(StringComparer.Ordinal);     // by property name
        var missingThickness = 0;
        foreach (var (name, z, outline) in levelOfSlab)
        {
            // With the lowest joint at 0, a slab at 0.5 is kept and one at 144 is dropped.
            if (Math.Abs(z - footprintLevel) > PlumbIn) continue;

            var slab = new FoundationSlabDto { Area = name, Z = z, Points = outline };
            var label = ""; var story = "";
            if (sapModel.AreaObj.GetLabelFromName(name, ref label, ref story) == 0)
            { slab.Label = label ?? ""; slab.Story = story ?? ""; }
            // The opening flag is taken as the first boolean among GetOpening's outputs.
            if (Call(sapModel.AreaObj, typeof(cAreaObj), "GetOpening", new JsonInputs { ["Name"] = name }) is { } opening
                && opening.Values.OfType<bool>().FirstOrDefault())
                slab.Opening = true;
            var property = "";
            // Openings keep no property and no thickness, so they never count as missing one.
            if (!slab.Opening && sapModel.AreaObj.GetProperty(name, ref property) == 0 && !string.IsNullOrWhiteSpace(property))
            {
                slab.Property = property;
                if (!thicknesses.TryGetValue(property, out var cached))
                {
                    // Slab thickness follows the same cache-and-convert pattern as the wall
                    // thickness, through GetSlab.
                    cached = Call(sapModel.PropArea, typeof(cPropArea), "GetSlab", new JsonInputs { ["Name"] = property }) is { } slabProperty
                        && Num(slabProperty, "Thickness") is { } unitThickness && unitThickness > 0
                        ? unitThickness * toIn : null;
                    thicknesses[property] = cached;
                }
                slab.Thickness = cached;
                if (cached is null) missingThickness++;
            }
            slabs.Add(slab);
        }

        // Openings are counted apart from slab areas, and the opening clause appears only when
        // there is at least one.
        if (slabs.Count > 0)
            notes.Add($"{slabs.Count(s => !s.Opening)} slab area(s){(slabs.Any(s => s.Opening) ? $" and {slabs.Count(s => s.Opening)} opening(s)" : "")} at the base level — the mat as drawn.");
        if (missingThickness > 0)
            notes.Add($"{missingThickness} slab area(s) at the base whose thickness couldn't be read (PropArea.GetSlab) — the page keeps its own.");

        return slabs;
    }

    // Pier labels, each read at its lowest story, which is the one with the lowest bottom centroid.
    // The reader takes the story, the bottom centroid, width and thickness in inches, and the axis
    // angle. A label whose section properties can't be read is noted, unless a wall at the base carries it.
    private List<FoundationPierDto> ReadPiers(double toIn, List<string> notes, HashSet<string> atBase)
    {
        var piers = new List<FoundationPierDto>();

        var piers0 = 0;
        var pierNames = Array.Empty<string>();
        try
        {
            // A nonzero return gives no piers silently; only an exception adds the note.
            if (sapModel.PierLabel.GetNameList(ref piers0, ref pierNames) != 0 || pierNames is null) return piers;
        }
        catch
        {
            notes.Add("Couldn't list the pier labels (PierLabel.GetNameList); walls were not read.");
            return piers;
        }

        var withoutWalls = new List<string>();
        foreach (var pier in pierNames)
        {
            if (string.IsNullOrWhiteSpace(pier)) continue;

            var stories0 = 0;
            var storyNames = Array.Empty<string>();
            var materials = Array.Empty<string>();
            var axisAngles = Array.Empty<double>();
            double[] widthBot = Array.Empty<double>(), thicknessBot = Array.Empty<double>();
            double[] widthTop = Array.Empty<double>(), thicknessTop = Array.Empty<double>();
            double[] bottomXs = Array.Empty<double>(), bottomYs = Array.Empty<double>(), bottomZs = Array.Empty<double>();
            double[] topXs = Array.Empty<double>(), topYs = Array.Empty<double>(), topZs = Array.Empty<double>();
            int[] areaCounts = Array.Empty<int>(), lineCounts = Array.Empty<int>();
            // Each output array holds one entry per story, in the same order as storyNames.
            if (sapModel.PierLabel.GetSectionProperties(pier, ref stories0, ref storyNames, ref axisAngles, ref areaCounts, ref lineCounts,
                    ref widthBot, ref thicknessBot, ref widthTop, ref thicknessTop, ref materials,
                    ref bottomXs, ref bottomYs, ref bottomZs, ref topXs, ref topYs, ref topZs) != 0 || stories0 == 0)
            {
                // Piers with no readable story data are kept aside; they are reported only if no
                // base wall carries their label.
                withoutWalls.Add(pier);
                continue;
            }

            // The lowest story is the one with the smallest bottom centroid Z; ties keep the
            // earlier story.
            var lowest = 0;
            for (var i = 1; i < stories0; i++)
                if (bottomZs[i] < bottomZs[lowest]) lowest = i;

            // Positions, width and thickness are converted to inches, while the axis angle is
            // stored as read.
            piers.Add(new FoundationPierDto
            {
                Pier      = pier,
                Story     = storyNames[lowest],
                X         = bottomXs[lowest] * toIn, Y = bottomYs[lowest] * toIn, Z = bottomZs[lowest] * toIn,
                Width     = widthBot[lowest] * toIn,
                Thickness = thicknessBot[lowest] * toIn,
                AxisAngle = axisAngles[lowest]
            });
        }

        // Labels that failed but are carried by a base wall are dropped from the note.
        var orphans = withoutWalls.Where(p => !atBase.Contains(p)).ToList();
        if (orphans.Count > 0)
            notes.Add($"Pier label{(orphans.Count == 1 ? "" : "s")} {string.Join(", ", orphans.Take(6))}{(orphans.Count > 6 ? "…" : "")} {(orphans.Count == 1 ? "has" : "have")} no wall standing on the base — not part of the foundation.");

        return piers;
    }

    // Grid lines. GridSys.GetGridSys_2 is called once per system, and each ordinate is added to the
    // system's origin. A system that isn't Cartesian, or that is rotated, is left out.
    internal List<GridLineDto> GridLines(double toIn, List<string> notes)
    {
        var grids = new List<GridLineDto>();

        var systems0 = 0;
        var names = Array.Empty<string>();
        try
        {
            // A nonzero return and an exception produce the same note.
            if (sapModel.GridSys.GetNameList(ref systems0, ref names) != 0 || names is null)
            { notes.Add("Couldn't list the grid systems (GridSys.GetNameList); no grid was read."); return grids; }
        }
        catch
        {
            notes.Add("Couldn't list the grid systems (GridSys.GetNameList); no grid was read.");
            return grids;
        }

        foreach (var system in names)
        {
            if (string.IsNullOrWhiteSpace(system)) continue;

            var xOrigin = 0.0; var yOrigin = 0.0; var rotation = 0.0;
            var cSys = ""; var xCount = 0; var yCount = 0;
            var xIds = Array.Empty<string>(); var yIds = Array.Empty<string>();
            var xOrdinates = Array.Empty<double>(); var yOrdinates = Array.Empty<double>();
            var xVisible = Array.Empty<bool>(); var yVisible = Array.Empty<bool>();
            var xBubbles = Array.Empty<string>(); var yBubbles = Array.Empty<string>();
            try
            {
                if (sapModel.GridSys.GetGridSys_2(system, ref xOrigin, ref yOrigin, ref rotation, ref cSys, ref xCount, ref yCount,
                        ref xIds, ref yIds, ref xOrdinates, ref yOrdinates, ref xVisible, ref yVisible, ref xBubbles, ref yBubbles) != 0)
                { notes.Add($"Couldn't read grid system {system}; left out."); continue; }
            }
            catch (Exception ex) { notes.Add($"Couldn't read grid system {system} ({ex.Message}); left out."); continue; }

            // A blank system type is treated as Cartesian; otherwise only a type starting with
            // Cart passes.
            if (!string.IsNullOrWhiteSpace(cSys) && !cSys.StartsWith("Cart", StringComparison.OrdinalIgnoreCase))
            { notes.Add($"Grid system {system} is {cSys}, not Cartesian — left out."); continue; }
            // Rotations up to 0.01 in magnitude are treated as none.
            if (Math.Abs(rotation) > 0.01)
            { notes.Add($"Grid system {system} is rotated {rotation:0.##}° — left out; the layout draws grid lines along the global axes only."); continue; }

            // Each loop stops at the reported count or at the shorter array, whichever comes
            // first.
            for (var i = 0; i < xCount && i < xIds.Length && i < xOrdinates.Length; i++)
                grids.Add(new GridLineDto { Id = xIds[i], Dir = "x", Ordinate = (xOrigin + xOrdinates[i]) * toIn });
            for (var j = 0; j < yCount && j < yIds.Length && j < yOrdinates.Length; j++)
                grids.Add(new GridLineDto { Id = yIds[j], Dir = "y", Ordinate = (yOrigin + yOrdinates[j]) * toIn });
        }

        return grids;
    }

    // Calls an API method by reflection and binds the inputs by parameter name. Every other parameter
    // gets its default, or an empty value. The method returns all the arguments by parameter name after
    // the call. It returns null when the method is missing, throws or returns nonzero.
    internal static JsonInputs? Call(object? target, Type api, string method, JsonInputs inputs)
    {
        // The first public method with that name is used, whichever overload GetMethods lists
        // first.
        var m = api.GetMethods().FirstOrDefault(x => x.Name == method);
        if (m is null) return null;

        // The inputs are copied into a case-insensitive dictionary, so a key such as name binds to
        // a parameter named Name.
        var args = new JsonInputs(inputs, StringComparer.OrdinalIgnoreCase);
        var parameters = m.GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.Name is not null && args.TryGetValue(parameter.Name, out var supplied))
            { arguments[i] = supplied; continue; }
            // Optional parameters that weren't supplied keep their declared defaults.
            if (parameter.HasDefaultValue) { arguments[i] = parameter.DefaultValue; continue; }

            // By-ref parameters are typed by their element type; unsupplied ones get an empty
            // string, a zero-length array, a zeroed value or null.
            var type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType()! : parameter.ParameterType;
            arguments[i] = type == typeof(string) ? ""
                : type.IsArray ? Array.CreateInstance(type.GetElementType()!, 0)
                : type.IsValueType ? Activator.CreateInstance(type)
                : null;
        }

        // Invoke writes ref and out results back into the arguments array; a non-int return value
        // is accepted as success.
        try { if (m.Invoke(target, arguments) is int r && r != 0) return null; }
        catch { return null; }

        // The result includes the supplied inputs as well as the outputs, keyed case-insensitively
        // by parameter name.
        var values = new JsonInputs(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < parameters.Length; i++)
            if (parameters[i].Name is { } name) values[name] = arguments[i];
        return values;
    }

    /// <summary>
    /// Only a boxed double is read; a missing key or a value of any other type, such as an int,
    /// gives null.
    /// </summary>
    private static double? Num(JsonInputs values, string name)
        => values.TryGetValue(name, out var v) && v is double d ? d : null;
}
