/*
 * Walks the identifier tokens inside a text span of a C# syntax tree, asks the semantic model what
 * each names, and fills an EditorMetadata with two lists: highlighting tokens tagged with a kind
 * string, and method references whose target text comes from the caller's resolve callback. A
 * second pass adds references for target-typed new expressions, which have no type name token to
 * carry them. Roslyn's zero-based line spans become one-based line and column pairs. The
 * cancellation token is checked per token and per node and passed into every semantic query.
 */
using System;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using MiviBex.CSharpAnalyzer.Models;

namespace MiviBex.CSharpAnalyzer.Analysis;

static class EditorSemantics
{
    public static EditorMetadata Build(
        SyntaxNode root,
        TextSpan span,
        SemanticModel model,
        Func<IMethodSymbol, string?> resolve,
        CancellationToken token)
    {
        var metadata = new EditorMetadata();
        foreach (var identifier in root.DescendantTokens(span))
        {
            token.ThrowIfCancellationRequested();
            // DescendantTokens also yields tokens that only overlap the span, so the Contains
            // check drops those partly outside it; keywords and punctuation are skipped here.
            if (!span.Contains(identifier.Span) || !identifier.IsKind(SyntaxKind.IdentifierToken)) continue;
            var node = identifier.Parent;
            // Names in expressions and type references go through GetSymbolInfo, declaring
            // identifiers through GetDeclaredSymbol; any other parent, such as a class or property
            // declaration, gives null and so no highlight.
            var symbol = node switch
            {
                SimpleNameSyntax name => model.GetSymbolInfo(name, token).Symbol,
                VariableDeclaratorSyntax declarator when declarator.Identifier == identifier => model.GetDeclaredSymbol(declarator, token),
                ParameterSyntax parameter when parameter.Identifier == identifier => model.GetDeclaredSymbol(parameter, token),
                TypeParameterSyntax type => model.GetDeclaredSymbol(type, token),
                MethodDeclarationSyntax methodDeclaration when methodDeclaration.Identifier == identifier => model.GetDeclaredSymbol(methodDeclaration, token),
                ConstructorDeclarationSyntax constructor when constructor.Identifier == identifier => model.GetDeclaredSymbol(constructor, token),
                LocalFunctionStatementSyntax local when local.Identifier == identifier => model.GetDeclaredSymbol(local, token),
                SingleVariableDesignationSyntax designation => model.GetDeclaredSymbol(designation, token),
                ForEachStatementSyntax foreachStatement when foreachStatement.Identifier == identifier => model.GetDeclaredSymbol(foreachStatement, token),
                CatchDeclarationSyntax catchDeclaration when catchDeclaration.Identifier == identifier => model.GetDeclaredSymbol(catchDeclaration, token),
                _ => null
            };
            // An alias use is coloured by what it points at, so an alias for a class is tagged
            // class.
            if (symbol is IAliasSymbol alias) symbol = alias.Target;
            // The var keyword in a declaration, foreach or declaration expression gets no kind, so
            // it is not coloured as the inferred type.
            var kind = node is IdentifierNameSyntax { IsVar: true } && node.Parent is VariableDeclarationSyntax or ForEachStatementSyntax or DeclarationExpressionSyntax && identifier.Text == "var"
                ? null
                : Kind(symbol);
            var lineSpan = root.SyntaxTree.GetLineSpan(identifier.Span).Span;
            var start = lineSpan.Start;
            var end = lineSpan.End;
            if (kind is not null)
                metadata.tokens.Add(new SemanticToken(start.Line + 1, start.Character + 1, end.Line + 1, end.Character + 1, kind));

            // Climbing through name and nullable wrappers lets the B in new A.B() reach its
            // creation expression.
            var creation = node;
            while (creation is NameSyntax or NullableTypeSyntax)
                creation = creation.Parent;
            var method = symbol as IMethodSymbol;
            if (creation is ObjectCreationExpressionSyntax objectCreation)
            {
                // Only the rightmost type name takes the constructor symbol; otherwise a type
                // name's symbol is not a method and no reference is made.
                if (ConstructorName(objectCreation.Type) == identifier)
                    method = model.GetSymbolInfo(objectCreation, token).Symbol as IMethodSymbol;
            }
            // Declarations never add references, and a null from resolve means none is recorded.
            if (node is SimpleNameSyntax && method is not null)
            {
                var target = resolve(method);
                if (target is not null)
                    metadata.references.Add(new MethodReference(start.Line + 1, start.Character + 1, end.Line + 1, end.Character + 1, target));
            }
        }
        foreach (var node in root.DescendantNodes(span))
        {
            token.ThrowIfCancellationRequested();
            if (node is not ImplicitObjectCreationExpressionSyntax creation || !span.Contains(creation.Span) ||
                model.GetSymbolInfo(creation, token).Symbol is not IMethodSymbol method) continue;
            var target = resolve(method);
            if (target is null) continue;
            // The reference covers only the new keyword.
            var range = root.SyntaxTree.GetLineSpan(creation.NewKeyword.Span).Span;
            metadata.references.Add(new MethodReference(range.Start.Line + 1, range.Start.Character + 1, range.End.Line + 1, range.End.Character + 1, target));
        }
        return metadata;
    }
    /// <summary>
    /// Returns the rightmost identifier of a created type; for other type shapes the default token
    /// matches no identifier.
    /// </summary>
    private static SyntaxToken ConstructorName(TypeSyntax type) => type switch
    {
        SimpleNameSyntax name => name.Identifier,
        QualifiedNameSyntax qualified => ConstructorName(qualified.Right),
        AliasQualifiedNameSyntax aliased => aliased.Name.Identifier,
        _ => default
    };
    
    /// <summary>
    /// Error types map to null so unresolved names stay uncoloured; delegates and other type kinds
    /// fall back to class, events are tagged property, and enum fields enumMember.
    /// </summary>
    private static string? Kind(ISymbol? symbol) => symbol switch
    {
        ITypeParameterSymbol => "typeParameter",
        INamedTypeSymbol type => type.TypeKind switch
        {
            TypeKind.Class => "class",
            TypeKind.Struct => "struct",
            TypeKind.Interface => "interface",
            TypeKind.Enum => "enum",
            TypeKind.Error => null,
            _ => "class"
        },
        IMethodSymbol => "method",
        IPropertySymbol => "property",
        IFieldSymbol field => field is { ContainingType.TypeKind: TypeKind.Enum } ? "enumMember" : "field",
        IEventSymbol => "property",
        IParameterSymbol => "parameter",
        ILocalSymbol => "variable",
        INamespaceSymbol => "namespace",
        _ => null
    };
}
