using System.Text.Json;
using Xunit;

namespace MiviBex.CSharpAnalyzer.Tests;

public class RuntimeTests
{
    private const string Core = "csharp:Core/Core.csproj:net10.0:Debug:AnyCPU:M:Core.";

    [Fact]
    public void Interfaces_DI_and_MediatR_give_runtime_edges_and_widen_an_incremental_index()
    {
        var root = Worker.Sample(
            ("Core/Core.csproj", Worker.Project("""<PackageReference Include="MediatR" Version="12.5.0" /><PackageReference Include="Microsoft.Extensions.DependencyInjection.Abstractions" Version="10.0.0" />""")),
            ("Core/Code.cs", """
                using MediatR;
                using Microsoft.Extensions.DependencyInjection;
                namespace Core;
                public interface IA { void Run(); }
                public class A1 : IA { public void Run() { } }
                public class A2 : IA { public void Run() { } }
                public interface IB { void Go(); }
                public class B1 : IB { public void Go() { } }
                public class B2 : IB { public void Go() { } }
                public record Ping(string Text) : IRequest<string>;
                public class PingHandler : IRequestHandler<Ping, string>
                {
                    public Task<string> Handle(Ping request, CancellationToken cancellationToken) => Task.FromResult(request.Text);
                }
                public interface IP<T> { void Put(T value); }
                public class P1<T> : IP<T> { public void Put(T value) { } }
                public class P2 : IP<int> { public void Put(int value) { } }
                public static class Setup { public static void Register(IServiceCollection services) => services.AddScoped<IA, A1>().AddScoped(typeof(IP<>), typeof(P1<>)); }
                """),
            ("Svc/Svc.csproj", Worker.Project("<ProjectReference Include=\"../Core/Core.csproj\" />")),
            ("Svc/Caller.cs", "namespace Svc; public class Caller { public Task<string> Call(MediatR.ISender sender) => sender.Send(new Core.Ping(\"x\")); }"));
        using var worker = new Worker();
        worker.Send(Worker.Index("r", root, false, Path.Combine(root, "Svc/Caller.cs")));
        worker.Until("index_complete", "r");
        Directory.Delete(root, true);

        Assert.Equal(2, worker.Lines.Single(l => l.Str("type") == "index_started").Strings("affected_scopes").Length);
        var edges = worker.Lines.Items("edge_batch", "r").Where(e => e.Str("kind") != "calls")
            .Select(e => $"{e.Str("kind")} {e.Str("source")} {e.Str("target")}").Order();
        Assert.Equal([
            "dispatches csharp:Svc/Svc.csproj:net10.0:Debug:AnyCPU:M:Svc.Caller.Call(MediatR.ISender) " + Core + "PingHandler.Handle(Core.Ping,System.Threading.CancellationToken)",
            $"implements {Core}IA.Run {Core}A1.Run",
            $"implements {Core}IB.Go {Core}B1.Go",
            $"implements {Core}IB.Go {Core}B2.Go",
            $"implements {Core}IP`1.Put(`0) {Core}P1`1.Put(`0)"], edges);
        var contract = worker.Lines.Items("node_batch", "r").Single(n => n.Str("id") == Core + "IA.Run");
        Assert.Equal("empty", contract.GetProperty("execution_flow").Str("status"));
    }

    [Fact]
    public void A_missing_project_reference_gives_warnings_before_the_index_goes_on()
    {
        var root = Worker.Sample(
            ("App/App.csproj", Worker.Project("<ProjectReference Include=\"../Missing/Missing.csproj\" />", "Exe")),
            ("App/Program.cs", "Console.WriteLine(1);"));
        using var worker = new Worker();
        worker.Send(Worker.Index("r", Path.Combine(root, "App/App.csproj")));
        worker.Until("index_complete", "r");
        Directory.Delete(root, true);

        var started = worker.Lines.FindIndex(l => l.Str("type") == "index_started");
        var warnings = worker.Lines.Take(started).Where(l => l.Str("type") == "warning").ToList();
        Assert.NotEmpty(warnings);
        Assert.All(warnings, w => Assert.False(string.IsNullOrEmpty(w.Str("code"))));
        Assert.Contains(warnings, w => w.Str("message")!.Contains("Missing.csproj"));
    }
}
