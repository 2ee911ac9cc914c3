/*
 * Finds a drawable outline for a named frame section by trying three readers in turn: concrete L,
 * concrete Tee, then Section Designer. The first one that returns a shape wins. Every reader goes
 * through FoundationModelReader.Call with argument dictionaries and reads the results through the
 * D, B and S helpers. Each outline is a list of polygons given as [x, y] pairs. Only the Section
 * Designer path reports a reason when it fails, and Read fills in a generic reason if none was
 * given.
 */
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// The cross-section of a frame's prop, read off the ETABS model: the regions Section Designer
/// reads its shapes off (rectangle / circle / polygon), or the outline of a concrete L or Tee.
/// </summary>
internal static class SectionShapes
{
  private const int SdRect = 101;
  private const int SdCircle = 102;
  private const int SdPoly = 201;
  private const int SdTee = 300;

  /// <summary>
  /// Pieces holds one polygon per region. Diameter is set only for the "circle" kind, whose Pieces
  /// is empty.
  /// </summary>
  public sealed record Shape(List<double[][]> Pieces, string Kind, string Material, double? Diameter);

  public static Shape? Read(cSapModel sapModel, string prop) => Read(sapModel, prop, out _);

  public static Shape? Read(cSapModel sapModel, string prop, out string why)
  {
    why = "";
    var shape = ConcreteL(sapModel, prop) ?? ConcreteTee(sapModel, prop) ?? SectionDesigner(sapModel, prop, out why);
    // The fallback keeps the out reason non-empty whenever null is returned.
    if (shape is null && why == "") why = "not a rectangle, circle, concrete L or Tee, nor a Section Designer section";
    return shape;
  }

  /// <summary>
  /// A missing or non-double value reads as 0, so the positivity checks below reject it.
  /// </summary>
  private static double D(Dictionary<string, object?> r, string k) =>
    r.TryGetValue(k, out var v) && v is double d ? d : 0;

  private static bool B(Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is bool b && b;

  private static string S(Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is string s ? s : "";

  private static Shape? ConcreteL(cSapModel m, string prop)
  {
    var r = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetConcreteL", new() { ["Name"] = prop });
    if (r is null) return null;
    // The web thickness is the larger of the two web readings.
    var (h, bf, tf, tw) = (D(r, "T3"), D(r, "T2"), D(r, "Tf"), Math.Max(D(r, "TwC"), D(r, "TwT")));
    // The shape is rejected unless the flange is thinner than the depth and the web narrower than
    // the flange. Otherwise the outline would fold over itself.
    if (!(h > 0 && bf > 0 && tf > 0 && tw > 0 && tf < h && tw < bf)) return null;
    bool flipX = B(r, "MirrorAbout2"), flipY = B(r, "MirrorAbout3");
    double[][] pts =
    [
      [0, 0], [bf, 0], [bf, tf], [tw, tf], [tw, h], [0, h]
    ];
    // Example: bf=400, tw=150, h=600, tf=120 gives the flange along y 0..120 across the full width
    // and the web along x 0..150. MirrorAbout2 maps x to 400−x.
    return new Shape([[.. pts.Select(p => new[] { flipX ? bf - p[0] : p[0], flipY ? h - p[1] : p[1] })]], "L", S(r, "MatProp"), null);
  }

  private static Shape? ConcreteTee(cSapModel m, string prop)
  {
    var r = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetConcreteTee", new() { ["Name"] = prop });
    if (r is null) return null;
    var (h, bf, tf, tw) = (D(r, "T3"), D(r, "T2"), D(r, "Tf"), Math.Max(D(r, "TwF"), D(r, "TwT")));
    if (!(h > 0 && bf > 0 && tf > 0 && tw > 0 && tf < h && tw < bf)) return null;
    // Centres the stem. With bf=1000 and tw=300, x0=350, so the stem runs from x 350 to 650.
    double x0 = (bf - tw) / 2;
    bool flipY = B(r, "MirrorAbout3");
    // The flange spans the full width, at the top, and the stem hangs below it.
    double[][] pts =
    [
      [x0, 0], [x0 + tw, 0], [x0 + tw, h - tf], [bf, h - tf], [bf, h], [0, h], [0, h - tf], [x0, h - tf]
    ];
    // Only y is mirrored, because the outline is symmetric in x.
    return new Shape([[.. pts.Select(p => new[] { p[0], flipY ? h - p[1] : p[1] })]], "tee", S(r, "MatProp"), null);
  }

  /// <summary>The same L / Tee, from a Section Designer shape: corners about its own centre, turned.</summary>
  private static double[][]? SdConcreteShape(object shapes, Type api, Dictionary<string, object?> args)
  {
    double[][]? corners = null;
    // The Tee is read only when no L is returned, so an L always takes precedence.
    var l = FoundationModelReader.Call(shapes, api, "GetConcreteL", args);
    var t = l is null ? FoundationModelReader.Call(shapes, api, "GetConcreteTee", args) : null;
    if (l is not null)
    {
      var (h, bf, tf, tw) = (D(l, "H"), D(l, "Bf"), D(l, "Tf"), D(l, "Tw"));
      if (!(h > 0 && bf > 0 && tf > 0 && tw > 0 && tf < h && tw < bf)) return null;
      bool fx = B(l, "MirrorAbout2"), fy = B(l, "MirrorAbout3");
      corners = [.. new double[][] { [0, 0], [bf, 0], [bf, tf], [tw, tf], [tw, h], [0, h] }.Select(p => new[] { fx ? bf - p[0] : p[0], fy ? h - p[1] : p[1] })];
    }
    else if (t is not null)
    {
      var (h, bf, tf, tw) = (D(t, "H"), D(t, "Bf"), D(t, "Tf"), D(t, "Tw"));
      if (!(h > 0 && bf > 0 && tf > 0 && tw > 0 && tf < h && tw < bf)) return null;
      double x0 = (bf - tw) / 2;
      bool fy = B(t, "MirrorAbout3");
      corners = [.. new double[][] { [x0, 0], [x0 + tw, 0], [x0 + tw, h - tf], [bf, h - tf], [bf, h], [0, h], [0, h - tf], [x0, h - tf] }.Select(p => new[] { p[0], fy ? h - p[1] : p[1] })];
    }
    // c is whichever reply produced the corners, and it supplies the placement fields.
    var c = l ?? t;
    if (corners is null || c is null) return null;

    // Rotate each corner about the middle of the outline, then place it at the shape's centre.
    double cx = (corners.Min(p => p[0]) + corners.Max(p => p[0])) / 2, cy = (corners.Min(p => p[1]) + corners.Max(p => p[1])) / 2;
    double rot = D(c, "Rotation") * Math.PI / 180;
    double xc = D(c, "XCenter"), yc = D(c, "YCenter");
    return [.. corners.Select(p =>
    {
      double dx = p[0] - cx, dy = p[1] - cy;
      // This is a counter-clockwise turn by the angle in degrees. At 90°, (dx, dy) becomes (−dy,
      // dx) before being offset to (XCenter, YCenter).
      return new[] { xc + dx * Math.Cos(rot) - dy * Math.Sin(rot), yc + dx * Math.Sin(rot) + dy * Math.Cos(rot) };
    })];
  }

  private static string PropType(cSapModel m, string prop)
  {
    try
    {
      eFramePropType t = eFramePropType.Rectangular;
      // The type is passed by ref and filled in when the call returns 0. Any other code, or an
      // exception, gives the same fallback text.
      return m.PropFrame.GetTypeOAPI(prop, ref t) == 0 ? $"ETABS calls it {t}" : "its type couldn't be read";
    }
    catch { return "its type couldn't be read"; }
  }

  private static Shape? SectionDesigner(cSapModel m, string prop, out string why)
  {
    why = "";
    // GetSDSection is checked before the SDShape property, so a section that is not a Section
    // Designer section is reported as that even on an API without shapes.
    var general = FoundationModelReader.Call(m.PropFrame, typeof(cPropFrame), "GetSDSection", new() { ["Name"] = prop });

    // The Section Designer read is reflection over an API that may not carry it, and the designer's
    // shapes may not all read as a rectangle, a circle or a polygon. The section then exists and
    // has a size, but draws nothing — which is what a member with no drawing is.
    var shapes = typeof(cPropFrame).GetProperty("SDShape");
    object? instance = null;
    try { instance = shapes?.GetValue(m.PropFrame); } catch { /* the designer shapes aren't in this build */ }
    if (general is null)
    {
      why = "PropFrame.GetSDSection gave nothing for it — not a Section Designer section (" + PropType(m, prop) + ")";
      return null;
    }
    if (shapes is null || instance is null)
    {
      why = "this ETABS's API has no Section Designer shapes (PropFrame.SDShape)";
      return null;
    }

    // When no ShapeName key is present, the first string-array value in the reply is used as the
    // shape names.
    string[]? names = general.TryGetValue("ShapeName", out var sn) && sn is string[] n
                        ? n
                        : general.Values.OfType<string[]>().FirstOrDefault();
    int[]? types = general.TryGetValue("MyType", out var mt) && mt is int[] ti ? ti : null;
    if (names is null || names.Length == 0)
    {
      why = "Section Designer lists no shapes in it";
      return null;
    }
    var api = shapes.PropertyType;
    List<double[][]> pieces = [];
    double? diameter = null;
    int roundPieces = 0;
    for (int i = 0; i < names.Length; i++)
    {
      // Without a type code, the type counts as 0, which lets each reader below be tried in turn
      // until one returns a usable region.
      int type = i < (types?.Length ?? 0) ? types![i] : 0;
      var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["Name"] = prop, ["ShapeName"] = names[i] };
      // The pattern test binds before &&, so the rectangle reader is called only for type 0 or
      // SdRect. A rectangle with zero height or width falls through to the next reader.
      if (type is 0 or SdRect && FoundationModelReader.Call(instance, api, "GetSolidRect", args) is { } rect && D(rect, "H") > 0 && D(rect, "W") > 0)
      {
        double hh = D(rect, "H"), ww = D(rect, "W");
        double xc = D(rect, "XCenter"), yc = D(rect, "YCenter");
        double rot = D(rect, "Rotation") * Math.PI / 180;
        // The corners around the centre, then turned — about the centre, which is where ETABS puts it.
        pieces.Add([.. new (double X, double Y)[] { (-ww / 2, -hh / 2), (ww / 2, -hh / 2), (ww / 2, hh / 2), (-ww / 2, hh / 2) }
                      .Select(p => new[] { xc + p.X * Math.Cos(rot) - p.Y * Math.Sin(rot), yc + p.X * Math.Sin(rot) + p.Y * Math.Cos(rot) })]);
      }
      else if (type is 0 or SdCircle && FoundationModelReader.Call(instance, api, "GetSolidCircle", args) is { } circle && D(circle, "Diameter") > 0)
      {
        // A circle section: its outline is the disc itself, drawn as its diameter.
        double dia = D(circle, "Diameter"), xc = D(circle, "XCenter"), yc = D(circle, "YCenter");
        // If several circles are read, the last one's diameter is kept.
        diameter = dia;
        roundPieces++;
        // Approximates the disc with 32 points spaced π/16 (11.25°) apart.
        pieces.Add([.. Enumerable.Range(0, 32).Select(k => new[] { xc + dia / 2 * Math.Cos(k * Math.PI / 16), yc + dia / 2 * Math.Sin(k * Math.PI / 16) })]);
      }
      else if (type is 0 or SdPoly && FoundationModelReader.Call(instance, api, "GetPolygon", args) is { } poly &&
               poly.TryGetValue("X", out var xs) && xs is double[] px && poly.TryGetValue("Y", out var ys) && ys is double[] py && px.Length >= 3)
        pieces.Add([.. Enumerable.Range(0, Math.Min(px.Length, py.Length)).Select(k => new[] { px[k], py[k] })]);
      // An L or a T that Section Designer has built itself, not taken off a library section: codes
      // from SdTee up reach this reader alone.
      else if (type is not (SdRect or SdCircle or SdPoly) &&
               SdConcreteShape(instance, api, args) is { } cs)
        pieces.Add(cs);
    }
    if (pieces.Count == 0)
    {
      var kinds = names.Select((nm, i) => $"{nm} ({(i < (types?.Length ?? 0) ? types![i] : 0)})");
      // Lists at most 12 shapes, each as its name followed by its type code.
      why = "none of its shapes reads as a solid rectangle, circle, polygon, concrete L or Tee — it holds " + string.Join(", ", kinds.Take(12));
      return null;
    }
    // A round column is one circle in Section Designer: draw it as the round it is, by its size.
    if (pieces.Count == 1 && roundPieces == 1) return new Shape([], "circle", S(general, "MatProp"), diameter);
    return new Shape(pieces, "sd", S(general, "MatProp"), null);
  }
}
