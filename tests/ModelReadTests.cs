/*
 * Covers the general read routes: combo and case names, the selected joint, joint and base
 * reactions, and frame sections. It also checks the server's shared answers: the CORS preflight,
 * the wrong verb, an unknown path, and a reader that throws. Forces come back in kip and moments
 * in kip-ft, and rows are counted with a substring count.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The routes of EtabsDataReader and the server's common answers.</summary>
public class ModelReadTests
{
    [Fact]
    public void NameListsAndSelectedJointComeFromTheModel()
    {
        using var bridge = new Bridge();
        // Both lists are compared whole, so each holds exactly these names in this order.
        Assert.Equal("[\"C1\",\"S1\"]", bridge.Get("api/combos").Body);
        Assert.Equal("[\"DEAD\",\"LIVE\",\"RS\"]", bridge.Get("api/load-cases").Body);
        // The first joint in the selection, skipping the frame selected before it.
        Assert.Contains("\"label\":\"7\"", bridge.Get("api/selected-joint").Body);
    }

    [Fact]
    public void JointReactionsGiveOneRowPerCaseInKipAndKipFeet()
    {
        using var bridge = new Bridge();
        // The space after the comma (%20) is trimmed, so LIVE is found as a case name.
        var (status, body) = bridge.Get("api/joint-reactions?joint=7&cases=DEAD,%20LIVE");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, Count(body, "\"outputCase\""));
        Assert.Contains("\"outputCase\":\"DEAD\"", body);
        Assert.Contains("\"outputCase\":\"LIVE\"", body);
        // 22.4809 kip is 100 × 0.224809.
        Assert.Contains("\"fz\":22.4809", body); // 100 kN
        Assert.Contains("\"mz\":4.42", body);    // 6 kN·m
        // Without cases, every combo of the model.
        body = bridge.Get("api/joint-reactions?joint=7").Body;
        Assert.Equal(1, Count(body, "\"outputCase\""));
        Assert.Contains("\"outputCase\":\"C1\"", body);
    }

    [Fact]
    public void JointReactionsWithoutJointAre400()
    {
        using var bridge = new Bridge();
        // A joint of only a space counts as missing.
        var (status, body) = bridge.Get("api/joint-reactions?joint=%20&cases=DEAD");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("Query parameter", body);
    }

    [Fact]
    public void BaseReactionsLabelEachJointOrFallBackOnItsName()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/base-reactions?cases=C1").Body;
        Assert.Equal(2, Count(body, "\"outputCase\":\"C1\""));
        // Joint 7 has a label, J7. Joint 8 has none, so its unique name stands in for the label.
        Assert.Contains("\"label\":\"J7\",\"uniqueName\":\"7\"", body);
        Assert.Contains("\"label\":\"8\",\"uniqueName\":\"8\"", body);
    }

    [Fact]
    public void FrameSectionsListEachShapeWithDimensionsInFeet()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/frame-sections").Body;
        // 1.9685 ft is 0.6 m. Further on, 1.6404 ft is 0.5 m and 0.0328 ft is 10 mm.
        Assert.Contains("\"name\":\"R\",\"shape\":\"rectangle\",\"material\":\"C30\",\"dimensionsFt\":{\"depth\":1.9685", body);
        Assert.Contains("\"shape\":\"circle\"", body);
        Assert.Contains("\"diameter\":1.6404", body);
        Assert.Contains("\"shape\":\"i-section\"", body);
        Assert.Contains("\"webThickness\":0.0328", body);
        // A shape the reader doesn't handle is still listed, marked as unsupported.
        Assert.Contains("\"name\":\"X\",\"shape\":\"unsupported\"", body);
    }

    [Fact]
    public void PreflightWrongVerbAndUnknownPathGetTheirAnswers()
    {
        using var bridge = new Bridge();
        // A preflight that asks for private-network access gets 204, the allowed origin, and
        // Allow-Private-Network set to true.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "api/health");
        preflight.Headers.Add("Access-Control-Request-Private-Network", "true");
        var r = bridge.Http.SendAsync(preflight).Result;
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        Assert.Equal("https://web.example", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", r.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        // A POST to a read-only route is refused with 405 rather than 404.
        r = bridge.Http.PostAsync("api/combos", new StringContent("{}")).Result;
        Assert.Equal(HttpStatusCode.MethodNotAllowed, r.StatusCode);

        var (status, body) = bridge.Get("api/nothing");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Contains("No route for /api/nothing", body);
    }

    [Fact]
    public void AReaderThatThrowsGives500WithTheDescription()
    {
        using var bridge = new Bridge();
        // Joint 9's result row has no values, so reading it throws inside the model.
        var (status, body) = bridge.Get("api/joint-reactions?joint=9&cases=LIVE");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        // The error text starts with the exception's type name.
        Assert.Contains("\"error\":\"NullReferenceException: ", body);
    }

    /// <summary>
    /// Counts non-overlapping matches from how much shorter the text gets when they are removed:
    /// "ab ab" with "ab" gives (5 − 1) / 2 = 2.
    /// </summary>
    private static int Count(string s, string part) => (s.Length - s.Replace(part, "").Length) / part.Length;
}
