using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The route of ColumnDesignReader, through ColumnDesignTable and DesignForces.</summary>
public class ColumnDesignTests
{
    [Fact]
    public void ConcreteColumnsWithShapesStoriesAndTheSteelOfTheSummaryTable()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/column-design").Body;
        Assert.Contains("\"stories\":[{\"name\":\"L1\",\"height\":118.11", body);
        // 2000 mm² of the table in in².
        Assert.Contains("\"uniqueName\":\"F1\",\"section\":\"R\",\"shape\":\"rectangle\",\"t3\":23.622", body);
        Assert.Contains("\"as\":3.1000", body);
        // A checked circular column: its diameter, no steel to design.
        Assert.Contains("\"uniqueName\":\"F4\",\"section\":\"O\",\"shape\":\"circle\",\"t3\":null,\"t2\":null,\"pieces\":null,\"diameter\":19.685", body);
        Assert.Contains("\"as\":null,\"ratio\":null,\"x\":393.7", body);
        // The steel column F5 and the beam F2 aren't concrete columns.
        Assert.Contains("No design results from ETABS for 4 column(s): C7 at L1 (SD1), C8 at L1 (SD2), C9 at L1 (X), C10 at L1 (SD3) ", body);
        Assert.DoesNotContain("\"uniqueName\":\"F5\"", body);
        Assert.DoesNotContain("\"uniqueName\":\"F2\"", body);
    }

    [Fact]
    public void DesignResultsGiveTheCodeTheGoverningStationAndTheWarnings()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/column-design").Body;
        Assert.Contains("\"code\":\"ACI 318-14\"", body);
        // F3's larger area (0.0025 m²) governs: its combo, the largest ratio; "No Message" is dropped.
        Assert.Contains("\"as\":3.875", body);
        Assert.Contains("\"ratio\":0.75,\"x\":null,\"y\":null,\"angle\":0,\"combo\":\"S1\",\"designed\":true,\"warnings\":\"Slender\"", body);
        Assert.Contains("The steel of 2 column(s) is read from", body);
    }

    [Fact]
    public void ConcreteLIsOneOutlinePiece()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/column-design").Body;
        // A 0.5 m flange 0.2 m thick along the bottom, a 0.25 m web up the left side, 0.6 m deep.
        Assert.Matches(@"""section"":""LC"",""shape"":""L"",""t3"":null,""t2"":null,""pieces"":\[\[\[0,0\],\[19.68\d*,0\],\[19.68\d*,7.87\d*\],\[9.84\d*,7.87\d*\],\[9.84\d*,23.622\],\[0,23.622\]\]\]", body);
    }

    [Fact]
    public void SectionDesignerRectanglesArePiecesAndALoneCircleIsACircle()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/column-design").Body;
        Assert.Contains("\"section\":\"SD1\",\"shape\":\"sd\",\"t3\":null,\"t2\":null,\"pieces\":[[[0,0],[7.87", body);
        Assert.Contains("[23.622,0],[23.622,7.87", body);
        Assert.Contains("\"section\":\"SD2\",\"shape\":\"circle\",\"t3\":null,\"t2\":null,\"pieces\":null,\"diameter\":17.7165", body);
        Assert.Contains("The shape of section X couldn\\u0027t be read: PropFrame.GetSDSection gave nothing for it", body);
    }

    [Fact]
    public void SectionDesignerPolygonAndLArePiecesAndTheFoundationSizesThePolygon()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/column-design").Body;
        // A triangle 0.6 m along X and 0.5 m up Y, then an L mirrored both ways with its corner at (0.6, 0.5).
        Assert.Matches(@"""section"":""SD3"",""shape"":""sd"",""t3"":null,""t2"":null,""pieces"":\[\[\[0,0\],\[23.622,0\],\[0,19.68\d*\]\],\[\[23.622,19.68\d*\],\[11.811,19.68\d*\],\[11.811,15.74\d*\]", body);
        // The foundation reads the polygon, not the L: 0.5 m along Y as t3, 0.6 m along X as t2.
        body = bridge.Get("api/foundation-model").Body;
        Assert.Matches(@"""section"":""SD3"",""shape"":""sd"",""t3"":19.68\d*,""t2"":23.62\d*", body);
    }

    [Fact]
    public void DesignForcesComeFromTheTableInItsOwnUnits()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/members?kind=column&forces=design").Body;
        Assert.Contains("\"forces\":[{\"kind\":\"column\",\"label\":\"C1\",\"uniqueName\":\"F1\",\"story\":\"L1\",\"combo\":\"S1\",\"stepType\":\"\",\"location\":\"0\",\"station\":0,\"source\":\"design\",\"p\":-22.4809", body);
        Assert.Contains("\"m2\":7.3756", body);
        Assert.Contains("\"forcesSource\":\"design\"", body);
        // The pier design table is absent: the analysis forces stand in.
        body = bridge.Get("api/members?kind=pier&forces=design&cases=S1").Body;
        Assert.Contains("\"forcesSource\":\"analysis\"", body);
    }
}
