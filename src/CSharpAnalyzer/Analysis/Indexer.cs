/*
 * Indexes a C# solution into method nodes and call-graph edges and streams them through the
 * protocol writer. It loads the workspace, then runs three passes over the C# projects, which
 * share state. The first pass goes in dependency order: it compiles each project, collects its
 * type declarations and catalogs every method node by assembly identity and signature. A second
 * pass sends node batches for the affected projects. A third pass sends implements, calls and
 * dispatches edges. The local functions Add, Visible and Resolve all work on the shared catalog,
 * compilations and dependency sets, so the first pass must finish before anything resolves.
 */
using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using MiviBex.CSharpAnalyzer.Analysis;
using static MiviBex.CSharpAnalyzer.Analysis.RuntimeConnections;
using MiviBex.CSharpAnalyzer.Models;
namespace MiviBex.CSharpAnalyzer;

/// <summary>Builds declarations in dependency topological order and extracts edges per affected project.</summary>
internal static class Indexer
{
    /// <summary>
    /// Returns how many nodes and edges were sent, counting only edges not already emitted for the
    /// same project.
    /// </summary>
    public static async Task<(int Nodes, int Edges)> Run(WorkerRequest request, ProtocolWriter output, CancellationToken token)
    {
        var loaded = await WorkspaceLoader.LoadWithRestore(Utils.Discover(request.root_path), request, output, token);
        using var workspace = loaded.Workspace;
        var solution = loaded.Solution;
        var projects = solution.Projects.Where(p => p.Language == LanguageNames.CSharp).ToList();
        var dependencyGraph = solution.GetProjectDependencyGraph();
        // Computed before compiling; it may be widened to every project once runtime connections
        // are known.
        var affected = GetAffectedProjects(solution, projects, request, token);
        // When root_path names a file rather than a directory, scopes are made relative to that
        // file's directory.
        var baseDir = Directory.Exists(request.root_path) ? Path.GetFullPath(request.root_path) : Path.GetDirectoryName(Path.GetFullPath(request.root_path))!;
        string Scope(Project p) => Indexer.Scope(p, baseDir);
        var scopes = projects.ToDictionary(p => p.Id, Scope);
        // One key can map to several nodes, for example when more than one project yields the same
        // assembly identity; Resolve must then pick between them.
        var catalog = new Dictionary<string, List<(ProjectId Project, string NodeId)>>();
        var compilations = new Dictionary<ProjectId, Compilation>();
        var types = new List<TypeDeclaration>();
        var nodeProjects = new Dictionary<string, ProjectId>();
        var dependencies = projects.ToDictionary(p => p.Id, p => dependencyGraph.GetProjectsThatThisProjectTransitivelyDependsOn(p.Id).ToHashSet());
        // Pairs are stored once per key; nodeProjects keeps the last project recorded for a node
        // id.
        void Add(IMethodSymbol symbol, ProjectId project, string nodeId)
        {
            var key = SymbolKey(symbol);
            if (!catalog.TryGetValue(key, out var nodes)) catalog[key] = nodes = new();
            if (!nodes.Any(d => d.Project == project && d.NodeId == nodeId)) nodes.Add((project, nodeId));
            nodeProjects[nodeId] = project;
        }
        // A project sees itself and every project it transitively depends on, so callers never
        // resolve into projects that depend on them.
        bool Visible(ProjectId from, ProjectId target) => from == target || dependencies[from].Contains(target);
        // Returns a node id only when the choice is unambiguous, and null otherwise, so no edge is
        // made. It needs compilations[from] already stored by the first pass.
        string? Resolve(IMethodSymbol symbol, ProjectId from)
        {
            if (!catalog.TryGetValue(SymbolKey(symbol), out var candidates)) return null;
            var visible = candidates.Where(d => Visible(from, d.Project)).ToList();
            var local = visible.Where(d => d.Project == from).ToList();
            // If two visible candidates share the key and the symbol's assembly is the current
            // project's own, the single local candidate wins; otherwise the two remain, the count
            // is 2 and the result is null.
            if (SymbolEqualityComparer.Default.Equals(symbol.ContainingAssembly, compilations[from].Assembly) && local.Count == 1)
                visible = local;
            return visible.Count == 1 ? visible[0].NodeId : null;
        }
        int nodes = 0, edges = 0;
        // Topological order compiles dependencies before their dependents.
        foreach (var id in dependencyGraph.GetTopologicallySortedProjects(token))
        {
            var project = solution.GetProject(id);
            // scopes holds only C# projects, so other languages are skipped here.
            if (project is null || !scopes.ContainsKey(id)) continue;
            var compilation = await project.GetCompilationAsync(token) ?? throw new InvalidOperationException("No compilation for " + project.Name);
            // An unresolvable System.Object means the framework references are missing, and the
            // run stops instead of indexing error symbols.
            if (compilation.GetSpecialType(SpecialType.System_Object).TypeKind == TypeKind.Error)
                throw new InvalidOperationException("Framework references could not be loaded for " + project.Name + ".");
            foreach (var reference in compilation.References)
                if (compilation.GetAssemblyOrModuleSymbol(reference) is null) throw new InvalidOperationException("Metadata reference could not be loaded for " + project.Name + ": " + reference.Display);
            compilations[id] = compilation;
            // Partial types declared across several trees are recorded only once per project.
            var seenTypes = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            foreach (var tree in compilation.SyntaxTrees)
            {
                token.ThrowIfCancellationRequested();
                var model = compilation.GetSemanticModel(tree);
                var root = await tree.GetRootAsync(token);
                foreach (var declaration in root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
                    if (model.GetDeclaredSymbol(declaration, token) is INamedTypeSymbol symbol && seenTypes.Add(symbol))
                        types.Add(new TypeDeclaration(id, symbol));
                // The node id format "csharp:<scope>:<signature>" must match the key built in the
                // node pass so that edges point at sent nodes.
                foreach (var declaration in root.DescendantNodes().OfType<BaseMethodDeclarationSyntax>())
                    if (model.GetDeclaredSymbol(declaration, token) is IMethodSymbol symbol && !symbol.IsImplicitlyDeclared) Add(symbol, id, "csharp:" + scopes[id] + ":" + Signature(symbol));
                // A file with top-level statements catalogs the compiler's entry point under the
                // project's synthetic entry-point id.
                if (TopLevelSpan(root) is { } && compilation.GetEntryPoint(token) is { } entry) Add(entry, id, EntryPointId(scopes[id]));
            }
        }
        var runtime = new RuntimeConnections(types, compilations.Select(c => (c.Key, c.Value)), Resolve, Visible, token);
        // On an incremental run, any runtime connection makes every project affected, since
        // dispatch may cross project boundaries.
        if (!request.full_index && runtime.HasConnections) affected.UnionWith(projects.Select(p => p.Id));
        foreach (var warning in loaded.Warnings) await output.Warning(request, warning);
        // Watch roots are the project directories plus every document directory, deduplicated.
        await output.Send(ResponseType.IndexStarted, request.request_id, request.project_id,
            affectedScopes: affected.Where(scopes.ContainsKey).Select(id => scopes[id]).ToArray(), allScopes: scopes.Values.ToArray(),
            watchRoots: projects.Select(p => Path.GetDirectoryName(p.FilePath)).Concat(projects.SelectMany(p => p.Documents).Where(d => !string.IsNullOrEmpty(d.FilePath)).Select(d => Path.GetDirectoryName(d.FilePath))).Distinct().ToArray());
        // Node pass: only affected projects, in the order of the projects list, one batch per
        // syntax tree.
        foreach (var project in projects.Where(p => affected.Contains(p.Id)))
        {
            var id = project.Id; var compilation = compilations[id];
            foreach (var tree in compilation.SyntaxTrees)
            {
                token.ThrowIfCancellationRequested();
                var model = compilation.GetSemanticModel(tree); var root = await tree.GetRootAsync(token);
                var fileNodes = new List<IndexedNode>();
                foreach (var declaration in root.DescendantNodes().OfType<BaseMethodDeclarationSyntax>())
                {
                    if (model.GetDeclaredSymbol(declaration, token) is not IMethodSymbol symbol || symbol.IsImplicitlyDeclared) continue;
                    string? Resolver(IMethodSymbol method) => Resolve(method, id);
                    var key = "csharp:" + scopes[id] + ":" + Signature(symbol);
                    var dto = MethodRenderer.ToMethodDto(symbol, key, tree.FilePath, Microsoft.CodeAnalysis.Location.Create(tree, declaration.Span));
                    fileNodes.Add(new() {
                        id = key, name = dto.name, arguments = dto.arguments, signature = dto.signature, display_name = dto.display_name,
                        fully_qualified_name = dto.fully_qualified_name, containing_type = dto.containing_type,
                        file_path = dto.file_path, location = dto.location, source_text = declaration.ToString(),
                        editor_metadata = EditorSemantics.Build(root, declaration.Span, model, Resolver, token),
                        execution_flow = ExecutionFlowBuilder.Build(declaration, model, Resolver, token)
                    });
                }
                // The entry-point signature replaces the leading entry.Name characters with
                // "Main", and its execution flow is built from the whole compilation unit.
                if (TopLevelSpan(root) is { } span && compilation.GetEntryPoint(token) is { } entry)
                {
                    var dto = MethodRenderer.ToMethodDto(entry, EntryPointId(scopes[id]), tree.FilePath, Microsoft.CodeAnalysis.Location.Create(tree, span));
                    fileNodes.Add(new() {
                        id = dto.id, kind = "entry_point", name = "Main", arguments = dto.arguments, signature = "Main" + dto.signature[entry.Name.Length..],
                        display_name = "Program.Main (top-level)", fully_qualified_name = entry.ContainingType.ToDisplayString() + ".Main (top-level)",
                        containing_type = entry.ContainingType.ToDisplayString(), file_path = dto.file_path, location = dto.location,
                        source_text = (await tree.GetTextAsync(token)).ToString(span), editor_metadata = EditorSemantics.Build(root, span, model, method => Resolve(method, id), token),
                        execution_flow = ExecutionFlowBuilder.Build(root, model, method => Resolve(method, id), token)
                    });
                }
                nodes += fileNodes.Count;
                // Files without method nodes send no batch.
                if (fileNodes.Count > 0) await output.Batch(request, ResponseType.NodeBatch, scopes[id], fileNodes);
            }
        }
        foreach (var id in dependencyGraph.GetTopologicallySortedProjects(token))
        {
            var project = solution.GetProject(id);
            if (project is null || !affected.Contains(id) || !scopes.ContainsKey(id)) continue;
            var compilation = compilations[id];
            // Holds every triple sent for this project, so later per-file batches drop repeats.
            var emitted = new HashSet<(string,string,string)>();
            // Only implementations whose source node was cataloged in this project are emitted
            // here.
            foreach (var implementation in runtime.Implementations.Where(pair => nodeProjects[pair.Key] == id))
                foreach (var target in implementation.Value) emitted.Add((implementation.Key, target, "implements"));
            edges += emitted.Count;
            await output.Batch(request, ResponseType.EdgeBatch, scopes[id], emitted.Select(e => new { source = e.Item1, target = e.Item2, kind = e.Item3 }));
            foreach (var tree in compilation.SyntaxTrees)
            {
                token.ThrowIfCancellationRequested();
                var model = compilation.GetSemanticModel(tree); var root = await tree.GetRootAsync(token);
                var invocations = new HashSet<(string,string,string)>();
                // Object creations are included so that constructor calls also become edges.
                foreach (var invocation in root.DescendantNodes().Where(n => n is InvocationExpressionSyntax or ObjectCreationExpressionSyntax or ImplicitObjectCreationExpressionSyntax))
                {
                    var owner = invocation.FirstAncestorOrSelf<BaseMethodDeclarationSyntax>();
                    string? from;
                    // The caller is the enclosing method's node. Code outside any method counts
                    // only inside global statements, where it belongs to the entry point; anything
                    // else, such as field initializers, is skipped.
                    if (owner is not null && model.GetDeclaredSymbol(owner, token) is IMethodSymbol declared) from = Resolve(declared, id);
                    else if (!invocation.Ancestors().Any(a => a is GlobalStatementSyntax)) continue;
                    else from = EntryPointId(scopes[id]);
                    if (from is null) continue;
                    // A calls edge needs the callee to resolve to exactly one visible node.
                    if (model.GetSymbolInfo(invocation, token).Symbol is IMethodSymbol callee && !callee.IsImplicitlyDeclared && Resolve(callee, id) is { } to) invocations.Add((from, to, "calls"));
                    // Dispatch targets are looked up only for invocation expressions, not for
                    // object creations.
                    if (invocation is InvocationExpressionSyntax invoke) foreach (var dispatched in runtime.DispatchTargets(invoke, model, id)) invocations.Add((from, dispatched, "dispatches"));
                }
                // Edges already sent for this project are removed before counting, then the new
                // ones are added to the emitted set.
                invocations.ExceptWith(emitted); emitted.UnionWith(invocations); edges += invocations.Count;
                await output.Batch(request, ResponseType.EdgeBatch, scopes[id], invocations.Select(e => new { source = e.Item1, target = e.Item2, kind = e.Item3 }));
            }
        }
        token.ThrowIfCancellationRequested();
        return (nodes, edges);
    }
    /// <summary>
    /// Selects the projects that contain a changed path, together with every project that
    /// transitively depends on them.
    /// </summary>
    static HashSet<ProjectId> GetAffectedProjects(Solution solution, IEnumerable<Project> projects, WorkerRequest request, CancellationToken token)
    {
        var graph = solution.GetProjectDependencyGraph(); var result = new HashSet<ProjectId>();
        token.ThrowIfCancellationRequested();
        if (!request.full_index)
            foreach (var project in projects)
                if (project.Documents.Any(d => request.changed_paths.Any(f => Utils.SamePath(d.FilePath, f))))
                { result.Add(project.Id); result.UnionWith(graph.GetProjectsThatTransitivelyDependOnThisProject(project.Id)); }
        // When no changed path matches any document, the result stays empty and every project is
        // indexed.
        if (request.full_index || result.Count == 0) result.UnionWith(projects.Select(p => p.Id));
        return result;
    }

    static string EntryPointId(string scope) => "csharp:" + scope + ":entry-point";

    /// <summary>
    /// Spans from the start of the first global statement to the end of the last one; it is null
    /// for files without any global statement.
    /// </summary>
    static TextSpan? TopLevelSpan(SyntaxNode root)
    {
        if (root is not CompilationUnitSyntax compilationUnit) return null;
        var statements = compilationUnit.Members.OfType<GlobalStatementSyntax>().ToList();
        return statements.Count == 0 ? null : TextSpan.FromBounds(statements[0].SpanStart, statements[^1].Span.End);
    }
    /// <summary>
    /// Reduced extension methods map back to their static definition and generic instances map to
    /// their original definition. The documentation comment id is used when there is one, else the
    /// C# error-message display string.
    /// </summary>
    static string Signature(IMethodSymbol symbol) => (symbol.ReducedFrom ?? symbol).OriginalDefinition.GetDocumentationCommentId() ?? symbol.OriginalDefinition.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat);
    /// <summary>
    /// Prefixing the assembly identity keeps identical signatures from different assemblies apart.
    /// </summary>
    static string SymbolKey(IMethodSymbol symbol) => symbol.ContainingAssembly.Identity + ":" + Signature(symbol);
    /// <summary>
    /// The scope is the project path relative to the root with forward slashes, plus the first
    /// target framework and a fixed "Debug:AnyCPU" suffix.
    /// </summary>
    static string Scope(Project project, string root) => Path.GetRelativePath(root, project.FilePath!).Replace('\\', '/') + ":" + WorkspaceLoader.FirstFramework(project.FilePath!) + ":Debug:AnyCPU";
}
