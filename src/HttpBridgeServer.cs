using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace EtabsWebBridge;

/// <summary>
/// The local HTTP bridge: a small JSON API on 127.0.0.1, read by ETABS Web.
///
/// Every handler runs on the caller's side of a short loop; the actual ETABS read
/// is handed to the plugin's UI thread through `invoke`, because the OAPI is
/// single-threaded and must not be touched from here. The result comes back the
/// same way, so there is exactly one thread that ever calls into ETABS, no matter
/// how many requests are in flight.
/// </summary>
public sealed class HttpBridgeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly EtabsDataReader _reader;
    private readonly MemberDataReader _members;
    private readonly FoundationModelReader _foundation;
    private readonly ColumnDesignReader _columns;
    private readonly BeamDesignReader _beams;
    private readonly StoryResultsReader _stories;
    private readonly DiaphragmEccentricity _eccentricity;
    /// <summary>
    /// Asks the user for a Yes/No before the eccentricity write. Null only until the
    /// plugin wires it; while it is, the eccentricity write refuses rather than write
    /// without asking.
    /// </summary>
    private readonly Func<string, bool>? _confirm;
    /// <summary>
    /// Must run the action on the thread that owns ETABS and return only after it has finished.
    /// RunOnUiThread depends on both.
    /// </summary>
    private readonly Func<Action, object> _invoke;
    private readonly string _allowedOrigin;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public int Port { get; }
    public event Action<string>? Log;

    /// <summary>
    /// Only used for writing. Input goes through ReadOptions, which ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// How much a request body may be. A body here is a small JSON object of known
    /// fields; nothing legitimate is near the limit, and without one any local process
    /// can make the plugin buffer as much as it likes.
    /// </summary>
    private const long MaxBody = 1 << 20;

    /// <summary>
    /// Tolerant on input only: casing in what is sent in is not the caller's business.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public HttpBridgeServer(
        EtabsDataReader reader,
        Func<Action, object> invoke,
        int port,
        string allowedOrigin,
        Func<string, bool>? confirm = null)
    {
        _reader = reader;
        _members = new MemberDataReader(reader.Model);
        _foundation = new FoundationModelReader(reader.Model);
        _columns = new ColumnDesignReader(reader.Model);
        _beams = new BeamDesignReader(reader.Model);
        _stories = new StoryResultsReader(reader.Model);
        _eccentricity = new DiaphragmEccentricity(reader.Model);
        _invoke = invoke;
        _confirm = confirm;
        Port = port;
        _allowedOrigin = allowedOrigin;
        // The listener answers only requests whose host is localhost on this port.
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _cts = new CancellationTokenSource();
        // The token is captured once, so a later Start would need a fresh CancellationTokenSource
        // and loop.
        _loopTask = Task.Run(() => AcceptLoop(_cts.Token));
        Log?.Invoke($"Listening on http://localhost:{Port}/");
    }

    public void Stop()
    {
        try
        {
            // Cancel comes before Stop, so the accept that Stop interrupts finds the token
            // cancelled and the loop breaks instead of continuing.
            _cts?.Cancel();
            _listener.Stop();
        }
        catch
        {
            // Listener may already be stopped; that is not worth surfacing.
        }
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                // The listener was stopped. Anything else is transient: the next
                // accept will tell us, and an exception here would end the loop
                // without anyone noticing.
                if (token.IsCancellationRequested)
                    break;
                // The loop keeps accepting after a failed accept as long as no one has cancelled
                // it.
                continue;
            }

            // Each request is fire-and-forget. HandleSafe catches everything, so no task ends with
            // an unobserved exception and one slow request never holds up the next accept.
            _ = Task.Run(() => HandleSafe(ctx));
        }
    }

    private void HandleSafe(HttpListenerContext ctx)
    {
        try
        {
            Handle(ctx);
        }
        catch (Exception e)
        {
            // Every cause is logged on its own line, but only the first one is appended to the
            // message the caller sees.
            var causes = BridgeErrors.Where(e, 4).ToList();
            Log?.Invoke($"Error handling {ctx.Request.Url}: {BridgeErrors.Describe(e)}");
            foreach (var cause in causes)
                Log?.Invoke("    " + cause);
            try
            {
                WriteJson(ctx, 500, new ErrorDto
                {
                    Error = BridgeErrors.Describe(e) + (causes.Count > 0 ? " (" + causes[0] + ")" : ""),
                });
            }
            catch
            {
                // The response stream itself failed; nothing more to do.
            }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        // CORS headers go on before any branch, so preflights, 4xx and 500 answers all carry them.
        // Without them the browser hides the error body from the page.
        ApplyCors(ctx.Response);

        var path = ctx.Request.Url?.AbsolutePath ?? "/";
        var query = ParseQuery(ctx.Request.Url?.Query ?? "");
        var preflight = ctx.Request.HttpMethod == "OPTIONS";

        if (preflight)
        {
            // A preflight has no body: it asks whether the real request may be made.
            // The one answer asked of us is Private-Network-Access, which is what lets
            // an https:// page reach this bridge on 127.0.0.1.
            if (!string.IsNullOrEmpty(
                    ctx.Request.Headers["Access-Control-Request-Private-Network"]))
            {
                ctx.Response.Headers.Add("Access-Control-Allow-Private-Network", "true");
            }
            ctx.Response.StatusCode = 204; // No Content.
            // Closing with no body ends the preflight. The real request arrives as a separate
            // context.
            ctx.Response.Close();
            return;
        }

        Log?.Invoke(ctx.Request.HttpMethod + " " + path);

        // The eccentricity is the one route that writes, so it is answered on its own
        // terms: only a POST may reach it.
        if (path == "/api/eccentricity")
        {
            if (ctx.Request.HttpMethod != "POST")
            {
                WriteJson(ctx, 405, new ErrorDto { Error = "POST the eccentricity to write." });
                return;
            }

            EccentricityWriteDto? body;
            try
            {
                // A declared length over 1 MiB is refused before anything is read. The
                // ArgumentException lands in the 400 branch below.
                if (ctx.Request.ContentLength64 > MaxBody)
                    throw new ArgumentException("The request is too large.");
                using var read = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                // Property names are matched case-insensitively here. Unknown fields are ignored
                // by System.Text.Json's defaults.
                body = JsonSerializer.Deserialize<EccentricityWriteDto>(read.ReadToEnd(), ReadOptions);
                if (body == null)
                    throw new ArgumentException("Send the eccentricity as JSON.");
            }
            catch (Exception e) when (e is JsonException or ArgumentException)
            {
                WriteJson(ctx, 400, new ErrorDto { Error = e.Message });
                return;
            }

            if (_confirm == null)
            {
                // No way to ask, so no write: silence here would be a write the user
                // never knew about.
                WriteJson(ctx, 501, new ErrorDto
                {
                    Error = "This bridge can't ask before writing, so it writes nothing.",
                });
                return;
            }

            // A missing Origin header is passed on as an empty string, never null.
            var origin = ctx.Request.Headers["Origin"] ?? "";
            try
            {
                // The confirm callback runs inside the UI-thread call, so the Yes/No prompt
                // appears on the same thread that owns ETABS, and the request waits until the user
                // answers.
                var result = RunOnUiThread(() => _eccentricity.Write(body, origin, _confirm));
                Log?.Invoke(result.Cancelled
                    ? "Eccentricity: declined, nothing written."
                    : "Eccentricity written: "
                      + string.Join(", ", result.Written.Select(w => w.Name + " (" + w.How + ")")) + ".");
                foreach (var note in result.Notes)
                    Log?.Invoke("    " + note);
                WriteJson(ctx, 200, result);
            }
            catch (ArgumentException e)
            {
                // Only ArgumentException from the write becomes a 400. Anything else escapes to
                // HandleSafe and becomes a 500.
                WriteJson(ctx, 400, new ErrorDto { Error = e.Message });
            }
            return;
        }

        if (ctx.Request.HttpMethod != "GET")
        {
            // Everything else is a read, and ETABS Web reads with GET. A write verb
            // addressed to a read route is refused rather than handed a
            // success-shaped answer.
            WriteJson(ctx, 405, new ErrorDto
            {
                Error = ctx.Request.HttpMethod + " isn't answered: every route but"
                        + " /api/eccentricity is GET.",
            });
            return;
        }

        switch (path)
        {
            case "/api/health":
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.GetHealth()));
                break;

            case "/api/combos":
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.ListCombos()));
                break;

            case "/api/load-cases":
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.ListLoadCases()));
                break;

            case "/api/selected-joint":
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.GetSelectedJoint()));
                break;

            case "/api/joint-reactions":
            {
                if (!query.TryGetValue("joint", out var joint) || string.IsNullOrWhiteSpace(joint))
                {
                    WriteJson(ctx, 400, new ErrorDto { Error = "Query parameter 'joint' is required." });
                    break;
                }
                query.TryGetValue("cases", out var csv);
                // A blank or absent list becomes null, not an empty array. Empty entries are
                // dropped, so "A,,B " gives ["A","B"].
                var cases = string.IsNullOrWhiteSpace(csv)
                    ? null
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.GetJointReactions(joint!, cases)));
                break;
            }

            case "/api/base-reactions":
            {
                query.TryGetValue("cases", out var csv);
                var cases = string.IsNullOrWhiteSpace(csv)
                    ? null
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.GetBaseReactions(cases)));
                break;
            }

            case "/api/selected-member":
                WriteJson(ctx, 200, RunOnUiThread(() => _members.GetSelectedMember()));
                break;

            case "/api/members":
            {
                query.TryGetValue("kind", out var kind);
                // The kind value is compared exactly, so "Pier" or "COLUMN" is refused even though
                // the key itself is case-insensitive.
                if (kind != "pier" && kind != "column")
                {
                    WriteJson(ctx, 400, new ErrorDto
                    {
                        Error = "Query parameter 'kind' (pier or column) is required.",
                    });
                    break;
                }
                query.TryGetValue("cases", out var csv);
                var cases = string.IsNullOrWhiteSpace(csv)
                    ? null
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                query.TryGetValue("forces", out var forcesWhich);
                // Only "design", in any case, selects design forces. An absent or other value
                // means the default forces.
                var design = string.Equals(forcesWhich, "design", StringComparison.OrdinalIgnoreCase);
                WriteJson(ctx, 200, RunOnUiThread(() => _members.GetMembers(kind!, cases, design)));
                break;
            }

            case "/api/member-geometry":
            case "/api/member-forces":
            {
                query.TryGetValue("kind", out var kind);
                query.TryGetValue("name", out var name);
                query.TryGetValue("story", out var story);

                if ((kind != "pier" && kind != "column")
                    || string.IsNullOrWhiteSpace(name))
                {
                    WriteJson(ctx, 400, new ErrorDto
                    {
                        Error = "Query parameters 'kind' (pier or column) and 'name' are required.",
                    });
                    break;
                }

                // An absent story becomes "", so the readers always get a non-null string.
                story ??= "";

                if (path == "/api/member-geometry")
                {
                    WriteJson(ctx, 200, RunOnUiThread(() => _members.GetMemberGeometry(kind!, name!, story)));
                }
                else
                {
                    query.TryGetValue("cases", out var csv);
                    var cases = string.IsNullOrWhiteSpace(csv)
                        ? null
                        : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    query.TryGetValue("forces", out var forcesWhich);
                    var design = string.Equals(forcesWhich, "design", StringComparison.OrdinalIgnoreCase);
                    WriteJson(ctx, 200, RunOnUiThread(() => _members.GetMemberForces(kind!, name!, story, cases, design)));
                }
                break;
            }

            case "/api/piers":
            {
                query.TryGetValue("cases", out var csv);
                var cases = string.IsNullOrWhiteSpace(csv)
                    ? null
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                query.TryGetValue("forces", out var forcesWhich);
                var design = string.Equals(forcesWhich, "design", StringComparison.OrdinalIgnoreCase);
                WriteJson(ctx, 200, RunOnUiThread(() => _members.GetPierModel(cases, design)));
                break;
            }

            case "/api/frame-sections":
                WriteJson(ctx, 200, RunOnUiThread(() => _reader.ListFrameSections()));
                break;

            case "/api/foundation-model":
                WriteJson(ctx, 200, RunOnUiThread(() => _foundation.GetFoundationModel()));
                break;

            case "/api/column-design":
                WriteJson(ctx, 200, RunOnUiThread(() => _columns.GetColumnDesign()));
                break;

            case "/api/beam-design":
            {
                query.TryGetValue("frames", out var framesCsv);
                var frames = string.IsNullOrWhiteSpace(framesCsv)
                    ? null
                    : framesCsv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                query.TryGetValue("gravity", out var gravity);
                // Only the exact strings "1" and "true" turn this on. "True", "yes" and an empty
                // value leave it off.
                var all = query.TryGetValue("all", out var allFlag) && (allFlag == "1" || allFlag == "true");
                WriteJson(ctx, 200, RunOnUiThread(() => _beams.GetBeamDesign(frames, gravity, all)));
                break;
            }

            case "/api/story-results":
            {
                query.TryGetValue("cases", out var csv);
                var cases = string.IsNullOrWhiteSpace(csv)
                    ? null
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                WriteJson(ctx, 200, RunOnUiThread(() => _stories.GetStoryResults(cases)));
                break;
            }

            case "/api/story-tables":
            {
                // Any table in the model, and every key the table carries.
                query.TryGetValue("tables", out var csv);
                // Unlike the other lists, this one defaults to an empty array, so the length
                // checks below need no null test.
                var tables = string.IsNullOrWhiteSpace(csv)
                    ? Array.Empty<string>()
                    : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                if (tables.Length == 0)
                {
                    WriteJson(ctx, 400, new ErrorDto
                    {
                        Error = "Name the tables to read: tables=Story Max Over Avg Drifts,Story Definitions",
                    });
                    break;
                }
                // Each name is one read in ETABS, one after another, on the thread
                // that also draws the window: unbounded, one request is as much work as
                // you care to send, and on that thread.
                if (tables.Length > StoryResultsReader.MaxTables)
                {
                    WriteJson(ctx, 400, new ErrorDto
                    {
                        Error = "At most 12 tables in one read.",
                    });
                    break;
                }
                query.TryGetValue("cases", out var casesCsv);
                var cases = string.IsNullOrWhiteSpace(casesCsv)
                    ? null
                    : casesCsv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                WriteJson(ctx, 200, RunOnUiThread(() => _stories.GetStoryTables(tables, cases)));
                break;
            }

            case "/api/diaphragms":
                WriteJson(ctx, 200, RunOnUiThread(() => _eccentricity.GetDiaphragms()));
                break;

            default:
                // Unknown paths get a JSON 404, so the page can always parse the answer, whatever
                // the route.
                WriteJson(ctx, 404, new ErrorDto { Error = "No route for " + path + "." });
                break;
        }
    }

    /// <summary>
    /// Hands `fn` to the plugin's UI thread and waits for its result.
    ///
    /// The ETABS OAPI is single-thread-affine (calls are not safe from another
    /// thread), so the read is dispatched to the thread that loaded the plugin and the
    /// request waits on the answer.
    ///
    /// Exceptions are captured on that thread and rethrown here, because an escape
    /// across the boundary would take the thread running ETABS down with it.
    /// </summary>
    private T RunOnUiThread<T>(Func<T> fn)
    {
        T result = default!;
        ExceptionDispatchInfo? captured = null;
        // The result is read as soon as _invoke returns, so the invoke the plugin supplies must
        // run the action to completion before it returns. Otherwise this method hands back
        // default(T) and drops any exception.
        _invoke(() =>
        {
            try
            {
                result = fn();
            }
            catch (Exception e)
            {
                captured = ExceptionDispatchInfo.Capture(e);
            }
        });

        // Rethrowing through ExceptionDispatchInfo keeps the stack trace from the UI thread.
        // HandleSafe then turns the exception into a 500, and the ETABS thread never sees it.
        captured?.Throw();
        return result;
    }

    private void ApplyCors(HttpListenerResponse response)
    {
        // With no origin allowed, no page of another origin may read the answers.
        if (_allowedOrigin.Length > 0) response.Headers.Add("Access-Control-Allow-Origin", _allowedOrigin);
        // GET for the reads, POST for the one write this bridge makes.
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys ignore case, so "Cases" and "cases" are the same parameter. Values keep their case.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var trimmed = query.StartsWith('?') ? query[1..] : query;
        if (trimmed.Length == 0)
            return dict;

        foreach (var pair in trimmed.Split('&'))
        {
            if (pair.Length == 0)
                continue;
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            var value = eq < 0 ? "" : pair[(eq + 1)..];
            // '+' becomes a space before unescaping, so an encoded %2B survives as a literal plus.
            // For example, "a+b%2Bc" gives "a b+c". A repeated key keeps its last value, and a key
            // with no '=' maps to "".
            dict[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }
        return dict;
    }

    private static void WriteJson(HttpListenerContext ctx, int statusCode, object payload)
    {
        // Output is camelCase and compact. Renaming a DTO property changes the JSON field the page
        // reads.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // The length is set before anything is written, as HttpListener requires. Closing the
        // output stream is what sends and ends the response.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    public void Dispose()
    {
        Stop();
        // Close releases the listener after Stop. Once closed, it cannot be started again.
        _listener.Close();
    }
}
