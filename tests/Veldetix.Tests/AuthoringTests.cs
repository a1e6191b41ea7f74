/*
 * Tests that drive the host's DSL bridge with JSON requests of the form {op, args} to cover the
 * life of a user tool: saving and versioning, rollback, dispatch, promotion to the AI catalog,
 * rename, archiving delete, sandboxed snippet runs, execution logs and reloading after a restart.
 * Most tests go through the shared HostFixture, so tools saved by one test stay in that host; each
 * test uses its own AUT_ names so they don't collide. The restart test starts its own
 * RhinoHost.dll processes on a separate config and data directory, and posts over HTTP to the port
 * the host prints.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Veldetix.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so the host state they change, such as
/// exec blocking, is not seen halfway through by another test of this collection.
/// </summary>
[Collection("host")]
public class AuthoringTests
{
    private readonly HostFixture H;
    public AuthoringTests(HostFixture h) => H = h;

    /// <summary>
    /// The value is spliced into a C# string literal without escaping, so it must hold no quote or
    /// backslash; Src("v1") yields a Run that returns "v1". Tests compare read_self_source output
    /// with Src(...) exactly, which checks that the host keeps the source verbatim.
    /// </summary>
    private static string Src(string v) => "public class Tool { public static string Run(){ return \"" + v + "\"; } }";
    /// <summary>
    /// Anonymous property names serialize as written, so Body("save_tool", new { name = "x" })
    /// gives {"op":"save_tool","args":{"name":"x"}}, and snake_case keys such as new_name reach the
    /// host unchanged.
    /// </summary>
    private static string Body(string op, object args) => JsonSerializer.Serialize(new { op, args });
    /// <summary>
    /// Only the "stato_post" part of a successful reply is returned; Err gives the error code
    /// string that H.Err extracts.
    /// </summary>
    private JsonElement Ok(string op, object args) => H.Ok(Body(op, args)).GetProperty("stato_post");
    private string Err(string op, object args) => H.Err(Body(op, args));
    private static List<string> Names(JsonElement list) => list.EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();

    /// <summary>
    /// Versions rise only when the source changes, rollback switches the current version without
    /// dropping later ones, and unknown versions are refused.
    /// </summary>
    [Fact]
    public void SaveToolVersionsRollbackAndDispatch()
    {
        // The name is given in lower case and comes back as "AUT_LIFE", so names are stored
        // upper-cased.
        var s1 = Ok("save_tool", new { name = "aut_life", source = Src("v1"), description = "d" });
        Assert.True(s1.GetProperty("compiled").GetBoolean());
        Assert.Equal("AUT_LIFE", s1.GetProperty("name").GetString());
        Assert.Equal(1, s1.GetProperty("version").GetDouble());
        // Saving identical source reports bumped false and keeps version 1.
        var again = Ok("save_tool", new { name = "AUT_LIFE", source = Src("v1") });
        Assert.False(again.GetProperty("bumped").GetBoolean());
        Assert.Equal(1, again.GetProperty("version").GetDouble());
        // New source gives version 2 with a different hash, and dispatch then runs the newest
        // code.
        var s2 = Ok("save_tool", new { name = "AUT_LIFE", source = Src("v2") });
        Assert.Equal(2, s2.GetProperty("version").GetDouble());
        Assert.NotEqual(s1.GetProperty("hash").GetString(), s2.GetProperty("hash").GetString());
        Assert.Equal("v2", Ok("dispatch_user_tool", new { name = "AUT_LIFE" }).GetProperty("result").GetString());

        // After rollback to 1, dispatch, list_user_tools and run_smoke_test all see v1, yet
        // version 2 can still be read, so rollback keeps later versions.
        Assert.True(Ok("rollback_user_tool", new { name = "AUT_LIFE", version = 1 }).GetProperty("rolled_back").GetBoolean());
        Assert.Equal(Src("v1"), Ok("read_self_source", new { name = "AUT_LIFE" }).GetProperty("source").GetString());
        Assert.Equal("v1", Ok("dispatch_user_tool", new { name = "AUT_LIFE" }).GetProperty("result").GetString());
        Assert.Equal(1, Ok("list_user_tools", new { }).GetProperty("tools").EnumerateArray().Single(m => m.GetProperty("name").GetString() == "AUT_LIFE").GetProperty("version").GetDouble());
        Assert.Equal("v1", Ok("run_smoke_test", new { name = "AUT_LIFE" }).GetProperty("result").GetString());
        Assert.Equal(Src("v2"), Ok("read_self_source", new { name = "AUT_LIFE", version = 2 }).GetProperty("source").GetString());
        Assert.Equal("TOOL_NOT_FOUND", Err("rollback_user_tool", new { name = "AUT_LIFE", version = 9 }));
        Assert.Equal("TOOL_NOT_FOUND", Err("read_self_source", new { name = "AUT_LIFE", version = 9 }));
        // A source that fails to compile is refused as a request error, unlike compile_and_test
        // below.
        Assert.Equal("COMPILE_FAILED", Err("save_tool", new { name = "AUT_LIFE", source = "public class Tool {" }));
        // Log lines are tab-separated, with a status field such as ok.
        Assert.Contains("\tok\t", Ok("read_execution_logs", new { name = "AUT_LIFE" }).GetProperty("logs")[0].GetString());
    }

    /// <summary>
    /// compile_and_test reports compile errors inside a successful reply: compiled is false and the
    /// diagnostics carry compiler messages starting with "Error CS".
    /// </summary>
    [Fact]
    public void CompileAndTestReportsDiagnosticsOrSmokeResult()
    {
        var bad = Ok("compile_and_test", new { source = "public class Tool { public static string Run( { return \"x\"; } }" });
        Assert.False(bad.GetProperty("compiled").GetBoolean());
        Assert.Contains(bad.GetProperty("diagnostics").EnumerateArray(), d => d.GetString().StartsWith("Error CS"));
        // Run returns the int 6 (1+2+3), and smoke_result holds it as the string "6", so results
        // come back as text.
        var good = Ok("compile_and_test", new { source = "using System.Linq; public class Tool { public static int Run(){ return new[]{1,2,3}.Sum(); } }" });
        Assert.True(good.GetProperty("compiled").GetBoolean());
        Assert.Equal("6", good.GetProperty("smoke_result").GetString());
    }

    /// <summary>
    /// Promotion needs an agent description, puts the tool in the catalog and makes it a DSL op of
    /// its own; disable, enable and demote then move it in and out.
    /// </summary>
    [Fact]
    public void PromotionCatalogDisableEnableDemote()
    {
        Ok("save_tool", new { name = "AUT_CAT", source = Src("cat") });
        // Without agent_description, promote fails with ARG_MISSING.
        Assert.Equal("ARG_MISSING", Err("promote_tool", new { name = "AUT_CAT" }));
        Assert.Equal("TOOL_NOT_FOUND", Err("promote_tool", new { name = "AUT_NESSUNO" }));
        Ok("update_tool_metadata", new { name = "AUT_CAT", agent_description = "restituisce cat" });
        Assert.True(Ok("promote_tool", new { name = "AUT_CAT" }).GetProperty("in_catalog").GetBoolean());
        var cat = Ok("list_ai_catalog_tools", new { }).GetProperty("catalog");
        Assert.Contains(cat.EnumerateArray(), m => m.GetProperty("name").GetString() == "AUT_CAT" && m.GetProperty("agent_description").GetString() == "restituisce cat");
        // Once promoted, the tool is callable as op "aut_cat" directly, with no
        // dispatch_user_tool.
        Assert.Equal("cat", H.Ok("""{"op":"aut_cat"}""").GetProperty("stato_post").GetProperty("result").GetString());
        // The first child saves its reply under "r" through args.assign, and set_var reads
        // r.result through {"$ref"}; the sequence's stato_post is an array with one entry per
        // child, so [1] is set_var's and its value must be "cat".
        Assert.Equal("cat", H.Ok("""{"op":"sequence","children":[{"op":"aut_cat","args":{"assign":"r"}},{"op":"set_var","args":{"name":"x","value":{"$ref":"r.result"}}}]}""").GetProperty("stato_post")[1].GetProperty("value").GetString());

        Ok("disable_tool", new { name = "AUT_CAT" });
        Assert.DoesNotContain("AUT_CAT", Names(Ok("list_ai_catalog_tools", new { }).GetProperty("catalog")));
        // A disabled tool leaves the catalog and its op name is no longer known.
        Assert.Equal("OP_UNKNOWN", H.Err("""{"op":"aut_cat"}"""));
        Ok("enable_tool", new { name = "AUT_CAT" });
        Assert.Contains("AUT_CAT", Names(Ok("list_ai_catalog_tools", new { }).GetProperty("catalog")));
        // Demote takes it out of the catalog again, and list_user_tools then shows both promoted
        // and in_catalog as false.
        Ok("demote_tool", new { name = "AUT_CAT" });
        Assert.DoesNotContain("AUT_CAT", Names(Ok("list_ai_catalog_tools", new { }).GetProperty("catalog")));
        var t = Ok("list_user_tools", new { }).GetProperty("tools").EnumerateArray().Single(m => m.GetProperty("name").GetString() == "AUT_CAT");
        Assert.False(t.GetProperty("promoted").GetBoolean());
        Assert.False(t.GetProperty("in_catalog").GetBoolean());
        Assert.Equal("TOOL_NOT_FOUND", Err("update_tool_metadata", new { name = "AUT_NESSUNO", description = "x" }));
    }

    /// <summary>
    /// Rename refuses a name already in use as an op or tool (checked case-insensitively against
    /// AUT_OTHER) or one with a space, moves the tool, source and command alias to the new name,
    /// and delete archives the tool rather than erasing its files.
    /// </summary>
    [Fact]
    public void RenameRefusalsRenameAndArchivingDelete()
    {
        Ok("save_tool", new { name = "AUT_REN", source = Src("ren") });
        Ok("save_tool", new { name = "AUT_OTHER", source = Src("other") });
        Assert.Equal("RENAME_FAILED", Err("rename_tool", new { name = "AUT_REN", new_name = "ping" }));
        Assert.Equal("RENAME_FAILED", Err("rename_tool", new { name = "AUT_REN", new_name = "aut_other" }));
        Assert.Equal("RENAME_FAILED", Err("rename_tool", new { name = "AUT_REN", new_name = "a b" }));
        var r = Ok("rename_tool", new { name = "AUT_REN", new_name = "aut_ren2" });
        Assert.Equal("AUT_REN2", r.GetProperty("name").GetString());
        Assert.Equal("ren", Ok("dispatch_user_tool", new { name = "AUT_REN2" }).GetProperty("result").GetString());
        Assert.Equal("TOOL_NOT_FOUND", Err("dispatch_user_tool", new { name = "AUT_REN" }));
        Assert.Equal(Src("ren"), Ok("read_self_source", new { name = "AUT_REN2" }).GetProperty("source").GetString());
        // The aliases are read through H.Ui; the new name must be registered and the old one gone.
        Assert.Contains("AUT_REN2", H.Ui(() => Rhino.ApplicationSettings.CommandAliasList.GetNames()));
        Assert.DoesNotContain("AUT_REN", H.Ui(() => Rhino.ApplicationSettings.CommandAliasList.GetNames()));

        // After delete the tool cannot be dispatched, read or listed, but its folder under
        // veldetix-tools-archive is named AUT_REN2- plus a suffix and still holds v1.cs.
        Assert.True(Ok("delete_user_tool", new { name = "AUT_REN2" }).GetProperty("archived").GetBoolean());
        Assert.Equal("TOOL_NOT_FOUND", Err("dispatch_user_tool", new { name = "AUT_REN2" }));
        Assert.Equal("TOOL_NOT_FOUND", Err("read_self_source", new { name = "AUT_REN2" }));
        Assert.DoesNotContain("AUT_REN2", Names(Ok("list_user_tools", new { }).GetProperty("tools")));
        var arch = Path.Combine(H.DataDir, "config", "McNeel", "Rhinoceros", "veldetix-tools-archive");
        Assert.Contains(Directory.GetDirectories(arch), d => Path.GetFileName(d).StartsWith("AUT_REN2-") && File.Exists(Path.Combine(d, "v1.cs")));
    }

    /// <summary>
    /// 6*7 gives "42"; execute_script takes the same kind of source, and Point3d(1,2,2) lies
    /// sqrt(1+4+4) = 3 from the origin, giving "3".
    /// </summary>
    [Fact]
    public void ExecSnippetsGatesLogsAndIntrospection()
    {
        Assert.Equal("42", Ok("exec_csharp", new { source = "public class Tool { public static int Run(){ return 6*7; } }" }).GetProperty("result").GetString());
        Assert.Equal("3", Ok("execute_script", new { source = "public class Tool { public static double Run(){ return new Rhino.Geometry.Point3d(1,2,2).DistanceTo(Rhino.Geometry.Point3d.Origin); } }" }).GetProperty("result").GetString());
        // A using of System.IO is refused before the snippet runs.
        Assert.Equal("BLOCKED_NAMESPACE", Err("exec_csharp", new { source = "using System.IO; public class Tool { public static string Run(){ return File.ReadAllText(\"/etc/hostname\"); } }" }));
        // The finally turns blocking off again, so a failed assertion cannot leave exec denied for
        // the later tests that share this host.
        try
        {
            Ok("set_exec_blocking", new { enabled = true });
            Assert.Equal("EXEC_DENIED", Err("exec_csharp", new { source = Src("x") }));
            Assert.Equal("EXEC_DENIED", Err("save_tool", new { name = "AUT_DENIED", source = Src("x") }));
        }
        finally { Ok("set_exec_blocking", new { enabled = false }); }
        // With limit 4 exactly four EXEC entries come back; the fourth must be a failure and at
        // least one must be ok.
        var logs = Ok("read_execution_logs", new { name = "EXEC", limit = 4 }).GetProperty("logs").EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Equal(4, logs.Count);
        Assert.Contains("\tfail\t", logs[3]);
        Assert.Contains(logs, l => l.Contains("\tok\t"));
        // The same snippet with two spaces after using is still blocked, so the check is not
        // fooled by extra whitespace.
        Assert.Equal("BLOCKED_NAMESPACE", Err("exec_csharp", new { source = "using  System.IO; public class Tool { public static string Run(){ return File.ReadAllText(\"/etc/hostname\"); } }" }));
        // A collectible load context disappears only once the garbage collector has reclaimed it,
        // so up to ten collections are forced before the check that no veldetix_usertool context
        // is left.
        for (int i = 0; i < 10 && System.Runtime.Loader.AssemblyLoadContext.All.Any(c => c.Name == "veldetix_usertool"); i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
        Assert.DoesNotContain(System.Runtime.Loader.AssemblyLoadContext.All, c => c.Name == "veldetix_usertool");   // each run's context is unloaded

        // inspect_dot_net_api lists a type's method names; an unknown type gives found false
        // rather than an error.
        var p = Ok("inspect_dot_net_api", new { type = "Rhino.Geometry.Point3d" });
        Assert.True(p.GetProperty("found").GetBoolean());
        Assert.Contains(p.GetProperty("methods").EnumerateArray(), m => m.GetString().Contains("DistanceTo"));
        Assert.False(Ok("inspect_dot_net_api", new { type = "Nessuno.TipoInesistente" }).GetProperty("found").GetBoolean());
    }

    [Fact]
    public void AuthoringSelfTestPasses()
    {
        // r.ToString() is the failure message, so a failed self-test shows the whole report; more
        // than 20 checks must pass.
        var r = Ok("run_authoring_selftest", new { });
        Assert.True(r.GetProperty("failed").GetInt32() == 0, r.ToString());
        Assert.True(r.GetProperty("passed").GetInt32() > 20);
    }

    /// <summary>
    /// A tool saved in one host process must be reloaded by a second process that uses the same
    /// directory, where it runs through its alias; an unknown tool name must be reported as failed.
    /// </summary>
    [Fact]
    public void ToolsSurviveRestartWithAliases()
    {
        var dir = Path.Combine(H.DataDir, "auth-restart");
        using (var p1 = StartHost(dir))
        {
            string line, port = null;
            while (port == null && (line = p1.StandardOutput.ReadLine()) != null)
                port = Regex.Match(line, @"bridge su 127\.0\.0\.1:(\d+)") is { Success: true } m ? m.Groups[1].Value : null;
            Assert.NotNull(port);
            var src = "public class Tool { public static string Run(){ Rhino.RhinoApp.WriteLine(\"ciao da AUT_BOOT\"); return \"b\"; } }";
            var resp = new HttpClient().PostAsync($"http://127.0.0.1:{port}/api/dsl", new StringContent(Body("save_tool", new { name = "AUT_BOOT", source = src }))).Result;
            Assert.Contains("\"success\":true", resp.Content.ReadAsStringAsync().Result);
            // The test expects the host to exit once its input closes; the rest of the output is
            // read before WaitForExit so that a full output pipe cannot keep the child blocked.
            p1.StandardInput.Close();
            p1.StandardOutput.ReadToEnd();
            Assert.True(p1.WaitForExit(60000));
        }
        using var p2 = StartHost(dir);
        // "AUT_BOOT" is sent as a bare command, so the reloaded tool must also be registered as an
        // alias; its WriteLine text must then appear in the output.
        p2.StandardInput.WriteLine("AUT_BOOT");
        p2.StandardInput.WriteLine("RobohinoRunTool AUT_NESSUNO");
        p2.StandardInput.Close();
        var output = p2.StandardOutput.ReadToEnd();
        Assert.True(p2.WaitForExit(60000));
        Assert.Contains("[Robohino] 1 user-tool ricaricati a boot", output);
        Assert.Contains("ciao da AUT_BOOT", output);
        Assert.Contains("[Robohino] tool 'AUT_NESSUNO' fallito", output);
    }

    /// <summary>
    /// Runs RhinoHost.dll from the test output folder through dotnet; both XDG directories point
    /// inside dir, so two calls with the same dir share saved tools while staying apart from the
    /// fixture's host.
    /// </summary>
    private static Process StartHost(string dir)
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // Redirecting input and output requires UseShellExecute to be false.
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        psi.Environment["VELDETIX_PORT"] = "0";
        return Process.Start(psi)!;
    }
}
