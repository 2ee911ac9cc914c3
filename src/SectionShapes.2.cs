/*
 * Builds outlines for frame sections that are concrete L, concrete tee or Section Designer shapes,
 * trying each reader in that order and keeping the first result that is not null. Each reader
 * calls an API method by name through FoundationModelReader.Call and reads its result dictionary
 * with the D, B and S helpers, which default any missing or mistyped entry to 0, false or "". The
 * fixed shapes are checked for sane dimensions and returned as one polygon of [x, y] points.
 * Section Designer shapes are gathered one piece per rectangle, circle or polygon, and a lone
 * circle is reduced to its diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
///     Outlines of frame sections ETABS doesn't describe by plain dimensions:
///     concrete L and tee sections, and Section Designer sections.
/// </summary>
internal static class SectionShapes
{
    /// <summary>The section's outline, or null when it is none of the shapes read here.</summary>
    public static Shape Read(cSapModel sapModel, string prop)
    {
        // Order matters, because a section is reported by the first reader that recognises it.
        return ConcreteL(sapModel, prop) ?? ConcreteTee(sapModel, prop) ?? SectionDesigner(sapModel, prop);
    }

    private static double D(Dictionary<string, object> r, string k)
    {
        // A value stored as anything but a double, such as a boxed int, reads as 0, so the
        // positivity checks below reject it.
        return r.TryGetValue(k, out var v) && v is double d ? d : 0d;
    }

    private static bool B(Dictionary<string, object> r, string k)
    {
        return r.TryGetValue(k, out var v) && v is bool b && b;
    }

    private static string S(Dictionary<string, object> r, string k)
    {
        return r.TryGetValue(k, out var v) && v is string s ? s : "";
    }

    private static Shape ConcreteL(cSapModel m, string prop)
    {
        var r = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetConcreteL",
            new Dictionary<string, object> { ["Name"] = prop });
        if (r == null)
        {
            return null;
        }

        var t3 = D(r, "T3");
        var t2 = D(r, "T2");
        var tf = D(r, "Tf");
        // The web thickness is the larger of the two values the API returns.
        var tw = Math.Max(D(r, "TwC"), D(r, "TwT"));
        // The negated comparisons also reject NaN. The flange must be thinner than the depth and
        // the web narrower than the width; for example, T3=600, T2=400, Tf=150 and tw=250 passes.
        if (!(t3 > 0d) || !(t2 > 0d) || !(tf > 0d) || !(tw > 0d) || tf >= t3 || tw >= t2)
        {
            return null;
        }

        var flipY = B(r, "MirrorAbout2");
        var flipX = B(r, "MirrorAbout3");
        // The web runs up the left edge from x 0 to tw, and the flange spans the top from t3-tf to
        // t3, listed counterclockwise.
        double[][] outline =
        [
            [0d, 0d], [tw, 0d], [tw, t3 - tf], [t2, t3 - tf], [t2, t3], [0d, t3],
        ];
        var pieces = new List<double[][]>
        {
            outline.Select(p => new[] { flipX ? t2 - p[0] : p[0], flipY ? t3 - p[1] : p[1] }).ToArray(),
        };
        return new Shape(pieces, "L", S(r, "MatProp"), null);
    }

    private static Shape ConcreteTee(cSapModel m, string prop)
    {
        var r = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetConcreteTee",
            new Dictionary<string, object> { ["Name"] = prop });
        if (r == null)
        {
            return null;
        }

        var t3 = D(r, "T3");
        var t2 = D(r, "T2");
        var tf = D(r, "Tf");
        var tw = Math.Max(D(r, "TwF"), D(r, "TwT"));
        if (!(t3 > 0d) || !(t2 > 0d) || !(tf > 0d) || !(tw > 0d) || tf >= t3 || tw >= t2)
        {
            return null;
        }

        // This centres the stem: with T2=400 and tw=100, web is 150 and the stem spans x 150 to
        // 250.
        var web = (t2 - tw) / 2d;
        var flipY = B(r, "MirrorAbout3");
        double[][] outline =
        [
            [web, 0d], [web + tw, 0d], [web + tw, t3 - tf], [t2, t3 - tf],
            [t2, t3], [0d, t3], [0d, t3 - tf], [web, t3 - tf],
        ];
        var pieces = new List<double[][]>
        {
            outline.Select(p => new[] { p[0], flipY ? t3 - p[1] : p[1] }).ToArray(),
        };
        return new Shape(pieces, "tee", S(r, "MatProp"), null);
    }

    private static Shape SectionDesigner(cSapModel m, string prop)
    {
        var section = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetSDSection",
            new Dictionary<string, object> { ["Name"] = prop });
        // SDShape is looked up by reflection; if the property is absent or throws, the section is
        // not read as Section Designer.
        var sdProperty = typeof(cPropFrame).GetProperty("SDShape");
        object sdShape = null;
        try
        {
            sdShape = sdProperty?.GetValue(m.PropFrame);
        }
        catch
        {
            // No Section Designer access in this API version.
        }

        if (section == null || sdProperty == null || sdShape == null)
        {
            return null;
        }

        // When there is no "ShapeName" entry, the first string array in the result is used as the
        // names.
        var shapeNames = section.TryGetValue("ShapeName", out var sn) && sn is string[] named
            ? named
            : section.Values.OfType<string[]>().FirstOrDefault();
        var shapeTypes = section.TryGetValue("MyType", out var st) && st is int[] typed ? typed : null;
        if (shapeNames == null || shapeNames.Length == 0)
        {
            return null;
        }

        var sdType = sdProperty.PropertyType;
        var pieces = new List<double[][]>();
        double? diameter = null;
        var circles = 0;
        for (var i = 0; i < shapeNames.Length; i++)
        {
            // A missing or short type array gives kind 0, which tries rectangle, then circle, then
            // polygon in turn.
            var kind = i < (shapeTypes?.Length ?? 0) ? shapeTypes[i] : 0;
            // Kinds of 300 and above are skipped and add no piece.
            if (kind >= 300)
            {
                continue;
            }

            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = prop,
                ["ShapeName"] = shapeNames[i],
            };

            if (kind == 0 || kind == 101)
            {
                var rect = FoundationModelReader.Call(sdShape, sdType, "GetSolidRect", args);
                if (rect != null && D(rect, "H") > 0d && D(rect, "W") > 0d)
                {
                    var h = D(rect, "H");
                    var w = D(rect, "W");
                    var xc = D(rect, "XCenter");
                    var yc = D(rect, "YCenter");
                    // Each corner is rotated about the centre. With w=2, h=4 and 90°, the corner
                    // (-1, -2) maps to (xc+2, yc-1).
                    var rot = D(rect, "Rotation") * Math.PI / 180d;
                    (double x, double y)[] corners =
                        [(-w / 2d, -h / 2d), (w / 2d, -h / 2d), (w / 2d, h / 2d), (-w / 2d, h / 2d)];
                    pieces.Add(corners.Select(p => new[]
                    {
                        xc + p.x * Math.Cos(rot) - p.y * Math.Sin(rot),
                        yc + p.x * Math.Sin(rot) + p.y * Math.Cos(rot),
                    }).ToArray());
                    // On success, continue stops a kind-0 shape from also being read as a circle
                    // or polygon. On failure, control falls through to the next reader.
                    continue;
                }
            }

            if (kind == 0 || kind == 102)
            {
                var circle = FoundationModelReader.Call(sdShape, sdType, "GetSolidCircle", args);
                if (circle != null && D(circle, "Diameter") > 0d)
                {
                    var dia = D(circle, "Diameter");
                    var xc = D(circle, "XCenter");
                    var yc = D(circle, "YCenter");
                    // When there are several circles, the diameter kept is the last one read.
                    diameter = dia;
                    circles++;
                    // The circle becomes 32 points, spaced π/16 (11.25°) apart.
                    pieces.Add(Enumerable.Range(0, 32).Select(k => new[]
                    {
                        xc + dia / 2d * Math.Cos(k * Math.PI / 16d),
                        yc + dia / 2d * Math.Sin(k * Math.PI / 16d),
                    }).ToArray());
                    continue;
                }
            }

            if (kind == 0 || kind == 201)
            {
                var polygon = FoundationModelReader.Call(sdShape, sdType, "GetPolygon", args);
                if (polygon != null
                    && polygon.TryGetValue("X", out var xv) && xv is double[] xs
                    && polygon.TryGetValue("Y", out var yv) && yv is double[] ys
                    && xs.Length >= 3)
                {
                    // X and Y are paired by index, up to the shorter of the two arrays.
                    pieces.Add(Enumerable.Range(0, Math.Min(xs.Length, ys.Length))
                        .Select(k => new[] { xs[k], ys[k] }).ToArray());
                }
            }
        }

        if (pieces.Count == 0)
        {
            return null;
        }

        // One piece together with one circle means that piece is the circle, so the shape is
        // returned with no pieces and carries only its diameter.
        if (pieces.Count == 1 && circles == 1)
        {
            return new Shape([], "circle", S(section, "MatProp"), diameter);
        }

        return new Shape(pieces, "sd", S(section, "MatProp"), null);
    }

    /// <summary>A section's outline pieces, its kind, its material and, for a circle, its diameter.</summary>
    public sealed record Shape(List<double[][]> Pieces, string Kind, string Material, double? Diameter);
}
