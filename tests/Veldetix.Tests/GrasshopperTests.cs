/*
 * Exercises the Grasshopper operations of the host bridge: each request is serialized as an
 * op/args JSON body and posted through the shared HostFixture, and the test asserts on the
 * stato_post part of a successful answer or on the error code of a failed one. Every test calls
 * Start first. Under a lock, Start does its work at most once per process: if no Grasshopper
 * assembly is loaded yet, it checks the not-loaded errors and writes GhBootRing.ghuser, then it
 * issues _Grasshopper. The static flags _started and _bootFileWritten carry that outcome to later
 * test instances, so the boot-ingest assertions run only when this class wrote the file. Tests
 * that switch gh_poller off turn it back on in finally, so later polling tests find it enabled.
 */
using System.Text;
using System.Text.Json;

namespace Veldetix.Tests;

/// <summary>Jobs 33-34 through the bridge, with Grasshopper started by the host's _Grasshopper command. The first
/// test to run checks the not-loaded answers and drops a user object for the boot ingest before starting it.</summary>
[Collection("host")]
public class GrasshopperTests
{
    private readonly HostFixture H;
    public GrasshopperTests(HostFixture h) => H = h;

    /// <summary>
    /// Gate and the flags below are static because xUnit builds a fresh class instance for every
    /// test, so per-instance state would not survive between tests.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// _started turns true only after the _Grasshopper output has passed its check.
    /// _bootFileWritten turns true only when Start found Grasshopper unloaded and dropped the boot
    /// user object.
    /// </summary>
    private static bool _started, _bootFileWritten;
    /// <summary>
    /// On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME, which HostFixture points into
    /// its temp root. CreateUserObjectRoundTrip asserts that the plug-in reports this exact folder.
    /// </summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "UserObjects");

    /// <summary>
    /// Anonymous-object property names become the JSON keys unchanged, e.g. Body("gh_run", new {
    /// def = "/tmp/a.gh" }) yields {"op":"gh_run","args":{"def":"/tmp/a.gh"}}.
    /// </summary>
    private static string Body(string op, object args) => JsonSerializer.Serialize(new { op, args });
    /// <summary>
    /// Fails the test unless the bridge reports success, then returns only the stato_post member of
    /// the output.
    /// </summary>
    private JsonElement Ok(string op, object args) => H.Ok(Body(op, args)).GetProperty("stato_post");
    private string Err(string op, object args) => H.Err(Body(op, args));
    private JsonElement Props(JsonElement run) => Ok("get_properties", new { id = run.GetProperty("id").GetString() });

    /// <summary>
    /// The name match is exact and case-sensitive. When nothing matches, FirstOrDefault gives a
    /// default JsonElement whose ValueKind is Undefined, and callers test for that rather than for
    /// null.
    /// </summary>
    private JsonElement Tool(string name) => Ok("list_user_tools", new { }).GetProperty("tools").EnumerateArray()
        .FirstOrDefault(t => t.GetProperty("name").GetString() == name);

    private bool WaitTool(string name, int seconds)
    {
        // Polls every 250 ms until the deadline. With seconds = 5 this loop is also the negative
        // check that a tool stays absent.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
            if (Tool(name).ValueKind == JsonValueKind.Object) return true;
        return false;
    }

    /// <summary>
    /// Sets the plug-in's gh_poller flag through H.Ui, so the call runs on the host UI thread and
    /// waits for it to finish.
    /// </summary>
    private void SetPoller(bool on) => H.Ui(() => VeldetixPlugin.SetFlag("gh_poller", on));

    private void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            // If the Grasshopper assembly is already in the AppDomain, the not-loaded answers can
            // no longer be observed, so both the error checks and the boot file are skipped.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Grasshopper"))
            {
                // Before load, a plain run must fail with GH_NOT_LOADED and a run naming a def
                // path with GH_DEF_LOAD_UNSUPPORTED.
                Assert.Equal("GH_NOT_LOADED", Err("gh_run", new { inputs = new { Radius = 3 }, outputs = new[] { "Circle" } }));
                Assert.Equal("GH_DEF_LOAD_UNSUPPORTED", Err("gh_run", new { def = "/tmp/a.gh" }));
                // A user object installed before Grasshopper starts, in the stand-in's own .ghuser format.
                var data = """{"Guid":"5c1a2e4b-7d3f-4a8e-9b61-0f2c8d7e3a94","NickName":"Cir","Inputs":[{"Name":"Radius","NickName":"R","Data":[[2]]}]}""";
                // Data holds the UTF-8 JSON above in Base64, and BaseGuid repeats the Guid found
                // inside it. BootIngestsInstalledUserObjects expects the tool as GHBOOTRING with a
                // description starting Boot/GhBootRing.
                var file = new { Name = "GhBootRing", NickName = "GBR", Description = "anello di boot", Category = "veldetix",
                    SubCategory = "Boot", BaseGuid = "5c1a2e4b-7d3f-4a8e-9b61-0f2c8d7e3a94", Exposure = "primary",
                    Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) };
                Directory.CreateDirectory(Folder);
                // The file has to exist before _Grasshopper runs below, so that startup finds it
                // already installed.
                File.WriteAllText(Path.Combine(Folder, "GhBootRing.ghuser"), JsonSerializer.Serialize(file));
                _bootFileWritten = true;
            }
            // _started is set only after this assertion passes. If the command output lacks the
            // text, the next test's Start tries again.
            Assert.Contains("Grasshopper: definition", H.Command("_Grasshopper"));
            _started = true;
        }
    }

    [Fact]
    public void BootIngestsInstalledUserObjects()
    {
        Start();
        // An early return lets the test pass without checking any ingest.
        if (!_bootFileWritten) return;   // Grasshopper was started before this class ran
        // Ingested tools are listed upper-cased: the file named GhBootRing appears as GHBOOTRING,
        // and the test allows up to 30 s for it to show up.
        Assert.True(WaitTool("GHBOOTRING", 30), "boot ingest");
        Assert.StartsWith("[gh-ingested] Boot/GhBootRing", Tool("GHBOOTRING").GetProperty("agent_description").GetString());
        var run = Ok("dispatch_user_tool", new { name = "GHBOOTRING" });
        Assert.Equal("baked 1 object(s) from 'GhBootRing'", run.GetProperty("result").GetString());
    }

    [Fact]
    public void RunOpenDefinition()
    {
        Start();
        // Runs the open definition with Radius 3. It expects exactly one baked id and the Radius
        // output echoed as a list whose first item is 3.
        var r = Ok("gh_run", new { inputs = new { Radius = 3 }, outputs = new[] { "Circle", "Radius" } });
        Assert.True(r.GetProperty("solved").GetBoolean());
        Assert.Equal(1, r.GetProperty("ids").GetArrayLength());
        Assert.Equal(3, r.GetProperty("values").GetProperty("Radius")[0].GetDouble());
        var p = Props(r);
        // Reads the baked object's own properties: the radius must match to 9 decimals and the
        // origin must be AiCreated.
        Assert.Equal(3, p.GetProperty("radius").GetDouble(), 9);
        Assert.Equal("AiCreated", p.GetProperty("origin").GetString());

        // The string "3" is rejected as a type error rather than converted. Unknown input names
        // and unknown output names each get their own code.
        Assert.Equal("GH_INPUT_TYPE", Err("gh_run", new { inputs = new { Radius = "3" }, outputs = new[] { "Circle" } }));
        Assert.Equal("GH_INPUT_NOT_FOUND", Err("gh_run", new { inputs = new { Nope = 3 }, outputs = new[] { "Circle" } }));
        Assert.Equal("GH_OUTPUT_NOT_FOUND", Err("gh_run", new { inputs = new { Radius = 3 }, outputs = new[] { "Nope" } }));
    }

    [Fact]
    public void RunInstantiatedByNameAndGuid()
    {
        Start();
        // Instantiating Circle by name with Radius 2 must give a box from (-2,-2,0) to (2,2,0).
        // Rounding to 9 places absorbs floating-point noise.
        var byName = Props(Ok("gh_run", new { instantiate = "Circle", inputs = new { Radius = 2 } }));
        Assert.Equal(new[] { -2.0, -2, 0 }, byName.GetProperty("bbox_min").EnumerateArray().Select(e => Math.Round(e.GetDouble(), 9)));
        Assert.Equal(new[] { 2.0, 2, 0 }, byName.GetProperty("bbox_max").EnumerateArray().Select(e => Math.Round(e.GetDouble(), 9)));
        // Instantiates the same component by its Guid, this time addressing the input by its
        // nickname R instead of Radius.
        var byGuid = Props(Ok("gh_run", new { instantiate = "5c1a2e4b-7d3f-4a8e-9b61-0f2c8d7e3a94", inputs = new { R = 1.5 } }));
        Assert.Equal(1.5, byGuid.GetProperty("radius").GetDouble(), 9);
        Assert.Equal("GH_PROXY_NOT_FOUND", Err("gh_run", new { instantiate = "NoSuchComponent" }));
    }

    [Fact]
    public void CreateUserObjectRoundTrip()
    {
        Start();
        // The answer reports category veldetix even though no category is passed in the request.
        var r = Ok("gh_run", new { create_userobject = "GhTestRing", from = "Circle", subcategory = "Anelli", description = "anello", nickname = "GTR" });
        Assert.True(r.GetProperty("created").GetBoolean());
        Assert.Equal("veldetix", r.GetProperty("category").GetString());
        Assert.True(r.GetProperty("data_len").GetDouble() > 0);
        Assert.Equal(Path.Combine(Folder, "GhTestRing.ghuser"), r.GetProperty("path").GetString());
        Assert.True(File.Exists(r.GetProperty("path").GetString()));
        // Both a request without from and a name containing ../, which would leave Folder, must
        // fail with ARG_INVALID.
        Assert.Equal("ARG_INVALID", Err("gh_run", new { create_userobject = "GhTestRing" }));
        Assert.Equal("ARG_INVALID", Err("gh_run", new { create_userobject = "../GhEscape", from = "Circle" }));
    }

    [Fact]
    public void IngestSkipsHandAuthoredAndPrunes()
    {
        Start();
        // With the poller off, only the explicit gh_ingest_userobjects call below picks up the new
        // files, so its ingested and skipped lists are predictable.
        SetPoller(false);   // this test's own ingest runs alone
        try
        {
            // GhHand is saved as a hand-written tool before its user object exists. The ingest
            // must then list it under skipped, and dispatching it must still return "hand".
            Ok("save_tool", new { name = "GhHand", source = "public class Tool { public static string Run(){ return \"hand\"; } }" });
            Ok("gh_run", new { create_userobject = "GhHand", from = "Circle" });
            var made = Ok("gh_run", new { create_userobject = "GhIngRing", from = "Circle", subcategory = "Anelli" });
            var r = Ok("gh_ingest_userobjects", new { });
            // The partition value comes from the subcategory given when the user object was
            // created.
            var ing = r.GetProperty("ingested").EnumerateArray().First(e => e.GetProperty("name").GetString() == "GHINGRING");
            Assert.Equal("Anelli", ing.GetProperty("partition").GetString());
            Assert.Contains(r.GetProperty("skipped").EnumerateArray(), e => e.GetProperty("name").GetString() == "GhHand");
            Assert.StartsWith("[gh-ingested] Anelli/GhIngRing", Tool("GHINGRING").GetProperty("agent_description").GetString());
            Assert.Equal("baked 1 object(s) from 'GhIngRing'", Ok("dispatch_user_tool", new { name = "GHINGRING" }).GetProperty("result").GetString());
            Assert.Equal("hand", Ok("dispatch_user_tool", new { name = "GHHAND" }).GetProperty("result").GetString());

            // Both files are deleted, then gh_pull with prune runs. It must drop the ingested
            // GHINGRING but keep GHHAND, which was never ingested.
            File.Delete(made.GetProperty("path").GetString());
            File.Delete(Path.Combine(Folder, "GhHand.ghuser"));
            var pr = Ok("gh_pull", new { prune = true });
            Assert.Contains(pr.GetProperty("pruned").EnumerateArray(), e => e.GetString() == "GHINGRING");
            Assert.Equal(JsonValueKind.Undefined, Tool("GHINGRING").ValueKind);
            Assert.Equal(JsonValueKind.Object, Tool("GHHAND").ValueKind);
        }
        finally { SetPoller(true); }
    }

    [Fact]
    public void PollerIngestsDroppedUserObjectsUnlessDisabled()
    {
        Start();
        // With the poller on, the dropped file must become a tool within 30 s without any explicit
        // ingest call.
        Ok("gh_run", new { create_userobject = "GhPollRing", from = "Circle", subcategory = "Poll" });
        Assert.True(WaitTool("GHPOLLRING", 30), "poller ingest");
        SetPoller(false);
        try
        {
            Ok("gh_run", new { create_userobject = "GhQuietRing", from = "Circle" });
            // Five seconds with no tool is taken as proof that the flag stopped polling. After the
            // flag is turned back on, the same file must appear within 30 s.
            Assert.False(WaitTool("GHQUIETRING", 5), "gh_poller false stops the poller");
        }
        finally { SetPoller(true); }
        Assert.True(WaitTool("GHQUIETRING", 30), "poller back on");
    }
}
