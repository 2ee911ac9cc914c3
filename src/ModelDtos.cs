/*
 * Plain data carriers for the bridge's JSON answers: each class is a bag of settable properties
 * with no behaviour. Strings start as "" and lists as empty, so a reader that fills nothing still
 * yields "" and [] instead of null. The nullable numbers are the fields meant to say "unknown":
 * the serializer options in HttpBridgeServer do not skip nulls, so they reach the client as JSON
 * null, which stays distinct from 0. Under WriteJson's camel-case policy, ModelOpen goes out as
 * "modelOpen", and so on.
 */
namespace EtabsWebBridge;

public sealed class HealthDto
{
    public bool ModelOpen { get; set; }
    /// <summary>
    /// The only nullable field of HealthDto, so an unset path serializes as null while Version,
    /// Units and Bridge fall back to "".
    /// </summary>
    public string? ModelPath { get; set; }
    public string Version { get; set; } = "";
    public string Units { get; set; } = "";
    public string Bridge { get; set; } = "";
}

public sealed class JointRefDto
{
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Story { get; set; } = "";
}

public sealed class MembersDto
{
    public string Units { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Members and Forces are independent lists. Nothing in the type ties a force row to an entry,
    /// so a client matches them by the Label, UniqueName and Story values both carry.
    /// </summary>
    public List<MemberEntryDto> Members { get; set; } = new();
    public List<MemberForceRowDto> Forces { get; set; } = new();
    /// <summary>
    /// One source string for the whole set. Each MemberForceRowDto also carries its own Source.
    /// </summary>
    public string ForcesSource { get; set; } = "";
    public List<string> Notes { get; set; } = new();
}

public sealed class FoundationModelDto
{
    public string Units { get; set; } = "";
    public List<FoundationJointDto> Joints { get; set; } = new();
    public List<FoundationWallDto> Walls { get; set; } = new();
    public List<FoundationPierDto> Piers { get; set; } = new();
    public List<FoundationSlabDto> Slabs { get; set; } = new();
    public List<GridLineDto> Grids { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>
///     A floor slab or opening near the foundation, with its outline points.
/// </summary>
public sealed class FoundationSlabDto
{
    public string Area { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string Property { get; set; } = "";
    public double? Thickness { get; set; }
    public bool Opening { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// Each point is a bare double[], which serializes as a nested JSON array. The type fixes no
    /// length per point, so consumers must not assume a count.
    /// </summary>
    public List<double[]> Points { get; set; } = new();
}

/// <summary>One grid line of the building plan, for the model view.</summary>
public sealed class GridLineDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A free string, not an enum. Nothing here limits which values arrive.
    /// </summary>
    public string Dir { get; set; } = "";
    public double Ordinate { get; set; }
}

public sealed class PierModelDto
{
    public string Units { get; set; } = "";
    /// <summary>
    /// Combo names as a flat list. PierForceRowDto.Combo is also a plain string, so matching the
    /// two is by exact text.
    /// </summary>
    public List<string> Combos { get; set; } = new();
    public List<PierSectionDto> Sections { get; set; } = new();
    public List<PierForceRowDto> Forces { get; set; } = new();
    public string ForcesSource { get; set; } = "";
    public List<PierPanelDto> Panels { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class ReactionRowDto
{
    public string Story { get; set; } = "";
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string OutputCase { get; set; } = "";
    public string CaseType { get; set; } = "";
    public string StepType { get; set; } = "";
    /// <summary>
    /// Held as a double rather than an int, so a fractional or large step value from the source
    /// passes through unchanged.
    /// </summary>
    public double StepNumber { get; set; }
    public double Fx { get; set; }
    public double Fy { get; set; }
    public double Fz { get; set; }
    public double Mx { get; set; }
    public double My { get; set; }
    public double Mz { get; set; }
}

public sealed class FrameSectionDto
{
    public string Name { get; set; } = "";
    public string Shape { get; set; } = "";
    public string Material { get; set; } = "";
    /// <summary>
    /// Dimensions by name ("depth", "width", ...), converted to feet.
    /// </summary>
    public Dictionary<string, double> DimensionsFt { get; set; } = new();
}

public sealed class MemberRefDto
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Story { get; set; } = "";
}

public sealed class MemberEntryDto
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Story { get; set; } = "";
    public MemberGeometryDto? Geometry { get; set; }
}

public sealed class MemberForceRowDto
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Story { get; set; } = "";
    public string Combo { get; set; } = "";
    public string StepType { get; set; } = "";
    public string Location { get; set; } = "";
    /// <summary>
    /// Null where the row is at a pier's top or bottom rather than at a station.
    /// </summary>
    public double? Station { get; set; }
    public string Source { get; set; } = "";
    public double P { get; set; }
    public double M2 { get; set; }
    public double M3 { get; set; }
}

/// <summary>
/// A pier's or column's section for the check, lengths in inches and strengths in psi; null where
/// it couldn't be read.
/// </summary>
public sealed class MemberGeometryDto
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string SectionName { get; set; } = "";
    /// <summary>
    /// B and H stay null when the section couldn't be read. A client should test for null before
    /// using them in the check.
    /// </summary>
    public double? B { get; set; }
    public double? H { get; set; }
    /// <summary>
    /// Plain bool defaulting to false, so an unread section reports no swap rather than unknown.
    /// </summary>
    public bool SwapAxes { get; set; }
    public double? Cover { get; set; }
    /// <summary>
    /// Bar counts are nullable ints. For example, Nb = 3, Nh = 4 serialize as 3 and 4, and unread
    /// counts serialize as null.
    /// </summary>
    public int? Nb { get; set; }
    public int? Nh { get; set; }
    public double? BarDiaMm { get; set; }
    public double? Fc { get; set; }
    public double? Fy { get; set; }
    public double? HeightFt { get; set; }
    public List<string> Notes { get; set; } = new();
}

public sealed class PierForceRowDto
{
    public string Pier { get; set; } = "";
    public string Story { get; set; } = "";
    public string Combo { get; set; } = "";
    public string StepType { get; set; } = "";
    public string Location { get; set; } = "";
    public double P { get; set; }
    public double V2 { get; set; }
    public double V3 { get; set; }
    public double T { get; set; }
    public double M2 { get; set; }
    public double M3 { get; set; }
}

public sealed class PierPanelDto
{
    public string Area { get; set; } = "";
    public string Label { get; set; } = "";
    public string Pier { get; set; } = "";
    public string Story { get; set; } = "";
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double ZMin { get; set; }
    public double ZMax { get; set; }
    public string Property { get; set; } = "";
    /// <summary>
    /// Nullable while the panel coordinates are not: a panel whose property has no readable
    /// thickness still keeps its position.
    /// </summary>
    public double? Thickness { get; set; }
}

public sealed class FoundationJointDto
{
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Story { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// The column standing on the joint; null where none does.
    /// </summary>
    public FoundationColumnDto? Column { get; set; }
}

public sealed class FoundationColumnDto
{
    public string UniqueName { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string PointI { get; set; } = "";
    public string PointJ { get; set; } = "";
    public string Section { get; set; } = "";
    public string Shape { get; set; } = "";
    public double? T3 { get; set; }
    public double? T2 { get; set; }
    /// <summary>
    /// Unlike T3 and T2, Angle is not nullable, so an unread angle shows as 0.
    /// </summary>
    public double Angle { get; set; }
}

public sealed class FoundationWallDto
{
    public string Area { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string Pier { get; set; } = "";
    public double? Thickness { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    /// <summary>
    /// Joint names as strings. The joint details themselves live once in FoundationModelDto.Joints.
    /// </summary>
    public List<string> Joints { get; set; } = new();
}

public sealed class FoundationPierDto
{
    public string Pier { get; set; } = "";
    public string Story { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// Width and Thickness are plain doubles here, unlike FoundationWallDto.Thickness. A missing
    /// value reads as 0, not null.
    /// </summary>
    public double Width { get; set; }
    public double Thickness { get; set; }
    public double AxisAngle { get; set; }
}
