using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The route of BeamDesignReader.</summary>
public class BeamDesignTests
{
    [Fact]
    public void SelectedBeamWithStationsSectionJointsAndGravityShears()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/beam-design?gravity=DEAD").Body;
        // The selection holds F2 (no design results), F1 (a column) and the beam F6.
        Assert.Contains("\"frames\":[{\"uniqueName\":\"F6\",\"label\":\"B6\"", body);
        Assert.Contains("1 column(s) among the frames left out", body);
        Assert.Contains("1 selected frame(s) with no concrete beam design results", body);
        // The design section RB, not F6's analysis section R.
        Assert.Contains("\"section\":\"RB\",\"shape\":\"rectangle\",\"framingType\":\"Sway Intermediate\",\"h\":19.685", body);
        Assert.Contains("\"stations\":[{\"location\":0,\"topArea\":1.24", body);
        Assert.Contains("\"coverTop\":1.9685", body);
        // Vg from DEAD at each end: 40 kN and 30 kN.
        Assert.Contains("\"vgI\":8.9923", body);
        Assert.Contains("\"vgJ\":6.7442", body);
        Assert.Contains("\"columns\":[{\"uniqueName\":\"F1\"", body);
        Assert.Contains("\"columns\":[{\"uniqueName\":\"F4\"", body);
    }

    [Fact]
    public void TheCodeSelectsItsFramingTypeOverwrite()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/beam-design?frames=F6").Body;
        Assert.Contains("\"code\":\"ACI 318-14\"", body);
        // Item 1 of the ACI 318-14 overwrites is 2.
        Assert.Contains("\"framingType\":\"Sway Intermediate\"", body);
    }

    [Fact]
    public void NamedFramesWithoutGravityTakeTheStrengthCombosByStation()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/beam-design?frames=F6").Body;
        Assert.Contains("\"gravity\":\"\",\"strengthCombos\":[\"S1\"]", body);
        Assert.Contains("\"vgI\":null,\"vgJ\":null,\"pu\":0.6744", body);
        Assert.Contains("\"forces\":[{\"location\":0,\"m3Max\":-59.00", body);
        Assert.Contains("\"m3Max\":-51.629", body);
    }

    [Fact]
    public void OnlyOneOrTrueReadsEveryFrame()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/beam-design?all=1").Body;
        Assert.Contains("\"uniqueName\":\"F6\"", body);
        Assert.DoesNotContain("column(s) among the frames left out", body);
        Assert.Contains("1 frame(s) with no concrete beam design results", body);
        // "yes" leaves all off: the selection is read.
        Assert.Contains("1 selected frame(s)", bridge.Get("api/beam-design?all=yes").Body);
    }
}
