using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The route of FoundationModelReader.</summary>
public class FoundationTests
{
    [Fact]
    public void FoundationModelListsBaseJointsWithColumnsWallsAndGrids()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/foundation-model").Body;
        // Restrained joints only: 9 has no restraint.
        Assert.Contains("\"uniqueName\":\"7\"", body);
        Assert.Contains("\"uniqueName\":\"a0\"", body);
        Assert.DoesNotContain("\"uniqueName\":\"9\"", body);
        // Sizes of the rectangle and circle columns, in inches.
        Assert.Contains("\"column\":{\"uniqueName\":\"F1\",\"label\":\"C1\",\"story\":\"L1\",\"pointI\":\"7\",\"pointJ\":\"c1\",\"section\":\"R\",\"shape\":\"rectangle\",\"t3\":23.622", body);
        Assert.Contains("\"shape\":\"circle\",\"t3\":19.685", body);
        // Joint 8's vertical beam is passed over for the column above it.
        Assert.Contains("\"column\":{\"uniqueName\":\"F4\"", body);
        Assert.DoesNotContain("\"uniqueName\":\"F2\"", body);
        Assert.Contains("\"walls\":[{\"area\":\"A1\",\"label\":\"A1\",\"story\":\"L1\",\"pier\":\"P1\",\"thickness\":9.842", body);
        Assert.Contains("\"piers\":[{\"pier\":\"P1\"", body);
        Assert.Contains("\"grids\":[{\"id\":\"A\",\"dir\":\"x\",\"ordinate\":0},{\"id\":\"B\",\"dir\":\"x\",\"ordinate\":236.22", body);
        Assert.Contains("Grid system R is rotated 30", body);
    }

    [Fact]
    public void AnOpeningInTheMatHasNoPropertyOrThickness()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/foundation-model").Body;
        Assert.Contains("\"area\":\"M1\",\"label\":\"M1\",\"story\":\"Base\",\"property\":\"MAT\",\"thickness\":39.37", body);
        // H1's property "None" is not read for an opening.
        Assert.Contains("\"area\":\"H1\",\"label\":\"H1\",\"story\":\"Base\",\"property\":\"\",\"thickness\":null,\"opening\":true", body);
        Assert.Contains("1 slab area(s) and 1 opening(s) at the base level", body);
        Assert.DoesNotContain("whose thickness couldn\\u0027t be read", body);
    }
}
