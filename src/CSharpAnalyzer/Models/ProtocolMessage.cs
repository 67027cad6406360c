/*
 * Enumerates response message kinds, from readiness and errors to batches and completion.
 */
namespace MiviBex.CSharpAnalyzer.Models;

internal enum ResponseType
{
    Ready,
    Error,
    IndexStarted,
    Progress,
    Warning,
    NodeBatch,
    EdgeBatch,
    IndexComplete
}
