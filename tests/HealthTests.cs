/*
 * Checks that api/health answers 200 with the model open, the model's file name, its present units
 * and a version string.
 */
using System.Net;
using Xunit;

namespace EtabsWebBridge.Tests;

public class HealthTests
{
    [Fact]
    public void HealthAnswersWithTheModelsFileAndUnits()
    {
        using var bridge = new Bridge();
        var (status, body) = bridge.Get("api/health");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("\"modelOpen\":true", body);
        Assert.Contains("Test.EDB", body);
        Assert.Contains("\"units\":\"kN_m_C\"", body);
        Assert.Contains("\"version\":\"22.0.0\"", body);
    }
}
