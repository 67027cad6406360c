/*
 * Restores, then loads C# solutions and projects into one MSBuild workspace for analysis.
 * LoadWithRestore runs dotnet restore on every path first, turning failures into DependencyWarning
 * records instead of errors, then opens each path and adds the workspace diagnostics that open
 * raised as further warnings. Progress is sent before each restore and load step.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using MiviBex.CSharpAnalyzer.Models;

namespace MiviBex.CSharpAnalyzer.Analysis;

internal sealed record DependencyWarning(string code, string message, string? file_path);

internal static class WorkspaceLoader
{
    public static async Task<(MSBuildWorkspace Workspace, Solution Solution, List<DependencyWarning> Warnings)> LoadWithRestore(string[] paths, WorkerRequest request, ProtocolWriter output, CancellationToken token)
    {
        var warnings = new List<DependencyWarning>();
        foreach (string path in paths)
        {
            await output.Send(ResponseType.Progress, request.request_id, request.project_id, stage: "restore", detail: path);
            // A failed restore does not stop loading; its message becomes a restore_failed warning
            // for that path.
            if (await Restore(path, token) is { } failure) warnings.Add(new("restore_failed", failure, path));
        }
        var workspace = MSBuildWorkspace.Create();
        try
        {
            foreach (string path in paths)
            {
                // Skips a path already loaded, such as a project that an earlier solution in the
                // list pulled in.
                if (workspace.CurrentSolution.Projects.Any(p => Utils.SamePath(p.FilePath, path))) continue;
                await output.Send(ResponseType.Progress, request.request_id, request.project_id, stage: "load", detail: path);
                // Diagnostics accumulate across opens, so this count lets Skip keep only those
                // added by this path.
                int seen = workspace.Diagnostics.Count;
                if (path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)) await workspace.OpenSolutionAsync(path, cancellationToken: token);
                else await workspace.OpenProjectAsync(path, cancellationToken: token);
                warnings.AddRange(workspace.Diagnostics.Skip(seen).Select(d => new DependencyWarning("workspace_" + JsonNamingPolicy.SnakeCaseLower.ConvertName(d.Kind.ToString()), d.Message, path)));
            }
            return (workspace, workspace.CurrentSolution, warnings);
        }
        catch
        {
            // The caller owns the workspace only on success; otherwise it is disposed before the
            // exception propagates.
            workspace.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the project file itself: a value of a;b gives a, and a file with neither element gives
    /// an empty string.
    /// </summary>
    public static string FirstFramework(string projectFilePath) =>
        XDocument.Load(projectFilePath).Descendants().FirstOrDefault(e => e.Name.LocalName is "TargetFramework" or "TargetFrameworks")?.Value.Split(';')[0].Trim() ?? "";

    private static async Task<string?> Restore(string path, CancellationToken token)
    {
        using var process = Process.Start(new ProcessStartInfo("dotnet", ["restore", path]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true })!;
        using var kill = token.Register(() => process.Kill(true));
        // Both streams are drained while waiting, so a full output pipe cannot keep the process
        // from exiting.
        var stdout = process.StandardOutput.ReadToEndAsync(token);
        var stderr = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        if (process.ExitCode == 0) return null;
        // Keeps distinct trimmed lines containing error, falling back to the exit code when none
        // match.
        var errors = (await stdout + await stderr).Split('\n').Select(l => l.Trim()).Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
        return errors.Count > 0 ? string.Join("\n", errors) : "dotnet restore exited with code " + process.ExitCode + ".";
    }
}
