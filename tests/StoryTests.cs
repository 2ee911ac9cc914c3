/*
 * Covers the story routes. Cases are split into load cases and combinations, and with no cases
 * every combo is used. Named tables are read and anything missing is noted in the body. The tables
 * query is limited to 1 to 12 names.
 */
using System.Net;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The routes of StoryResultsReader.</summary>
public class StoryTests
{
    [Fact]
    public void StoryResultsGiveTheRowsOfTheCasesNamedOrEveryCombo()
    {
        using var bridge = new Bridge();
        // DEAD is a load case and S1 a combination: the combinations shown are S1 alone.
        var body = bridge.Get("api/story-results?cases=DEAD,S1").Body;
        Assert.Contains("{\"name\":\"Story Definitions\",\"fields\":[\"Story\",\"Height\"],\"units\":[\"\",\"m\"],\"rows\":[[\"L1\",\"3\"]]}", body);
        // Both DEAD and S1 give Story Forces rows, while only S1 counts among the combinations
        // shown.
        Assert.Contains("\"rows\":[[\"L1\",\"DEAD\",\"-500\",\"0\"],[\"L1\",\"S1\",\"-650\",\"15\"]]", body);
        Assert.Contains("No story drifts came back", body);
        body = bridge.Get("api/story-results").Body;
        // With no cases, the rows are for both combos, C1 and S1.
        Assert.Contains("\"rows\":[[\"L1\",\"C1\",\"-700\",\"12\"],[\"L1\",\"S1\",\"-650\",\"15\"]]", body);
    }

    [Fact]
    public void StoryTablesReadTheTablesNamedAndNoteWhatIsMissing()
    {
        using var bridge = new Bridge();
        var body = bridge.Get("api/story-tables?tables=Story%20Forces,Story%20Drifts&cases=LIVE,C1,XX").Body;
        Assert.Contains("\"rows\":[[\"L1\",\"C1\",\"-700\",\"12\"]]", body);
        Assert.Contains("Not a load case or combination in this model: XX.", body);
        Assert.Contains("\\u0022Story Drifts\\u0022 table came back empty", body);
    }

    [Fact]
    public void StoryTablesNeedOneToTwelveTables()
    {
        using var bridge = new Bridge();
        // "," splits into blank names only, which counts as no table.
        Assert.Equal(HttpStatusCode.BadRequest, bridge.Get("api/story-tables?tables=,").Status);
        // Builds T1 to T13, one name over the limit of 12.
        var thirteen = string.Join(",", Enumerable.Range(1, 13).Select(i => "T" + i));
        var (status, body) = bridge.Get("api/story-tables?tables=" + thirteen);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("At most 12 tables", body);
    }
}
