/*
 * Runs the analyzer as a line-based worker over standard input and output. After locating MSBuild
 * and announcing readiness, it reads one JSON request per line and runs at most one indexing job
 * at a time on the thread pool. Cancel requests are routed to that job, and the loop stops on
 * shutdown or end of input. The job clears the shared active request id itself, and the read loop
 * checks that id to decide whether another index may start.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Build.Locator;
using MiviBex.CSharpAnalyzer.Analysis;
using MiviBex.CSharpAnalyzer.Models;

namespace MiviBex.CSharpAnalyzer;

public static class Program
{
    public static async Task<int> Main()
    {
        // UTF-8 without a byte order mark keeps BOM bytes from prefixing the first protocol line.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        var output = new ProtocolWriter();
        // Exits with 1 when MSBuild can't be located; the error response has already been written
        // by then.
        if (!await EnsureSdkPresentAsync(output)) return 1;
        Task? activeTask = null;
        CancellationTokenSource? activeControl = null;
        string? activeId = null;
        bool shutdown = false;
        while (!shutdown && await Console.In.ReadLineAsync() is { } line)
        {
            var request = await ParseRequestOrReportErrorAsync(line, output);
            if (request is null) continue;
            var current = Volatile.Read(ref activeId);
            switch (request.type)
            {
                case RequestType.Shutdown:
                    shutdown = true;
                    break;
                case RequestType.Cancel:
                    // A cancel that names any other request id, or arrives when nothing runs, is
                    // ignored.
                    if (request.request_id == current) activeControl?.Cancel();
                    break;
                case RequestType.Index:
                    // The job clears activeId just before its last response, so a task that is
                    // still writing that response no longer counts as busy.
                    if (activeTask is { IsCompleted: false } && current is not null)
                    {
                        await output.Send(ResponseType.Error, request.request_id, request.project_id, ErrorCode.Busy, "Only one indexing request may run at a time.");
                        break;
                    }
                    // Waits for the previous job to finish its final write before its token source
                    // is disposed and replaced.
                    if (activeTask is not null) await activeTask;
                    activeControl?.Dispose();
                    activeControl = new();
                    Volatile.Write(ref activeId, request.request_id);
                    var token = activeControl.Token;
                    activeTask = Task.Run(() => ProcessRequestAsync(request, output, () => Interlocked.Exchange(ref activeId, null), token));
                    break;
            }
        }
        // Cancels a job that is still running and waits for it, so its final response is written
        // before the process exits.
        activeControl?.Cancel();
        if (activeTask is not null) await activeTask;
        activeControl?.Dispose();
        return 0;

    }

    private static async Task<bool> EnsureSdkPresentAsync(ProtocolWriter outputWriter)
    {
        try
        {
            // MSBuildLocator requires registration before any MSBuild types load, which is why
            // this runs before any request is read.
            var instance = MSBuildLocator.RegisterDefaults();
            await outputWriter.Send(ResponseType.Ready, null, null, null, null, instance.Version.ToString(), RuntimeInformation.FrameworkDescription);
            return true;
        }
        catch (Exception exception)
        {
            await outputWriter.Send(
                ResponseType.Error,
                null,
                null,
                ErrorCode.SdkMissing,
                "Could not locate a compatible MSBuild installation for the analyzer running on " + RuntimeInformation.FrameworkDescription +
                ". Check the installed SDKs, their architecture, DOTNET_ROOT, and any global.json SDK requirements. " + exception.Message
            );
            return false;
        }
    }

    private static async Task<WorkerRequest?> ParseRequestOrReportErrorAsync(string line, ProtocolWriter output)
    {
        try
        {
            WorkerRequest? request = JsonSerializer.Deserialize<WorkerRequest>(line);
            // Valid JSON that is null or carries a version other than 1 is dropped without any
            // response.
            if (request is not null && request.version == 1) return request;
            return null;
        }
        catch (JsonException e)
        {
            await output.Send(ResponseType.Error, null, null, ErrorCode.InvalidRequest, e.Message);
            return null;
        }
    }

    private static async Task ProcessRequestAsync(WorkerRequest request, ProtocolWriter output, Action complete, CancellationToken token)
    {
        try
        {
            (int nodes, int edges) = await Indexer.Run(request, output, token);
            // Every path clears the active id before its final response, so a client that answers
            // IndexComplete with a new Index request isn't told Busy.
            complete();
            await output.Send(ResponseType.IndexComplete, request.request_id, request.project_id, nodes: nodes, edges: edges, changeSeq: request.change_seq);
        } catch (OperationCanceledException)
        {
            complete();
            await output.Send(ResponseType.Error, request.request_id, request.project_id, ErrorCode.Cancelled, "Indexing cancelled.");
        } catch (Exception exception)
        {
            complete();
            await output.Send(ResponseType.Error, request.request_id, request.project_id, ErrorCode.IndexFailed, exception.Message);
        }
    }
}
