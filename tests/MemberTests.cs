/*
 * Covers the member routes: the selected member, member lists by kind, geometry and forces for one
 * member, and the pier model. Results come back in US units (inches, psi, kip, kip-ft) and are
 * checked by leading digits. Cases default to strength combinations unless a cases query narrows
 * them, and kind and name are required where a member is addressed.
 */
using System.Net;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The routes of MemberDataReader.</summary>
public class MemberTests
{
    [Fact]
    public void SelectedMemberSkipsTheBeamForTheColumn()
    {
        using var bridge = new Bridge();
        // The whole body is compared, so the answer names only the column and no other field.
        Assert.Equal("{\"kind\":\"column\",\"label\":\"C1\",\"uniqueName\":\"F1\",\"story\":\"L1\"}", bridge.Get("api/selected-member").Body);
    }

    [Fact]
    public void ColumnsAreTheColumnFramesWithForcesOfTheStrengthCombos()
    {
        using var bridge = new Bridge();
        // No cases are given, so the default strength combos apply: S1 is included and DEAD is
        // not.
        var body = bridge.Get("api/members?kind=column").Body;
        Assert.Contains("\"uniqueName\":\"F1\"", body);
        Assert.Contains("\"uniqueName\":\"F3\"", body);
        Assert.DoesNotContain("\"uniqueName\":\"F2\"", body);
        Assert.Contains("\"combo\":\"S1\"", body);
        Assert.DoesNotContain("\"combo\":\"DEAD\"", body);
        Assert.Contains("\"forcesSource\":\"analysis\"", body);
    }

    [Fact]
    public void PiersAreTheLabelsThatHoldWalls()
    {
        using var bridge = new Bridge();
        // cases=DEAD replaces the default combos. P9 holds no wall, so it is left out.
        var body = bridge.Get("api/members?kind=pier&cases=DEAD").Body;
        Assert.Contains("\"kind\":\"pier\",\"label\":\"P1\",\"uniqueName\":\"P1\",\"story\":\"L1\"", body);
        Assert.DoesNotContain("\"label\":\"P9\"", body);
        Assert.Contains("\"combo\":\"DEAD\",\"stepType\":\"\",\"location\":\"Bottom\"", body);
        Assert.DoesNotContain("\"combo\":\"S1\"", body);
    }

    [Fact]
    public void GeometryOfAColumnAndAPierInInchesAndPsi()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/member-geometry?kind=column&name=F1").Body;
        Assert.Contains("\"sectionName\":\"R\",\"b\":15.748", body);
        // 4351.1 psi is 30 MPa (30 × 145.04). The bar diameter stays in millimetres, as its name
        // says.
        Assert.Contains("\"nb\":4,\"nh\":3,\"barDiaMm\":20,\"fc\":4351.1", body);
        // 9.842 ft is 3 m.
        Assert.Contains("\"heightFt\":9.842", body);
        // A pier is addressed by its name and a story. 9.842 in is 250 mm and 78.74 in is 2 m.
        body = bridge.Get("api/member-geometry?kind=pier&name=P1&story=L1").Body;
        Assert.Contains("\"sectionName\":\"Pier P1\",\"b\":9.842", body);
        Assert.Contains("\"h\":78.74", body);
    }

    [Fact]
    public void MemberForcesAtTheStationsAndStoryAsked()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/member-forces?kind=column&name=F1").Body;
        Assert.Contains("\"location\":\"0\",\"station\":0", body);
        Assert.Contains("\"location\":\"9.843\"", body);
        Assert.Contains("\"m3\":14.75", body); // 20 kN·m
        // A stepped combo gives one row per step, while DEAD gives a single row with an empty step
        // type.
        body = bridge.Get("api/member-forces?kind=pier&name=P1&cases=S1,DEAD").Body;
        Assert.Contains("\"combo\":\"S1\",\"stepType\":\"step 1\"", body);
        Assert.Contains("\"combo\":\"S1\",\"stepType\":\"step 2\"", body);
        Assert.Contains("\"combo\":\"DEAD\",\"stepType\":\"\"", body);
        // A story where the pier has no results gives an empty array, not an error.
        Assert.Equal("[]", bridge.Get("api/member-forces?kind=pier&name=P1&story=L2&cases=S1").Body);
    }

    [Fact]
    public void MemberRoutesWithoutKindOrNameAre400()
    {
        using var bridge = new Bridge();
        // beam is not a kind these routes accept, so it is a 400 like a missing kind or name.
        Assert.Equal(HttpStatusCode.BadRequest, bridge.Get("api/members?kind=beam").Status);
        Assert.Equal(HttpStatusCode.BadRequest, bridge.Get("api/member-forces?kind=column").Status);
        Assert.Equal(HttpStatusCode.BadRequest, bridge.Get("api/member-geometry?name=F1").Status);
    }

    [Fact]
    public void PiersDefaultToTheShearWallStrengthCombos()
    {
        using var bridge = new Bridge();
        // C1 is a combination, but no shear-wall strength one.
        Assert.Contains("\"combos\":[\"S1\"]", bridge.Get("api/piers").Body);
    }

    [Fact]
    public void PierModelHasSectionsPanelsAndForces()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/piers?cases=S1").Body;
        Assert.Contains("\"combos\":[\"S1\"]", body);
        Assert.Contains("\"pier\":\"P1\",\"story\":\"L1\",\"material\":\"C30\",\"width\":78.74", body);
        Assert.Contains("\"planar\":true", body);
        Assert.Contains("\"area\":\"A1\"", body);
        Assert.Contains("\"thickness\":9.842", body);
        // 2.248 kip is 10 kN.
        Assert.Contains("\"v2\":2.248", body);
        Assert.Contains("pier P9 couldn", body);
    }
}
