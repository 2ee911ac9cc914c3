namespace EtabsWebBridge;

public sealed class HealthDto
{
    /// <summary>
    /// Serialized as "modelOpen". Every property name here reaches the page in camelCase.
    /// </summary>
    public bool ModelOpen { get; set; }
    /// <summary>
    /// Null is allowed, so the page must handle a missing path as well as a present one.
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
    public List<MemberEntryDto> Members { get; set; } = new();
    public List<MemberForceRowDto> Forces { get; set; } = new();
    /// <summary>
    /// A plain string naming where the forces came from, sent alongside the rows so the page can
    /// label them.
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
    /// <summary>
    /// Null means no thickness was given for this slab.
    /// </summary>
    public double? Thickness { get; set; }
    /// <summary>
    /// When true, the outline marks an opening rather than a slab.
    /// </summary>
    public bool Opening { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// Each point is a coordinate array in the model units given by the parent DTO's Units.
    /// </summary>
    public List<double[]> Points { get; set; } = new();
}

/// <summary>One grid line of the building plan, for the model view.</summary>
public sealed class GridLineDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Dir is free text and is sent to the page as it stands.
    /// </summary>
    public string Dir { get; set; } = "";
    /// <summary>
    /// The grid line's position along the axis, in the model units of the parent DTO.
    /// </summary>
    public double Ordinate { get; set; }
}

public sealed class PierModelDto
{
    public string Units { get; set; } = "";
    public List<string> Combos { get; set; } = new();
    public List<PierSectionDto> Sections { get; set; } = new();
    public List<PierForceRowDto> Forces { get; set; } = new();
    /// <summary>
    /// Describes which forces fill the Forces list, like MembersDto.ForcesSource.
    /// </summary>
    public string ForcesSource { get; set; } = "";
    public List<PierPanelDto> Panels { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}
