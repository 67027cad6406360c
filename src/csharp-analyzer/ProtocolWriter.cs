/*
 * Serializes worker responses as single JSON lines on standard output, with enum values written in
 * snake_case. Status, error and warning messages use options that leave out null fields. Index
 * records are split into batches by count and size, and those batches keep nulls. Every write
 * passes through one semaphore, so the read loop and a running index job can send at the same time
 * without interleaving lines.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiviBex.CSharpAnalyzer.Analysis;
using MiviBex.CSharpAnalyzer.Models;

namespace MiviBex.CSharpAnalyzer;

internal sealed class ProtocolWriter
{
    private static readonly JsonSerializerOptions options = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };
    /// <summary>
    /// Unlike options, this keeps null properties, so a batch with no scope still carries a null
    /// scope field.
    /// </summary>
    private static readonly JsonSerializerOptions batchOptions = new() { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) } };
    /// <summary>
    /// Admits one writer at a time, and Write holds it across both the line write and the flush.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public Task Send(ResponseType type, string? requestId = null, string? projectId = null, ErrorCode? code = null, string? message = null, string? sdk = null, string? framework = null, string[]? affectedScopes = null, string[]? allScopes = null, string[]? watchRoots = null, string? stage = null, string? detail = null, int? nodes = null, int? edges = null, long? changeSeq = null, int version = 1)
    {
        string json = JsonSerializer.Serialize(new
        {
            version, type, request_id = requestId, project_id = projectId, code, message, sdk, framework,
            affected_scopes = affectedScopes, all_scopes = allScopes, watch_roots = watchRoots, stage, detail, nodes, edges, change_seq = changeSeq
        }, options);
        return Write(json);
    }

    public Task Warning(WorkerRequest request, DependencyWarning warning)
    {
        string json = JsonSerializer.Serialize(new
        {
            version = 1,
            type = ResponseType.Warning,
            request_id = request.request_id,
            project_id = request.project_id,
            code = warning.code,
            message = warning.message,
            file_path = warning.file_path
        }, options);
        return Write(json);
    }

    private Task Send<T>(WorkerRequest request, ResponseType type, string? scope, IEnumerable<T> items, int version = 1)
    {
        string json = JsonSerializer.Serialize(new
        {
            version,
            type,
            request_id = request.request_id,
            project_id = request.project_id,
            scope,
            items
        }, batchOptions);
        return Write(json);
    }


    private async Task Write(string json)
    {
        await gate.WaitAsync();
        try { await Console.Out.WriteLineAsync(json); await Console.Out.FlushAsync(); }
        finally { gate.Release(); }
    }

    public async Task Batch<T>(WorkerRequest request, ResponseType type, string? scope, IEnumerable<T> records)
    {
        const int maxCount = 250, maxBytes = 1_000 * 1024, maxRecord = 1_048_576;
        List<T> batch = [];
        int bytes = 0;
        foreach (T item in records)
        {
            // Size is measured on the item serialized with default options, without this class's
            // enum converter, so it can differ slightly from the item's form inside the batch.
            int size = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(item));
            if (size > maxRecord) throw new InvalidOperationException("An index record exceeds the protocol size limit.");
            // The current batch is sent before adding an item when it already holds 250 items or
            // the item would push it past maxBytes. With records of 400,000 bytes, the third sees
            // 800,000 + 400,000 > 1,024,000, so the first two go out and the third starts a new
            // batch. The non-empty check lets a single record larger than maxBytes, up to
            // maxRecord, go out alone.
            if (batch.Count > 0 && (batch.Count == maxCount || bytes + size > maxBytes))
            {
                await Send(request, type, scope, batch);
                batch.Clear();
                bytes = 0;
            }
            batch.Add(item);
            bytes += size;
        }
        // Sends the remainder, and an empty record sequence sends nothing.
        if (batch.Count > 0) await Send(request, type, scope, batch);
    }
}
