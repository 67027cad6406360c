/*
 * Builds two lookup maps in the constructor from a set of source type declarations and their
 * compilations. The first map links interface method ids to implementing method ids, and the
 * second links request type ids to Handle method ids. A first pass scans every invocation in every
 * syntax tree for dependency-injection registration calls and records which implementation types
 * each service was registered with, or marks the service as unknown. A second pass walks
 * non-abstract classes and structs, their interfaces and those interfaces' methods, turning
 * symbols into node ids through resolveMethod. DispatchTargets later uses the handler map to route
 * a Send call. Type identities are strings built from project, assembly identity and fully
 * qualified name, and visible decides which project's declaration a symbol means.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace MiviBex.CSharpAnalyzer.Analysis;

/// <summary>
/// Recovers conventional runtime wiring without running any application code: interface methods
/// are linked to their implementations in types the DI container registers, and IRequest&lt;T&gt;
/// types route to the Handle methods of their IRequestHandler&lt;TRequest,TResponse&gt;.
/// </summary>
internal sealed class RuntimeConnections
{
    internal sealed record TypeDeclaration(ProjectId Project, INamedTypeSymbol Symbol);

    /// <summary>
    /// All declarations passed in; HasConnections scans them, and the implementation pass walks
    /// them.
    /// </summary>
    private readonly List<TypeDeclaration> types;
    /// <summary>
    /// Keyed by the TypeKey of the original definition, so every construction of a generic shares
    /// one entry; one key may hold declarations from several projects.
    /// </summary>
    private readonly Dictionary<string, List<TypeDeclaration>> typesByKey;
    /// <summary>
    /// Maps a method symbol, seen from a project, to a node id; null means the method has no node
    /// and is skipped.
    /// </summary>
    private readonly Func<IMethodSymbol, ProjectId, string?> resolveMethod;
    private readonly Func<ProjectId, ProjectId, bool> visible;
    private readonly CancellationToken token;

    /// <summary>
    /// Service TypeId to the ScopedType strings, or "external:" keys, registered as its
    /// implementations.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> registrations = [];
    /// <summary>
    /// Service ids registered through a factory, an instance or a bare service type, whose
    /// implementation type is not known; such a contract admits every implementation.
    /// </summary>
    private readonly HashSet<string> unknownRegistrations = [];
    /// <summary>
    /// Request TypeId to the node ids of the Handle methods that accept it.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> handlers = [];

    /// <summary>
    /// True as soon as any declaration is an interface or implements an interface from the MediatR
    /// namespace, even if no link was recorded; this check tests only the namespace, while
    /// IsMediatR also tests the assembly name.
    /// </summary>
    public bool HasConnections => types.Any(t => t.Symbol.TypeKind == TypeKind.Interface || t.Symbol.AllInterfaces.Any(static i => i.ContainingNamespace.ToDisplayString() == "MediatR")) || Implementations.Count > 0 || handlers.Count > 0;

    /// <summary>
    /// Interface method id to implementing method ids; filled only by the constructor.
    /// </summary>
    public Dictionary<string, HashSet<string>> Implementations { get; } = [];

    public RuntimeConnections(List<TypeDeclaration> declarations,
        IEnumerable<(ProjectId Project, Compilation Compilation)> compilations,
        Func<IMethodSymbol, ProjectId, string?> resolveMethod,
        Func<ProjectId, ProjectId, bool> visible,
        CancellationToken token)
    {
        types = declarations;
        // GroupBy yields distinct keys, so ToDictionary cannot meet a duplicate.
        typesByKey = declarations.GroupBy(t => TypeKey(t.Symbol.OriginalDefinition)).ToDictionary(g => g.Key, g => g.ToList());
        this.resolveMethod = resolveMethod;
        this.visible = visible;
        this.token = token;

        // The registration pass must finish before the implementation pass, because inContainer
        // reads registrations and unknownRegistrations.
        foreach (var (project, compilation) in compilations)
        {
            foreach (var tree in compilation.SyntaxTrees)
            {
                token.ThrowIfCancellationRequested();
                var model = compilation.GetSemanticModel(tree);
                foreach (var call in tree.GetRoot(token).DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    token.ThrowIfCancellationRequested();
                    RegisterServices(call, model, project);
                }
            }
        }

        // Interfaces, abstract classes, enums and delegates never contribute implementations or
        // handlers.
        foreach (var type in types.Where(t => !t.Symbol.IsAbstract && t.Symbol.TypeKind is TypeKind.Class or TypeKind.Struct))
        {
            foreach (var contract in type.Symbol.AllInterfaces)
            {
                token.ThrowIfCancellationRequested();
                var key = TypeId(contract, type.Project);
                // An open generic registration (`typeof(IPipe<,>)`) covers each constructed form not registered itself.
                if (!registrations.ContainsKey(key) && !unknownRegistrations.Contains(key))
                    key = TypeId(contract.OriginalDefinition, type.Project);
                // A contract never registered, or registered without a known implementation type,
                // admits every implementation; otherwise only the registered ones count.
                var registered = registrations.GetValueOrDefault(key);
                // ScopedType uses the original definition, so registering Service in project P
                // makes registered hold "P:asm:global::Ns.Service"; Service in P then counts,
                // while OtherService implementing the same contract does not.
                var inContainer = registered is null || unknownRegistrations.Contains(key) || registered.Contains(ScopedType(type.Project, type.Symbol));
                foreach (var method in contract.GetMembers().OfType<IMethodSymbol>())
                {
                    // Skips interface members that have no implementation, resolve to an abstract
                    // method, or have no node id.
                    if (type.Symbol.FindImplementationForInterfaceMember(method) is not IMethodSymbol implementation || implementation.IsAbstract || resolveMethod(implementation, type.Project) is not { } concrete)
                        continue;

                    // Only implementation links depend on inContainer; handler links below are
                    // recorded whether or not the type is registered.
                    if (resolveMethod(method, type.Project) is { } abstractMethod && inContainer)
                    {
                        // Avoids a self-link when both symbols resolve to the same node id.
                        if (abstractMethod != concrete)
                            Add(Implementations, abstractMethod, concrete);
                    }

                    // The first type argument of IRequestHandler is the request type, keyed by its
                    // TypeId as seen from the handler's project.
                    if (IsMediatR(contract, "IRequestHandler") && method.Name == "Handle" && contract.TypeArguments[0] is INamedTypeSymbol request)
                        Add(handlers, TypeId(request, type.Project), concrete);
                }
            }
        }
    }

    /// <summary>
    /// Handle methods targeted by a MediatR `Send` call, looked up by the concrete type of the
    /// request argument.
    /// </summary>
    public IEnumerable<string> DispatchTargets(InvocationExpressionSyntax call, SemanticModel model, ProjectId project)
    {
        // Only Send on MediatR's ISender or IMediator is routed; any other call returns an empty
        // sequence.
        if (model.GetOperation(call, token) is not IInvocationOperation { TargetMethod.Name: "Send" } invocation
            || !IsMediatR(invocation.TargetMethod.ContainingType, "ISender") && !IsMediatR(invocation.TargetMethod.ContainingType, "IMediator"))
        {
            return [];
        }

        // Matching by parameter ordinal rather than position keeps named arguments in any order
        // working.
        var argument = invocation.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;
        // Unwrapping conversions yields the expression's own static type instead of the parameter
        // type; an argument whose static type is an interface therefore finds no handler.
        while (argument is IConversionOperation conversion)
            argument = conversion.Operand;

        // The TypeId is computed from the calling project, so it matches a handler key only when
        // both projects resolve to the same declaration, or both resolve to none.
        return argument?.Type is INamedTypeSymbol { TypeKind: TypeKind.Class or TypeKind.Struct } concrete && handlers.TryGetValue(TypeId(concrete, project), out var targets)
            ? targets : [];
    }

    /// <summary>
    /// Runs once per invocation in the first constructor pass and returns early for every call that
    /// is not a registration.
    /// </summary>
    private void RegisterServices(InvocationExpressionSyntax call, SemanticModel model, ProjectId project)
    {
        if (model.GetOperation(call, token) is not IInvocationOperation invocation)
            return;

        var method = invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod;

        // Registrations are read from generic arguments (`AddScoped<IService, Service>()`) or,
        // without them, from `Type` operands (`AddScoped(typeof(IPipe<,>), typeof(Pipe<,>))`).
        var isRegistration = method.ContainingNamespace.ToDisplayString() is "Microsoft.Extensions.DependencyInjection" or "Microsoft.Extensions.DependencyInjection.Extensions"
            && method.Name is "AddScoped" or "AddTransient" or "AddSingleton" or "TryAddScoped" or "TryAddTransient" or "TryAddSingleton";
        if (!isRegistration)
            return;

        INamedTypeSymbol? service = null;
        INamedTypeSymbol? implementation = null;

        // With two type arguments the second is the implementation; with one, the service is its
        // own implementation unless a factory or instance parameter is present.
        if (method.TypeArguments.Length > 0)
        {
            service = method.TypeArguments[0] as INamedTypeSymbol;
            if (method.TypeArguments.Length == 2)
                implementation = method.TypeArguments[1] as INamedTypeSymbol;
            else if (invocation.Arguments.All(static a => a.Parameter?.Name is not ("implementationFactory" or "implementationInstance")))
                implementation = service;
        }
        else
        {
            // Non-generic overloads are read by parameter name; AddScoped(typeof(X)) sets only
            // serviceType, leaving implementation null, so the registration becomes unknown.
            foreach (var argument in invocation.Arguments)
            {
                var value = argument.Value;
                while (value is IConversionOperation conversion)
                    value = conversion.Operand;
                if (value is not ITypeOfOperation type)
                    continue;

                if (argument.Parameter?.Name == "serviceType")
                    service = type.TypeOperand as INamedTypeSymbol;
                if (argument.Parameter?.Name == "implementationType")
                    implementation = type.TypeOperand as INamedTypeSymbol;
            }
        }

        // Unresolved types and type operands that are not named types are ignored.
        if (service is null || service.TypeKind == TypeKind.Error)
            return;

        // A factory or instance registration leaves the implementation type unknown.
        if (invocation.Arguments.Any(static a => a.Parameter?.Name is "implementationFactory" or "implementationInstance"))
            implementation = null;

        // An unbound typeof(IPipe<,>) is keyed by its definition, the same key the implementation
        // pass falls back to for constructed interfaces.
        var serviceId = TypeId(service.IsUnboundGenericType ? service.OriginalDefinition : service, project);
        if (implementation is null)
        {
            unknownRegistrations.Add(serviceId);
            return;
        }

        // A source implementation is stored under its declaring project, matching ScopedType in
        // the implementation pass; any other implementation still marks the service as registered
        // under an "external:" key.
        if (ResolveType(implementation, project) is { } declaration)
            Add(registrations, serviceId, ScopedType(declaration.Project, declaration.Symbol));
        else
            Add(registrations, serviceId, "external:" + TypeKey(implementation));
    }

    /// <summary>
    /// Returns null when no declaration has the key, or when several remain and none or more than
    /// one is in the requesting project.
    /// </summary>
    private TypeDeclaration? ResolveType(INamedTypeSymbol symbol, ProjectId from)
    {
        var key = TypeKey(symbol.OriginalDefinition);
        if (!typesByKey.TryGetValue(key, out var candidates))
            return null;

        // Only declarations visible from the project count: a single one in that project wins,
        // otherwise exactly one visible declaration must remain.
        var visibleCandidates = candidates.Where(t => visible(from, t.Project)).ToList();
        var own = visibleCandidates.Where(t => t.Project == from).ToList();
        if (own.Count == 1)
            return own[0];
        return visibleCandidates.Count == 1 ? visibleCandidates[0] : null;
    }

    /// <summary>
    /// TypeKey is taken from the symbol itself, so IPipe&lt;int,string&gt; and
    /// IPipe&lt;TIn,TOut&gt; differ, while ResolveType looks both up by the definition; unresolved
    /// types get the "external" prefix.
    /// </summary>
    private string TypeId(INamedTypeSymbol symbol, ProjectId from) => (ResolveType(symbol, from)?.Project.ToString() ?? "external") + ":" + TypeKey(symbol);
    /// <summary>
    /// Uses the original definition so every construction of a generic implementation yields one
    /// string.
    /// </summary>
    private static string ScopedType(ProjectId project, INamedTypeSymbol symbol) => project + ":" + TypeKey(symbol.OriginalDefinition);

    // Assembly identity plus the fully qualified type name; used only as an ordinal match key.
    private static string TypeKey(INamedTypeSymbol symbol) => symbol.ContainingAssembly.Identity + ":" + symbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    /// <summary>
    /// Name, namespace and assembly name must all match.
    /// </summary>
    private static bool IsMediatR(INamedTypeSymbol symbol, string name) => symbol.Name == name
        && symbol.ContainingNamespace.ToDisplayString() == "MediatR"
        && symbol.ContainingAssembly.Name == "MediatR";

    /// <summary>
    /// Creates the set on first use; duplicate values collapse.
    /// </summary>
    private static void Add(Dictionary<string, HashSet<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out var values))
            map[key] = values = [];

        values.Add(value);
    }
}
