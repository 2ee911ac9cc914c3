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
        // F3 has no row in the table; the steel column F5 and the beam F2 aren't concrete columns.
        Assert.Contains("No design results from ETABS for 4 column(s): C7 at L1 (SD1), C8 at L1 (SD2), C9 at L1 (X), C3 at L1 (R)", body);
        Assert.DoesNotContain("\"uniqueName\":\"F5\"", body);
        Assert.DoesNotContain("\"uniqueName\":\"F2\"", body);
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
