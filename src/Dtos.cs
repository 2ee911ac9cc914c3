/*
 * Defines the plain property classes the bridge passes around. Top-level results for column
 * design, beam design, diaphragms and story results hold lists of row classes, and the
 * eccentricity classes carry a write request and its outcome. Every string property starts as an
 * empty string and every list as an empty list, so a newly made object has no null strings or
 * lists except where a type is marked nullable. Nullable numbers and flags keep a value that was
 * never set apart from zero or false. No class has behavior; all state is set from outside through
 * public setters.
 */
using System.Collections.Generic;

namespace EtabsWebBridge;

// Plain data contracts the bridge exchanges. Kept deliberately free of
// ETABS interop types so they serialize cleanly and stay version-stable.

public sealed class PierSectionDto
{
    public string Pier { get; set; } = "";
    public string Story { get; set; } = "";
    public string Material { get; set; } = "";
    public double Width { get; set; }
    public double Thickness { get; set; }
    public double WidthTop { get; set; }
    public double ThicknessTop { get; set; }
    public double CgX { get; set; }
    public double CgY { get; set; }
    public double ZBot { get; set; }
    public double ZTop { get; set; }
    public double AxisAngle { get; set; }
    /// <summary>
    /// Stays null unless assigned, whereas the non-nullable dimensions above read as 0 when never
    /// set, so a zero width and a missing width look the same but a missing Fc does not.
    /// </summary>
    public double? Fc { get; set; }
    public int NumAreas { get; set; }
    public int NumLines { get; set; }
    /// <summary>
    /// Three states: null when never set, otherwise true or false.
    /// </summary>
    public bool? Planar { get; set; }
}

/// <summary>
/// Stories and Columns are separate flat lists, and each row names its story as a string in
/// ColumnDesignRowDto.Story rather than holding a reference, so matching a row to its story means
/// comparing names.
/// </summary>
public sealed class ColumnDesignDto
{
    public string Units { get; set; } = "";
    public string Code { get; set; } = "";
    public List<ColumnDesignStoryDto> Stories { get; set; } = new();
    public List<ColumnDesignRowDto> Columns { get; set; } = new();
    public List<GridLineDto> Grids { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class ColumnDesignStoryDto
{
    public string Name { get; set; } = "";
    public double Height { get; set; }
    public double Elevation { get; set; }
}

public sealed class ColumnDesignRowDto
{
    public string Story { get; set; } = "";
    public string Label { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public string Section { get; set; } = "";
    public string Shape { get; set; } = "";
    public double? T3 { get; set; }   // overall depth
    public double? T2 { get; set; }   // overall width
    /// <summary>
    /// Unlike the other lists in this file it has no initializer, so it stays null until assigned.
    /// Each element is a jagged array of doubles.
    /// </summary>
    public List<double[][]>? Pieces { get; set; }
    public double? Diameter { get; set; }
    public double? Fc { get; set; }
    public double? As { get; set; }     // design steel area
    public double? Ratio { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Angle { get; set; }
    public string Combo { get; set; } = "";
    /// <summary>
    /// A plain bool, so a row that was never marked reads as false.
    /// </summary>
    public bool Designed { get; set; }
    public string Warnings { get; set; } = "";
    public string Errors { get; set; } = "";
}

public sealed class ErrorDto
{
    public string Error { get; set; } = "";
}

public sealed class BeamFrameDto
{
    public string UniqueName { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string PointI { get; set; } = "";
    public string PointJ { get; set; } = "";
    public double Xi { get; set; }
    public double Yi { get; set; }
    public double Zi { get; set; }
    public double Xj { get; set; }
    public double Yj { get; set; }
    public double Zj { get; set; }
    public string Section { get; set; } = "";
    public string Shape { get; set; } = "";
    public string FramingType { get; set; } = "";
    public double? H { get; set; }
    public double? B { get; set; }
    /// <summary>
    /// Starts empty; the station rows carry no reference back to their frame, so ownership comes
    /// only from which frame's list holds them.
    /// </summary>
    public List<BeamStationDto> Stations { get; set; } = new();
    public double? Fc { get; set; }
    public double? Fy { get; set; }    // longitudinal rebar
    public double? Fyt { get; set; }
    public double? CoverTop { get; set; }
    public double? CoverBot { get; set; }
    public double? VgI { get; set; }
    public double? VgJ { get; set; }
    public double? Pu { get; set; }
    /// <summary>
    /// Stays an empty string when Pu is null, so an empty combo name and a null Pu appear together
    /// unless both are set.
    /// </summary>
    public string PuCombo { get; set; } = "";
    public List<BeamForceDto> Forces { get; set; } = new();
    public string Warnings { get; set; } = "";
    public string Errors { get; set; } = "";
}

public sealed class BeamStationDto
{
    public double Location { get; set; }
    public double TopArea { get; set; }
    public double BotArea { get; set; }
    public double VArea { get; set; }
    public double TlArea { get; set; }
    public double TtArea { get; set; }
    public string TopCombo { get; set; } = "";
    public string BotCombo { get; set; } = "";
    public string VCombo { get; set; } = "";
    public string TlCombo { get; set; } = "";
    public string TtCombo { get; set; } = "";
}

/// <summary>
/// Columns starts empty, so a joint with no column entries serializes as an empty list rather than
/// null.
/// </summary>
public sealed class BeamJointDto
{
    public string UniqueName { get; set; } = "";
    public string Label { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public List<BeamColumnDto> Columns { get; set; } = new();
}

public sealed class BeamColumnDto
{
    public string UniqueName { get; set; } = "";
    public string Label { get; set; } = "";
    public string Story { get; set; } = "";
    public string Section { get; set; } = "";
    public string Shape { get; set; } = "";
    public double? T3 { get; set; }
    public double? T2 { get; set; }
    public double? Diameter { get; set; }  // circular column section diameter
    /// <summary>
    /// Unlike ColumnDesignRowDto.Angle this is not nullable, so an unset angle reads as 0.
    /// </summary>
    public double Angle { get; set; }
    public bool Below { get; set; }
}

public sealed class BeamForceDto
{
    public double Location { get; set; }
    public double M3Max { get; set; }
    public double M3Min { get; set; }
    public double V2Max { get; set; }
    public double V2Min { get; set; }
    public double TMax { get; set; }
    public double TMin { get; set; }
}

public sealed class StoryUnitsDto
{
    public string Length { get; set; } = "";
    public string Force { get; set; } = "";
}

public sealed class StoryTableDto
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Fields and Units start as the shared empty string array rather than null.
    /// </summary>
    public string[] Fields { get; set; } = System.Array.Empty<string>();
    public string[] Units { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// Holds one string array per row; nothing here checks that a row's length matches Fields or
    /// Units.
    /// </summary>
    public List<string[]> Rows { get; set; } = new();
}

public sealed class EccentricityOverrideDto
{
    public string Story { get; set; } = "";
    public string Diaphragm { get; set; } = "";
    /// <summary>
    /// Not nullable, so an override that was never given a value carries 0.
    /// </summary>
    public double Eccentricity { get; set; }
}

public sealed class EccentricityWriteDto
{
    public string Length { get; set; } = "";
    /// <summary>
    /// Starts empty, so a request with no loads is a valid object with nothing in Loads.
    /// </summary>
    public List<EccentricityLoadDto> Loads { get; set; } = new();
}

public sealed class EccentricityWrittenDto
{
    public string Name { get; set; } = "";
    public double? Ratio { get; set; }
    /// <summary>
    /// Both counts default to 0. Comparing OverridesAsked with OverridesWritten for one load shows
    /// how many of its overrides were not written, for example 3 asked and 2 written leaves 1.
    /// </summary>
    public int OverridesAsked { get; set; }
    public int OverridesWritten { get; set; }
    public string How { get; set; } = "";
}

/// <summary>
/// The beams asked for, the joints at their ends and the combos their forces came from.
/// </summary>
public sealed class BeamDesignDto
{
    public string Units { get; set; } = "";
    public string Code { get; set; } = "";
    public string Gravity { get; set; } = "";
    public List<string> StrengthCombos { get; set; } = new();
    public List<BeamFrameDto> Frames { get; set; } = new();
    public List<BeamJointDto> Joints { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class DiaphragmsDto
{
    /// <summary>
    /// Starts as a new StoryUnitsDto whose Length and Force are empty strings, so Units itself is
    /// not null.
    /// </summary>
    public StoryUnitsDto Units { get; set; } = new();
    /// <summary>
    /// Top first, the base left out.
    /// </summary>
    public List<string> Stories { get; set; } = new();
    public List<DiaphragmDto> Diaphragms { get; set; } = new();
    public List<string> Tables { get; set; } = new();
    public List<LateralLoadDto> Loads { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// One diaphragm on one story, with the plan extent of its points.
/// </summary>
public sealed class DiaphragmDto
{
    public string Story { get; set; } = "";
    public string Name { get; set; } = "";
    public double XMin { get; set; }
    public double YMin { get; set; }
    public double XMax { get; set; }
    public double YMax { get; set; }
    public int Points { get; set; }
    /// <summary>
    /// Null when the diaphragm's definition couldn't be read.
    /// </summary>
    public bool? SemiRigid { get; set; }
}

/// <summary>
/// A seismic load pattern or response spectrum case, with its eccentricity.
/// </summary>
public sealed class LateralLoadDto
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Code { get; set; } = "";
    public double? Ratio { get; set; }
    public string Dir { get; set; } = "";
    /// <summary>
    /// Null when never set, so absence stays distinct from false.
    /// </summary>
    public bool? Eccentric { get; set; }
    public List<EccentricityOverrideDto> Overrides { get; set; } = new();
}

/// <summary>
/// One load to write: its ratio (null leaves the ratio as it is) and its diaphragm overrides.
/// </summary>
public sealed class EccentricityLoadDto
{
    public string Name { get; set; } = "";
    /// <summary>
    /// "seismic" for a load pattern, "spectrum" for a response spectrum case.
    /// </summary>
    public string Kind { get; set; } = "";
    public double? Ratio { get; set; }
    /// <summary>
    /// Declared nullable but starts as an empty list, so it is null only when set to null
    /// explicitly. Code that reads it has to handle both null and empty.
    /// </summary>
    public List<EccentricityOverrideDto>? Overrides { get; set; } = new();
}

public sealed class EccentricityResultDto
{
    /// <summary>
    /// Defaults to false, and Written and Notes start empty, so a new result reads as not cancelled
    /// with nothing written.
    /// </summary>
    public bool Cancelled { get; set; }
    public List<EccentricityWrittenDto> Written { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class StoryResultsDto
{
    /// <summary>
    /// Starts as a new StoryUnitsDto with empty Length and Force, never null on a new object.
    /// </summary>
    public StoryUnitsDto Units { get; set; } = new();
    public List<StoryTableDto> Tables { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}
