using System.Text.Json;
using Xunit;

namespace MiviBex.CSharpAnalyzer.Tests;

/// <summary>One worker session on a library and an app with top-level statements.</summary>
public sealed class TwoProjectSession : IDisposable
{
    public const string Lib = "csharp:Lib/Lib.csproj:net10.0:Debug:AnyCPU:";
    public const string App = "csharp:App/App.csproj:net10.0:Debug:AnyCPU:";
    public readonly string Root = Worker.Sample(
        ("Lib/Lib.csproj", Worker.Project()),
        ("Lib/Lib.cs", """
            namespace Lib;
            public class Foo { public Foo() { } }
            public class Calculator
            {
                private readonly object gate = new();
                public int Helper(int value) => value + 1;
                public int Process(int count)
                {
                    var total = 0;
                    var foo = new Foo();
                    if (count > 10) total = Helper(count);
                    else total = -1;
                    for (var i = 0; i < count; i++) total += i;
                    try { total = Helper(total); }
                    catch (InvalidOperationException) { total = 0; }
                    finally { total++; }
                    return total;
                }
                public void Locked() { lock (gate) { Helper(1); } }
            }
            """),
        ("App/App.csproj", Worker.Project("<ProjectReference Include=\"../Lib/Lib.csproj\" />", "Exe")),
        ("App/Program.cs", "Console.WriteLine(new Lib.Calculator().Process(3));"));
    public readonly List<JsonElement> Lines;
    public readonly int ExitCode;

    public TwoProjectSession()
    {
        using var worker = new Worker();
        worker.Until("ready");
        worker.Send(Worker.Index("full", Root));
        worker.Send(Worker.Index("second", Root));
        worker.Until("index_complete", "full");
        worker.Send(Worker.Index("cancelled", Root));
        worker.Send("""{"version":1,"type":"cancel","request_id":"cancelled"}""");
        worker.Until("error", "cancelled");
        worker.Send(Worker.Index("app", Root, false, Path.Combine(Root, "App/Program.cs")));
        worker.Until("index_complete", "app");
        worker.Send(Worker.Index("lib", Root, false, Path.Combine(Root, "Lib/Lib.cs")));
        worker.Until("index_complete", "lib");
        worker.Send("not json");
        worker.Send("""{"version":2,"type":"index","request_id":"other-version","root_path":"/"}""");
        worker.Send(Worker.Index("missing", Path.Combine(Root, "nowhere")));
        worker.Until("error", "missing");
        worker.Send(Worker.Index("shutdown", Root));
        worker.Send("""{"version":1,"type":"shutdown"}""");
        ExitCode = worker.Exit();
        worker.Until("error", "shutdown");
        Lines = worker.Lines;
    }

    public JsonElement Node(string requestId, string id) => Lines.Items("node_batch", requestId).Single(n => n.Str("id") == id);

    public void Dispose() => Directory.Delete(Root, true);
}

public class WorkerTests(TwoProjectSession session) : IClassFixture<TwoProjectSession>
{
    private const string Process = TwoProjectSession.Lib + "M:Lib.Calculator.Process(System.Int32)";
    private const string Helper = TwoProjectSession.Lib + "M:Lib.Calculator.Helper(System.Int32)";
    private const string FooConstructor = TwoProjectSession.Lib + "M:Lib.Foo.#ctor";
    private const string EntryPoint = TwoProjectSession.App + "entry-point";

    [Fact]
    public void Starts_with_ready_naming_sdk_and_framework()
    {
        var ready = session.Lines[0];
        Assert.Equal("ready", ready.Str("type"));
        Assert.False(string.IsNullOrEmpty(ready.Str("sdk")));
        Assert.StartsWith(".NET", ready.Str("framework"));
    }

    [Fact]
    public void Full_index_streams_scopes_nodes_and_call_edges_across_projects()
    {
        var full = session.Lines.Where(l => l.Str("request_id") == "full").ToList();
        var started = full.FindIndex(l => l.Str("type") == "index_started");
        Assert.Contains(full.Take(started), l => l.Str("type") == "progress");
        string[] scopes = ["App/App.csproj:net10.0:Debug:AnyCPU", "Lib/Lib.csproj:net10.0:Debug:AnyCPU"];
        Assert.Equal(scopes, full[started].Strings("all_scopes").Order());
        Assert.Equal(scopes, full[started].Strings("affected_scopes").Order());
        Assert.Contains(Path.Combine(session.Root, "Lib"), full[started].Strings("watch_roots"));
        var nodes = session.Lines.Items("node_batch", "full").ToList();
        Assert.Equal([EntryPoint, Helper, TwoProjectSession.Lib + "M:Lib.Calculator.Locked", Process, FooConstructor], nodes.Select(n => n.Str("id")).Order());
        Assert.Equal("entry_point", session.Node("full", EntryPoint).Str("kind"));
        var edges = session.Lines.Items("edge_batch", "full").ToList();
        Assert.Contains(edges, e => e.Str("kind") == "calls" && e.Str("source") == EntryPoint && e.Str("target") == Process);
        var complete = full.Single(l => l.Str("type") == "index_complete");
        Assert.Equal(nodes.Count, complete.GetProperty("nodes").GetInt32());
        Assert.Equal(edges.Count, complete.GetProperty("edges").GetInt32());
        Assert.Equal(7, complete.GetProperty("change_seq").GetInt64());
    }

    [Fact]
    public void Nodes_carry_semantic_tokens_and_references_to_other_nodes()
    {
        var metadata = session.Node("full", Process).GetProperty("editor_metadata");
        var kinds = metadata.GetProperty("tokens").EnumerateArray().Select(t => t.Str("kind")).ToHashSet();
        Assert.Superset(new HashSet<string?> { "parameter", "variable", "method", "class" }, kinds);
        var targets = metadata.GetProperty("references").EnumerateArray().Select(r => r.Str("target_id")).ToHashSet();
        Assert.Superset(new HashSet<string?> { Helper, FooConstructor }, targets);
    }

    [Fact]
    public void Nodes_carry_execution_flow_with_branches_loops_and_exception_regions()
    {
        var flow = session.Node("full", Process).GetProperty("execution_flow");
        Assert.Equal("available", flow.Str("status"));
        var nodes = flow.GetProperty("nodes").EnumerateArray().ToDictionary(n => n.Str("id")!, n => n.Str("kind"));
        var edges = flow.GetProperty("edges").EnumerateArray().ToList();
        var condition = nodes.Single(n => n.Value == "condition").Key;
        Assert.Equal(["false", "true"], edges.Where(e => e.Str("source") == condition).Select(e => e.Str("kind")).Order());
        Assert.Single(flow.GetProperty("loops").EnumerateArray());
        Assert.Equal(["catch", "finally", "loop", "try", "try_catch"], flow.GetProperty("regions").EnumerateArray().Select(r => r.Str("kind")).Order());
        var catchRegion = flow.GetProperty("regions").EnumerateArray().Single(r => r.Str("kind") == "catch").Strings("node_ids");
        Assert.Contains(edges, e => e.Str("kind") == "exception" && catchRegion.Contains(e.Str("target")));
        var locked = session.Node("full", TwoProjectSession.Lib + "M:Lib.Calculator.Locked").GetProperty("execution_flow");
        Assert.Equal("unsupported", locked.Str("status"));
        Assert.Contains("lock", locked.Str("message"));
    }

    [Fact]
    public void Incremental_index_covers_changed_projects_and_their_dependents()
    {
        string[] Affected(string id) => session.Lines.Single(l => l.Str("type") == "index_started" && l.Str("request_id") == id).Strings("affected_scopes");
        Assert.Equal(["App/App.csproj:net10.0:Debug:AnyCPU"], Affected("app"));
        Assert.Equal([EntryPoint], session.Lines.Items("node_batch", "app").Select(n => n.Str("id")));
        Assert.Equal(["App/App.csproj:net10.0:Debug:AnyCPU", "Lib/Lib.csproj:net10.0:Debug:AnyCPU"], Affected("lib").Order());
    }

    [Fact]
    public void Cancel_stops_the_running_index_and_the_worker_reads_on()
    {
        Assert.Equal("cancelled", session.Lines.Single(l => l.Str("request_id") == "cancelled" && l.Str("type") == "error").Str("code"));
        Assert.DoesNotContain(session.Lines, l => l.Str("request_id") == "cancelled" && l.Str("type") == "index_complete");
        Assert.Contains(session.Lines, l => l.Str("request_id") == "app" && l.Str("type") == "index_complete");
    }

    [Fact]
    public void A_second_index_while_one_runs_is_busy()
    {
        Assert.Equal("busy", session.Lines.Single(l => l.Str("request_id") == "second").Str("code"));
        Assert.Contains(session.Lines, l => l.Str("request_id") == "full" && l.Str("type") == "index_complete");
    }

    [Fact]
    public void Bad_input_is_reported_and_other_versions_are_ignored()
    {
        var invalid = session.Lines.Single(l => l.Str("code") == "invalid_request");
        Assert.False(invalid.TryGetProperty("request_id", out _));
        Assert.Equal("index_failed", session.Lines.Single(l => l.Str("request_id") == "missing").Str("code"));
        Assert.DoesNotContain(session.Lines, l => l.Str("request_id") == "other-version");
    }

    [Fact]
    public void Shutdown_cancels_the_running_index_and_exits_zero()
    {
        Assert.Equal("cancelled", session.Lines.Single(l => l.Str("request_id") == "shutdown" && l.Str("type") == "error").Str("code"));
        Assert.Equal(0, session.ExitCode);
    }
}
