/*
 * Converts a Roslyn method symbol into a MethodNodeDto holding its id, several name and signature
 * strings, containing type, file path and a one-based source range. ToMethodDto fills every field.
 * BuildArguments supplies the type-only parameter list that both arguments and display_name use.
 * ToLocation turns a Roslyn Location into the DTO range.
 */
using MiviBex.CSharpAnalyzer.Models;
using Microsoft.CodeAnalysis;

namespace MiviBex.CSharpAnalyzer.Analysis;

/// <summary>
/// Maps semantic method symbols to method node DTOs.
/// </summary>
internal static class MethodRenderer
{
    public static MethodNodeDto ToMethodDto(IMethodSymbol symbol, string id, string fallbackFile, Location? declarationLocation = null)
    {
        // Used only when the caller passes no declarationLocation; a symbol with no source
        // location gives null here.
        var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
        var dto = new MethodNodeDto
        {
            id = id,
            name = symbol.Name,
            arguments = BuildArguments(symbol)
        };

        // Unlike arguments, this string keeps parameter names and ref/out/params modifiers, e.g.
        // "Run(ref int count, string name)" where arguments would be "(ref int, string)" without
        // names.
        dto.signature = symbol.Name + "(" + string.Join(", ", symbol.Parameters.Select(p =>
            p.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat.WithParameterOptions(SymbolDisplayParameterOptions.IncludeParamsRefOut | SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName)))) + ")";
        dto.fully_qualified_name = symbol.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat);
        dto.display_name = BuildDisplayName(symbol);
        dto.containing_type = symbol.ContainingType?.ToDisplayString() ?? string.Empty;
        // Precedence is the explicit declaration location, then the symbol's own source location,
        // then fallbackFile.
        dto.file_path = declarationLocation?.SourceTree?.FilePath ?? location?.SourceTree?.FilePath ?? fallbackFile;
        dto.location = ToLocation(declarationLocation ?? location);
        return dto;
    }

    private static string BuildDisplayName(IMethodSymbol symbol)
        => (symbol.ContainingType?.Name ?? "?") + "." + symbol.Name + BuildArguments(symbol);

    private static string BuildArguments(IMethodSymbol symbol)
        => "(" + string.Join(", ", symbol.Parameters.Select(p => p.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat))) + ")";

    private static SourceLocationDto ToLocation(Location? loc)
    {
        // Missing or metadata locations give an empty SourceLocationDto rather than null.
        if (loc?.SourceTree is not { } tree || !loc.IsInSource)
            return new SourceLocationDto();

        var span = loc.GetLineSpan();
        return new SourceLocationDto
        {
            file_path = tree.FilePath,
            start_line = span.StartLinePosition.Line + 1,
            start_column = span.StartLinePosition.Character + 1,
            end_line = span.EndLinePosition.Line + 1,
            end_column = span.EndLinePosition.Character + 1
        };
    }
}
