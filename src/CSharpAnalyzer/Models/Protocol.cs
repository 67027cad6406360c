/*
 * Defines request kinds, with JSON handled by RequestTypeJsonConverter, and error codes reported
 * to clients.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviBex.CSharpAnalyzer.Models;

[JsonConverter(typeof(RequestTypeJsonConverter))]
internal enum RequestType
{
    /// <summary>
    /// Zero value, so a default RequestType is Unknown.
    /// </summary>
    Unknown = 0,
    Index,
    Cancel,
    Shutdown
}

internal enum ErrorCode
{
    InvalidRequest,
    Busy,
    SdkMissing,
    Cancelled,
    IndexFailed
}
