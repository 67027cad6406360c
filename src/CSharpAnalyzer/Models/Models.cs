using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviBex.CSharpAnalyzer.Models;

internal sealed class WorkerRequest
{
    public int version { get; set; }
    public RequestType type { get; set; }
    public string? request_id { get; set; }
    public string? project_id { get; set; }
    public string root_path { get; set; } = "";
    public bool full_index { get; set; }
    public string[] changed_paths { get; set; } = [];
    public long change_seq { get; set; }
}

internal sealed class RequestTypeJsonConverter : JsonConverter<RequestType>
{
    public override RequestType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString() switch
    {
        "index" => RequestType.Index,
        "cancel" => RequestType.Cancel,
        "shutdown" => RequestType.Shutdown,
        _ => RequestType.Unknown
    };

    public override void Write(Utf8JsonWriter writer, RequestType value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

internal class MethodNodeDto
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string arguments { get; set; } = "";
    public string signature { get; set; } = "";
    public string display_name { get; set; } = "";
    public string fully_qualified_name { get; set; } = "";
    public string containing_type { get; set; } = "";
    public string file_path { get; set; } = "";
    public SourceLocationDto location { get; set; } = new();
}

internal sealed class SourceLocationDto
{
    public string? file_path { get; set; }
    public int start_line { get; set; }
    public int start_column { get; set; }
    public int end_line { get; set; }
    public int end_column { get; set; }
}

internal sealed class IndexedNode : MethodNodeDto
{
    public string kind { get; set; } = "method";
    public string source_text { get; set; } = "";
    public EditorMetadata editor_metadata { get; set; } = new();
    public ExecutionFlow execution_flow { get; set; } = new();
}

internal sealed class EditorMetadata
{
    public List<SemanticToken> tokens { get; set; } = [];
    public List<MethodReference> references { get; set; } = [];
}

internal sealed record SemanticToken(int start_line, int start_column, int end_line, int end_column, string kind);

internal sealed record MethodReference(int start_line, int start_column, int end_line, int end_column, string target_id);

internal sealed class ExecutionFlow
{
    public string status { get; set; } = "available";
    public string? message { get; set; }
    public List<FlowNode> nodes { get; set; } = [];
    public List<FlowEdge> edges { get; set; } = [];
    public List<FlowRegion> regions { get; set; } = [];
    public List<FlowLoop> loops { get; set; } = [];
}

internal sealed class FlowNode
{
    public string id { get; set; } = "";
    public string kind { get; set; } = "";
    public string label { get; set; } = "";
    public SourceLocationDto? location { get; set; }
    public List<FlowCall> calls { get; set; } = [];
}

internal sealed class FlowEdge
{
    public string id { get; set; } = "";
    public string source { get; set; } = "";
    public string target { get; set; } = "";
    public string label { get; set; } = "";
    public string kind { get; set; } = "";
}

internal sealed class FlowRegion
{
    public string id { get; set; } = "";
    public string kind { get; set; } = "";
    public string label { get; set; } = "";
    public SourceLocationDto location { get; set; } = new();
    public List<string> node_ids { get; set; } = [];
}

internal sealed class FlowLoop
{
    public string id { get; set; } = "";
    public string code { get; set; } = "";
    public SourceLocationDto location { get; set; } = new();
    public List<string> node_ids { get; set; } = [];
}

internal sealed class FlowCall
{
    public string label { get; set; } = "";
    public string target_id { get; set; } = "";
}
