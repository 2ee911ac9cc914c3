/*
 * Exercises the eccentricity routes through a Bridge built with or without a confirm callback. A
 * read of api/diaphragms returns the diaphragm extents and each load's ratio and overrides. A POST
 * to api/eccentricity puts the planned change to that callback as a question text, and writes only
 * on a Yes. Each write test reads api/diaphragms again, so whether the model changed is checked
 * from the outside. The callback also shows that bad requests are refused before any question is
 * asked.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The routes of DiaphragmEccentricity: the read, and the write behind the window's Yes/No.</summary>
public class EccentricityTests
{
    /// <summary>
    /// One request with length in metres: EQ (seismic) at ratio 0.1 with one override of 0.3 at
    /// L1/D1, and RS (spectrum) at ratio 0.08.
    /// </summary>
    private const string Write = "{\"length\":\"m\",\"loads\":[{\"name\":\"EQ\",\"kind\":\"seismic\",\"ratio\":0.1,"
        + "\"overrides\":[{\"story\":\"L1\",\"diaphragm\":\"D1\",\"eccentricity\":0.3}]},{\"name\":\"RS\",\"kind\":\"spectrum\",\"ratio\":0.08}]}";

    /// <summary>
    /// Blocks on .Result for both the response and its body text, so each call returns only after
    /// the server has answered.
    /// </summary>
    private static (HttpStatusCode Status, string Body) Post(Bridge bridge, string json)
    {
        var r = bridge.Http.PostAsync("api/eccentricity", new StringContent(json, Encoding.UTF8, "application/json")).Result;
        return (r.StatusCode, r.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void DiaphragmsWithTheirExtentsAndTheLoadsEccentricities()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/diaphragms").Body;
        // The extents come from two points sharing y = 5, so yMin equals yMax while x spans 5 to
        // 10.
        Assert.Contains("\"diaphragms\":[{\"story\":\"L1\",\"name\":\"D1\",\"xMin\":5,\"yMin\":5,\"xMax\":10,\"yMax\":5,\"points\":2,\"semiRigid\":false}]", body);
        Assert.Contains("{\"name\":\"EQ\",\"kind\":\"seismic\",\"code\":\"ASCE 7-16\",\"ratio\":0.05", body);
        Assert.Contains("\"overrides\":[{\"story\":\"L1\",\"diaphragm\":\"D1\",\"eccentricity\":0.5}]", body);
        // A spectrum load comes back with an empty code, where the seismic one carries ASCE 7-16.
        Assert.Contains("{\"name\":\"RS\",\"kind\":\"spectrum\",\"code\":\"\",\"ratio\":0.05", body);
        Assert.Contains("\"dir\":\"Y\"", body);
    }

    [Fact]
    public void AnsweredNoNothingIsWritten()
    {
        string? asked = null;
        // The callback keeps the question it was given and answers No.
        using var bridge = new Bridge(confirm: q => { asked = q; return false; });
        var (status, body) = Post(bridge, Write);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("\"cancelled\":true", body);
        // With a single override, the range in the question runs from 0.3 to 0.3 m.
        Assert.Contains("EQ (seismic load pattern): eccentricity ratio 0.1; 1 diaphragm overwrite, 0.3 to 0.3 m", asked);
        Assert.Contains("\"ratio\":0.05", bridge.Get("api/diaphragms").Body);
        // After No, both ratios read back as 0.05 and the requested 0.1 appears nowhere.
        Assert.DoesNotContain("\"ratio\":0.1", bridge.Get("api/diaphragms").Body);
    }

    [Fact]
    public void AnsweredYesTheNextReadShowsTheWrite()
    {
        using var bridge = new Bridge(confirm: q => true);
        var (status, body) = Post(bridge, Write);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("\"cancelled\":false", body);
        Assert.Contains("\"overridesAsked\":1,\"overridesWritten\":1", body);
        body = bridge.Get("api/diaphragms").Body;
        Assert.Contains("{\"name\":\"EQ\",\"kind\":\"seismic\",\"code\":\"ASCE 7-16\",\"ratio\":0.1", body);
        // Only the leading digits are matched, so a stored value that rounds just below 0.3 still
        // passes.
        Assert.Contains("\"overrides\":[{\"story\":\"L1\",\"diaphragm\":\"D1\",\"eccentricity\":0.29999", body);
        Assert.Contains("{\"name\":\"RS\",\"kind\":\"spectrum\",\"code\":\"\",\"ratio\":0.08", body);
    }

    [Fact]
    public void TheWriteIsRefusedBeforeAskingWhenItCantBeDone()
    {
        var asked = false;
        // The lambda sets asked and returns true, so any call to it would flip asked; the check at
        // the end shows every refusal below comes before the question.
        using var bridge = new Bridge(confirm: q => asked = true);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, bridge.Get("api/eccentricity").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Post(bridge, "not json").Status);
        var (status, body) = Post(bridge, "{\"loads\":[{\"name\":\"EQ\",\"kind\":\"seismic\",\"ratio\":0.7}]}");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("outside 0 to 0.5", body);
        // "wind" is neither seismic nor spectrum, so it is refused.
        Assert.Contains("kind must be", Post(bridge, "{\"loads\":[{\"name\":\"EQ\",\"kind\":\"wind\"}]}").Body);
        Assert.Contains("length unit", Post(bridge, "{\"length\":\"yd\",\"loads\":[{\"name\":\"EQ\",\"kind\":\"seismic\",\"overrides\":[{\"story\":\"L1\",\"diaphragm\":\"D1\",\"eccentricity\":1}]}]}").Body);
        // "EQ" and "eq" count as the same name, so load names are compared without regard to case.
        Assert.Contains("EQ is named twice", Post(bridge, "{\"loads\":[{\"name\":\"EQ\",\"kind\":\"seismic\",\"ratio\":0.1},{\"name\":\"eq\",\"kind\":\"seismic\",\"ratio\":0.2}]}").Body);
        Assert.False(asked);
        using var unasked = new Bridge();
        // With no confirm callback the write cannot be asked, so even the valid request gets 501.
        Assert.Equal((HttpStatusCode)501, Post(unasked, Write).Status);
    }
}
