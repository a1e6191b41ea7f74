/*
 * Checks host plumbing end to end: a child host run loads, starts the dispatcher and toggles the
 * palette, and the bridge's HTTP endpoint answers ping but refuses GETs and requests carrying a
 * web page's Origin. DSL tests cover references, assignment, loops, branches and error codes, plus
 * Rhino commands and the list_verbs vocabulary. Every test except the first goes through the
 * shared fixture.
 */
using System.Diagnostics;
using System.Net.Http;

namespace Veldetix.Tests;

[Collection("host")]
public class PlumbingTests
{
    private readonly HostFixture H;
    public PlumbingTests(HostFixture h) => H = h;

    [Fact]
    public void HostExampleLoadsRunsCommandsAndShutsDown()
    {
        var dir = Path.Combine(H.DataDir, "host-run");
        // The same child-process setup as in OnboardingTests, without a private TMPDIR.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(dir, "config")).FullName;
        psi.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
        psi.Environment["VELDETIX_PORT"] = "0";
        using var p = Process.Start(psi)!;
        // The first Robohino opens the palette and the second closes it, which the order check on
        // the output relies on.
        p.StandardInput.WriteLine("RobohinoDispatch");
        p.StandardInput.WriteLine("Robohino");
        p.StandardInput.WriteLine("Robohino");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        // Any port number is accepted.
        Assert.Matches(@"\[Robohino\] loaded - bridge su 127\.0\.0\.1:\d+", output);
        Assert.Contains("dispatcher attivo", output);
        Assert.True(output.IndexOf("palette aperta") < output.IndexOf("palette chiusa"), output);
    }

    [Fact]
    public void BridgeAnswersPingAndRefusesOtherRoutes()
    {
        Assert.True(H.Ok("""{"op":"ping"}""").GetProperty("stato_post").GetProperty("pong").GetBoolean());
        // The route accepts POST only; a GET on the same path is answered with 404.
        var get = new HttpClient().GetAsync($"http://127.0.0.1:{H.Port}/api/dsl").Result;
        Assert.Equal(404, (int)get.StatusCode);
        var page = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{H.Port}/api/dsl") { Content = new StringContent("""{"op":"ping"}""") };
        page.Headers.Add("Origin", "http://example.com");   // a web page's request
        Assert.Equal(404, (int)new HttpClient().SendAsync(page).Result.StatusCode);
    }

    [Fact]
    public void DslLanguageRefsAssignLoopsAndBranch()
    {
        // Results in stato_post are indexed by child position: index 0 is the first set_var, 1 is
        // first, 2 is last, and so on.
        var outs = H.Ok("""
        {"op":"sequence","children":[
          {"op":"set_var","args":{"name":"l","value":[10,20,30]}},
          {"op":"set_var","args":{"name":"first","value":{"$ref":"l.0"}}},
          {"op":"set_var","args":{"name":"last","value":{"$ref":"l.-1"}}},
          {"op":"ping","args":{"assign":"p"}},
          {"op":"for_each","args":{"list":{"$ref":"l"},"as":"x","body":{"op":"set_var","args":{"name":"y","value":{"$ref":"x"}}}}},
          {"op":"branch","args":{"cond":{"$ref":"p.pong"},"then":{"op":"set_var","args":{"name":"b","value":"si"}},"else":{"op":"set_var","args":{"name":"b","value":"no"}}}},
          {"op":"branch","args":{"cond":false,"then":{"op":"set_var","args":{"name":"z","value":{"$ref":"nessuno"}}},"else":{"op":"measure_distance","args":{"a":[0,0,0],"b":[6,8,0]}}}},
          {"op":"loop","args":{"count":2},"children":[{"op":"set_var","args":{"name":"k","value":{"$ref":"i"}}}]}
        ]}
        """).GetProperty("stato_post");
        // l.0 picks the first element, 10.
        Assert.Equal(10, outs[1].GetProperty("value").GetDouble());
        // A negative index counts from the end, so l.-1 is 30.
        Assert.Equal(30, outs[2].GetProperty("value").GetDouble());
        // for_each ran the body once per element of the three-item list.
        Assert.Equal(3, outs[4].GetProperty("count").GetDouble());
        // The second iteration bound x to 20.
        Assert.Equal(20, outs[4].GetProperty("results")[1].GetProperty("value").GetDouble());
        // p.pong reads a field of the ping result assigned to p; it is true, so the then branch
        // set "si".
        Assert.Equal("si", outs[5].GetProperty("value").GetString());
        // The condition is false, so the then branch with its unknown reference is never evaluated
        // and no error is raised; the else branch measures from (0,0,0) to (6,8,0), which is
        // sqrt(36 + 64) = 10.
        Assert.Equal(10, outs[6].GetProperty("distance").GetDouble());
        // The loop exposes its iteration index as i, counting from 0, so the second pass stores 1.
        Assert.Equal(1, outs[7][1].GetProperty("value").GetDouble());
    }

    [Fact]
    public void DslErrorsHaveCodes()
    {
        Assert.Equal("OP_UNKNOWN", H.Err("""{"op":"nope"}"""));
        Assert.Equal("DSL_PARSE", H.Err("{not json"));
        // Valid JSON without an op is still a parse error.
        Assert.Equal("DSL_PARSE", H.Err("""{"args":{}}"""));
        Assert.Equal("REF_UNKNOWN", H.Err("""{"op":"set_var","args":{"name":"a","value":{"$ref":"nessuno"}}}"""));
        // An existing list with an index outside it (-2 on a one-element list) gives ARG_INVALID,
        // not REF_UNKNOWN.
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"sequence","children":[{"op":"set_var","args":{"name":"l","value":[1]}},{"op":"set_var","args":{"name":"a","value":{"$ref":"l.-2"}}}]}"""));
    }

    [Fact]
    public void RhinoCommandsRunThroughRunScript()
    {
        Assert.Contains("dispatcher attivo", H.Command("_RobohinoDispatch"));
        var open = H.Command("Robohino");
        var again = H.Command("Robohino");
        // Whichever state the first call reports, the second must report the other, so the check
        // does not depend on the palette's state left by other tests.
        Assert.Contains(open.Contains("aperta") ? "chiusa" : "aperta", again);
        Assert.Contains("[Robohino] tool 'NESSUNO' fallito", H.Command("_RobohinoRunTool NESSUNO"));
    }

    [Fact]
    public void ListVerbsNamesTheCoreVocabulary()
    {
        var core = H.Ok("""{"op":"list_verbs"}""").GetProperty("stato_post").GetProperty("core");
        var names = core.EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Contains("ping", names);
        Assert.Contains("list_verbs", names);
        Assert.Contains("create_line", names);
    }
}
