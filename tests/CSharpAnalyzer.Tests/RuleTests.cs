using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using MiviBex.CSharpAnalyzer.Analysis;
using MiviBex.CSharpAnalyzer.Models;
using Xunit;

namespace MiviBex.CSharpAnalyzer.Tests;

public class RuleTests
{
    private static (Compilation Compilation, SyntaxTree Tree) Compile(string code)
    {
        var tree = CSharpSyntaxTree.ParseText("using System; using Microsoft.Extensions.DependencyInjection;\n" + code, path: "Sample.cs");
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create("Sample", [tree], references, new(OutputKind.DynamicallyLinkedLibrary));
        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
        return (compilation, tree);
    }

    private static ExecutionFlow Flow(string method)
    {
        var (compilation, tree) = Compile("class C { " + method + " }");
        var declaration = tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>().Single();
        return ExecutionFlowBuilder.Build(declaration, compilation.GetSemanticModel(tree), _ => null, default);
    }

    private static string[] From(ExecutionFlow flow, string label) =>
        flow.edges.Where(e => flow.nodes.Single(n => n.id == e.source).label == label).Select(e => e.kind + " " + e.label + " " + flow.nodes.Single(n => n.id == e.target).label).ToArray();

    [Fact]
    public void Thrown_exceptions_reach_the_first_matching_catch_or_leave_unhandled()
    {
        var flow = Flow("""
            void M(int x)
            {
                try { if (x > 0) throw new ArgumentException(); throw new NotSupportedException(); }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
            """);
        Assert.Equal(["exception catch ArgumentException Empty block"], From(flow, "throw new ArgumentException()"));
        Assert.Equal(["exception unhandled exception Unhandled exception"], From(flow, "throw new NotSupportedException()"));
    }

    [Fact]
    public void A_catch_filter_branches_true_into_its_handler_and_false_onwards()
    {
        var flow = Flow("""
            void M(string s)
            {
                try { Console.WriteLine(s); }
                catch (Exception e) when (e.Message == s) { Console.WriteLine(1); }
            }
            """);
        Assert.Equal(["false false Unhandled exception", "true true Console.WriteLine(1);"], From(flow, "(e.Message == s)").Order());
    }

    [Fact]
    public void Finally_code_runs_on_the_return_path()
    {
        var flow = Flow("int M() { try { return 1; } finally { Console.WriteLine(2); } }");
        Assert.Equal(["next  Console.WriteLine(2);"], From(flow, "return 1"));
        Assert.Contains(flow.edges, e => e.source.Contains(":cleanup:") && flow.nodes.Single(n => n.id == e.target).kind == "exit");
    }

    [Fact]
    public void Registrations_by_typeof_narrow_implementations_and_factories_admit_all()
    {
        var (compilation, tree) = Compile("""
            interface IA { void Run(); }
            class A1 : IA { public void Run() { } }
            class A2 : IA { public void Run() { } }
            interface IB { void Go(); }
            class B1 : IB { public void Go() { } }
            class B2 : IB { public void Go() { } }
            static class Setup
            {
                static void Register(IServiceCollection services)
                {
                    services.AddScoped(typeof(IA), typeof(A1));
                    services.AddScoped<IB>(_ => new B1());
                }
            }
            """);
        var project = ProjectId.CreateNewId();
        var model = compilation.GetSemanticModel(tree);
        var types = tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>()
            .Select(d => new RuntimeConnections.TypeDeclaration(project, model.GetDeclaredSymbol(d)!)).ToList();
        var runtime = new RuntimeConnections(types, [(project, compilation)],
            (method, _) => method.Locations.Any(l => l.IsInSource) ? method.ContainingType.Name + "." + method.Name : null, (_, _) => true, default);
        Assert.Equal(["IA.Run A1.Run", "IB.Go B1.Go", "IB.Go B2.Go"],
            runtime.Implementations.SelectMany(pair => pair.Value.Select(target => pair.Key + " " + target)).Order());
    }

    [Fact]
    public void Discover_prefers_a_solution_skips_build_folders_and_refuses_other_files()
    {
        var root = Worker.Sample(("App.csproj", ""), ("App.cs", ""), ("sub/All.sln", ""), ("bin/Out.sln", ""));
        Assert.Equal([Path.Combine(root, "sub/All.sln")], Utils.Discover(root));
        File.Delete(Path.Combine(root, "sub/All.sln"));
        Assert.Equal([Path.Combine(root, "App.csproj")], Utils.Discover(root));
        Assert.Throws<InvalidOperationException>(() => Utils.Discover(Path.Combine(root, "App.cs")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void An_unknown_request_type_reads_as_unknown()
    {
        var request = JsonSerializer.Deserialize<WorkerRequest>("""{"version":1,"type":"reindex"}""")!;
        Assert.Equal(RequestType.Unknown, request.type);
        Assert.Empty(request.changed_paths);
    }
}
