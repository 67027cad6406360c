/*
 * Turns a C# method body, or a file's top-level statements, into a graph of labelled nodes and
 * edges for display, built from Roslyn's control flow graph. Build rejects declarations it cannot
 * show, has Project turn each basic block into a chain of nodes, then groups nodes into loop and
 * try/catch/finally regions by their source locations. Project first creates every block's nodes,
 * then adds edges, because edges refer to each block's first and last node ids. Finally blocks are
 * not drawn in place: their nodes are copied onto each path that runs through them, and the
 * originals are removed. Exception edges are added last.
 */
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using MiviBex.CSharpAnalyzer.Models;

namespace MiviBex.CSharpAnalyzer.Analysis;

internal static class ExecutionFlowBuilder
{
    /// <summary>
    /// Returns either a populated flow or an "unavailable" flow that carries a status and a
    /// message. The resolve callback maps a called method or constructor to a target id; a null
    /// result means no call link is recorded.
    /// </summary>
    public static ExecutionFlow Build(
        SyntaxNode declaration,
        SemanticModel model,
        Func<IMethodSymbol, string?> resolve,
        CancellationToken token)
    {
        // A compilation unit stands for top-level statements, so only its global statements are
        // walked and its type declarations are skipped.
        var syntaxRoot = declaration as CompilationUnitSyntax;
        // The descend predicate always enters the root but does not enter lambdas or local
        // functions. Statements inside them therefore never trigger the unsupported checks below
        // and never create loop or try regions for this method.
        var nodes = (syntaxRoot is null ? new[] { declaration } : syntaxRoot.Members.OfType<GlobalStatementSyntax>().Cast<SyntaxNode>())
            .SelectMany(root => root.DescendantNodesAndSelf(n => n == root
                || (n is not AnonymousFunctionExpressionSyntax and not LocalFunctionStatementSyntax)))
            .ToList();
        // A method with neither a block body nor an expression body, such as an abstract or extern
        // one, has nothing to graph.
        if (declaration is BaseMethodDeclarationSyntax declarationWithoutBody
            && declarationWithoutBody.Body is null
            && declarationWithoutBody.ExpressionBody is null)
            return Unavailable("empty", "No executable body.");
        // The first unsupported statement in traversal order decides which kind the message names.
        var unsupported = nodes.FirstOrDefault(n =>
            n is LockStatementSyntax or FixedStatementSyntax or GotoStatementSyntax or YieldStatementSyntax);
        if (unsupported is not null)
        {
            var kind = unsupported is LockStatementSyntax ? "lock"
                : unsupported is FixedStatementSyntax ? "fixed"
                : unsupported is GotoStatementSyntax ? "goto"
                : "yield";
            return Unavailable("unsupported", "Execution flow for " + kind + " is not supported yet.");
        }

        // Only error diagnostics inside the declaration's own span are checked. Errors elsewhere
        // in the file do not block the flow.
        if (model.GetDiagnostics(declaration.Span, token).Any(d => d.Severity == DiagnosticSeverity.Error))
            return Unavailable("unsupported", "Fix compilation errors in this method to see its execution flow.");

        try
        {
            // Roslyn exceptions from graph construction are caught by the two handlers at the end
            // of this method.
            var cfg = ControlFlowGraph.Create(declaration, model, token);
            if (cfg is null) return Unavailable("unsupported", "Roslyn could not construct execution flow for this declaration.");
            // The try statements are passed so Project can match Roslyn's try/catch regions back
            // to their syntax.
            var flow = Project(cfg, resolve, nodes.OfType<TryStatementSyntax>().ToList(), model.Compilation, token);
            // Both lookups are built once, after every edge exists. Adding regions and loops below
            // never changes the edges, so the lookups stay valid.
            var incomingBranches = flow.edges.ToLookup(edge => edge.target);
            var outgoingBranches = flow.edges.ToLookup(edge => edge.source);
            // A node joins the region when its location lies inside the syntax's location. Merge
            // nodes with no location are then added in passes until nothing changes: each must
            // have at least one incoming edge and one outgoing edge, and every one of those edges
            // must connect to a member. For example, a "Continue" node that sits between two
            // statements inside a try block joins the try region, but one with an edge leading out
            // of the block does not.
            void Region(SyntaxNode syntax, string kind, string label)
            {
                var location = Location(syntax);
                var members = flow.nodes.Where(n => n.location is { } inner && Contains(location, inner)).Select(n => n.id).ToHashSet();
                var changed = true;
                // Passes repeat because adding one merge node can make a neighbouring merge node
                // qualify.
                while (changed)
                {
                    changed = false;
                    foreach (var node in flow.nodes.Where(n => n.location is null && n.kind == "merge" && !members.Contains(n.id)))
                    {
                        // The Any() check keeps nodes that have no edges out of the region, since
                        // All() on an empty set would be true.
                        var callersInside = incomingBranches[node.id].Any()
                            && incomingBranches[node.id].All(edge => members.Contains(edge.source));
                        var targetsInside = outgoingBranches[node.id].Any()
                            && outgoingBranches[node.id].All(edge => members.Contains(edge.target));
                        if (callersInside && targetsInside) changed |= members.Add(node.id);
                    }
                }
                // A region is recorded even when no node falls inside it.
                flow.regions.Add(new FlowRegion
                {
                    id = $"region:{kind}:{syntax.SpanStart}",
                    kind = kind,
                    label = label,
                    location = location,
                    node_ids = members.ToList()
                });
            }
            // Loops use the same growth rule as Region, but a return node with no location also
            // qualifies. It needs only its incoming edges inside the loop, whatever its outgoing
            // edges are.
            foreach (var statement in nodes.Where(n => n is WhileStatementSyntax or DoStatementSyntax or ForStatementSyntax or CommonForEachStatementSyntax))
            {
                var location = Location(statement);
                var members = flow.nodes.Where(n => n.location is { } inner && Contains(location, inner)).Select(n => n.id).ToHashSet();
                var changed = true;
                while (changed)
                {
                    changed = false;
                    foreach (var node in flow.nodes.Where(n => n.location is null && (n.kind is "merge" or "return") && !members.Contains(n.id)))
                    {
                        var callersInside = incomingBranches[node.id].Any()
                            && incomingBranches[node.id].All(edge => members.Contains(edge.source));
                        var targetsInside = node.kind == "return" || (outgoingBranches[node.id].Any()
                            && outgoingBranches[node.id].All(edge => members.Contains(edge.target)));
                        if (callersInside && targetsInside) changed |= members.Add(node.id);
                    }
                }
                // A loop that covers no nodes produces neither a loop entry nor a region.
                if (members.Count == 0) continue;
                // The loop entry and its region share this id.
                var loopId = $"loop:{statement.SpanStart}";
                flow.loops.Add(new FlowLoop
                {
                    id = loopId,
                    code = statement.ToString(),
                    location = location,
                    node_ids = [.. members]
                });
                flow.regions.Add(new FlowRegion
                {
                    id = loopId,
                    kind = "loop",
                    label = LoopLabel(statement),
                    location = location,
                    node_ids = [.. members]
                });
            }
            // Each try statement yields one overall region, plus one region for its try block, one
            // for each catch and one for its finally. All regions of one statement have the same
            // SpanStart, so their ids differ only by kind.
            foreach (var statement in nodes.OfType<TryStatementSyntax>())
            {
                Region(statement, "try_catch", statement.Finally is null ? "Try / catch"
                    : statement.Catches.Count == 0 ? "Try / finally" : "Try / catch / finally");
                Region(statement.Block, "try", "Try");
                foreach (var clause in statement.Catches)
                    Region(clause, "catch", "Catch" + (clause.Declaration is null ? "" : " " + clause.Declaration) + (clause.Filter is null ? "" : " " + clause.Filter));
                if (statement.Finally is { } cleanup) Region(cleanup, "finally", "Finally");
            }
            // An await foreach is recognised by a non-zero raw kind on its await keyword.
            if (nodes.Any(n => n is AwaitExpressionSyntax || n is ForEachStatementSyntax { AwaitKeyword.RawKind: not 0 }))
                flow.message = "Await is shown in source order; asynchronous scheduling is not represented.";
            // The limit is 1500 nodes, or 393,216 bytes (384 * 1024) of UTF-8 JSON for the whole
            // serialized flow.
            if (flow.nodes.Count > 1500 || System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(flow).Length > 384 * 1024) return Unavailable("unsupported", "This method’s execution flow is too large to display. Split it into smaller methods.");
            return flow;
        }
        catch (ArgumentException) { return Unavailable("unsupported", "Roslyn could not construct execution flow for this declaration."); }
        catch (InvalidOperationException) { return Unavailable("unsupported", "Roslyn could not construct execution flow for this declaration."); }
    }

    private static ExecutionFlow Unavailable(string status, string message) => new() { status = status, message = message };

    /// <summary>
    /// Builds the flow in four steps: node chains for each kept block, copies of finally blocks,
    /// normal edges, and exception edges. Local helpers share the dictionaries declared below.
    /// </summary>
    private static ExecutionFlow Project(ControlFlowGraph cfg, Func<IMethodSymbol, string?> resolve,
        List<TryStatementSyntax> tryStatements, Compilation compilation, CancellationToken token)
    {
        var flow = new ExecutionFlow();
        // Maps each flow capture id to the value it captures. An id that is captured more than
        // once, as happens in the two arms of a conditional expression, maps to null and is later
        // shown as "branch result".
        var captures = new Dictionary<CaptureId, IOperation?>();
        foreach (var operation in cfg.Blocks.SelectMany(b => b.Operations).SelectMany(Operations))
            if (operation is IFlowCaptureOperation capture)
                captures[capture.Id] = captures.ContainsKey(capture.Id) ? null : capture.Value;

        // Unreachable blocks are dropped, except the exit block and blocks inside filter, catch or
        // finally regions. Those are kept even when Roslyn does not mark them reachable.
        var blocks = cfg.Blocks
            .Where(b => b.IsReachable || b.Kind == BasicBlockKind.Exit
                || EnclosingRegions(b.EnclosingRegion).Any(r => r.Kind is ControlFlowRegionKind.Filter
                    or ControlFlowRegionKind.Catch or ControlFlowRegionKind.Finally))
            .ToList();
        // A pre-order flat list of every region in the graph.
        var root = Regions(cfg.Root).ToList();
        var catchSyntax = new Dictionary<ControlFlowRegion, CatchClauseSyntax>();
        var trySyntax = new Dictionary<ControlFlowRegion, TryStatementSyntax>();
        var assigned = new HashSet<TryStatementSyntax>();
        // Each TryAndCatch region is matched to a try statement that is not yet assigned and has
        // as many catches as the region has handlers. A statement whose span contains every
        // operation in the region is preferred, then the shortest one, which is the innermost.
        foreach (var guarded in root.Where(r => r.Kind == ControlFlowRegionKind.TryAndCatch))
        {
            var sources = cfg.Blocks.Where(b => b.Ordinal >= guarded.FirstBlockOrdinal && b.Ordinal <= guarded.LastBlockOrdinal)
                .SelectMany(b => b.Operations.Concat(b.BranchValue is null ? Array.Empty<IOperation>() : new[] { b.BranchValue }))
                .Select(o => o.Syntax.Span).ToList();
            var statement = tryStatements.Where(s => !assigned.Contains(s) && s.Catches.Count == guarded.NestedRegions.Length - 1)
                .OrderBy(s => sources.All(span => s.Span.Contains(span)) ? 0 : 1).ThenBy(s => s.Span.Length).FirstOrDefault();
            // An unmatched region gets no syntax, so empty blocks inside it keep no location.
            if (statement is null) continue;
            assigned.Add(statement);
            // NestedRegions[0] is the try region and handlers follow in catch order, so handler i
            // maps to Catches[i - 1]. Regions nested in a handler, such as its filter, map to the
            // same clause.
            trySyntax[guarded.NestedRegions[0]] = statement;
            for (var i = 1; i < guarded.NestedRegions.Length; i++)
            {
                var handler = guarded.NestedRegions[i];
                catchSyntax[handler] = statement.Catches[i - 1];
                foreach (var nested in Regions(handler)) catchSyntax[nested] = statement.Catches[i - 1];
            }
        }
        // origins records the block and operation behind each node id, for the exception pass.
        // first and last hold, per block ordinal, the ids of the block's first and last node.
        // partsByBlock keeps every node of a block so finally blocks can be copied.
        var origins = new Dictionary<string, (BasicBlock block, IOperation? operation)>();
        var first = new Dictionary<int, string>();
        var last = new Dictionary<int, string>();
        var partsByBlock = new Dictionary<int, List<FlowNode>>();
        // Renders an operation as short readable text. Past a depth of 20 it falls back to the raw
        // syntax text, which bounds the recursion.
        string Expression(IOperation operation, int depth = 0)
        {
            if (depth > 20) return operation.Syntax.ToString();
            string Child(IOperation child) => Expression(child, depth + 1);
            switch (operation)
            {
                case IFlowCaptureOperation capture:
                    return Child(capture.Value);
                // A capture reference is shown by what it captured. A null entry gives "branch
                // result", an implicit GetEnumerator call gives "enumerator for x", and other
                // calls or constructions give "result of (...)".
                case IFlowCaptureReferenceOperation reference when captures.TryGetValue(reference.Id, out var captured):
                    return captured switch
                    {
                        null => "branch result",
                        IInvocationOperation { TargetMethod.Name: "GetEnumerator" or "GetAsyncEnumerator" } enumerator => $"enumerator for {enumerator.Instance?.Syntax}",
                        IInvocationOperation or IObjectCreationOperation => $"result of ({captured.Syntax})",
                        _ => Child(captured)
                    };
                // Implicit literals have no source text of their own. Booleans are spelled out
                // because Convert.ToString(true) would give "True" rather than "true".
                case ILiteralOperation { IsImplicit: true } literal:
                    return literal.ConstantValue.Value switch
                    {
                        null => "null",
                        bool flag => flag ? "true" : "false",
                        var constant => Convert.ToString(constant, CultureInfo.InvariantCulture) ?? "null"
                    };
                case ILocalReferenceOperation local:
                    return local.Local.Name;
                case IParameterReferenceOperation parameter:
                    return parameter.Parameter.Name;
                case IInstanceReferenceOperation { IsImplicit: true }:
                    return "this";
                case IConversionOperation { IsImplicit: true } conversion:
                    return Child(conversion.Operand);
                case IExpressionStatementOperation expression:
                    return Child(expression.Operation) + ";";
                case IInvocationOperation invocation:
                    // Calls without an instance are prefixed with their containing type's name, as
                    // in Math.Max(a, b). Instance calls use the rendered instance, and arguments
                    // use their rendered values.
                    return (invocation.Instance is null ? invocation.TargetMethod.ContainingType.Name + "." : Child(invocation.Instance) + ".")
                        + invocation.TargetMethod.Name + "(" + string.Join(", ", invocation.Arguments.Select(argument => Child(argument.Value))) + ")";
                case IPropertyReferenceOperation { IsImplicit: true } property:
                    return (property.Instance is null ? "" : Child(property.Instance) + ".") + property.Property.Name;
                case IIsPatternOperation pattern:
                    return $"{Child(pattern.Value)} is {pattern.Pattern.Syntax}";
                case IIsNullOperation isNull:
                    return Child(isNull.Operand) + " is null";
                // Only the six comparisons and the two short-circuit operators are rebuilt here.
                // Other binary operators fall through to the source text.
                case IBinaryOperation binary when Operator(binary.OperatorKind) is { } symbol:
                    return $"({Child(binary.LeftOperand)} {symbol} {Child(binary.RightOperand)})";
                case IUnaryOperation { OperatorKind: UnaryOperatorKind.Not } unary:
                    return "!(" + Child(unary.Operand) + ")";
                case ISimpleAssignmentOperation assignment:
                    return Child(assignment.Target) + " = " + Child(assignment.Value);
                default:
                    return operation.Syntax.ToString().Trim();
            }
        }
        // Edge ids come from the edge count at the moment the edge is added.
        void Link(string source, string target, string label, string kind) => flow.edges.Add(new FlowEdge
        {
            id = $"edge:{flow.edges.Count}",
            source = source,
            target = target,
            label = label,
            kind = kind
        });
        // First pass: each kept block becomes a chain of one or more nodes.
        foreach (var block in blocks)
        {
            token.ThrowIfCancellationRequested();
            var parts = new List<FlowNode>();
            // Node ids have the form "flow:{block ordinal}:{index in block}". A merge node without
            // an operation borrows the location of the nearest enclosing catch clause or try block
            // that has matched syntax and is relabelled "Empty block", so empty bodies still land
            // in their regions.
            void Add(string kind, string label, IOperation? operation = null)
            {
                var part = new FlowNode
                {
                    id = $"flow:{block.Ordinal}:{parts.Count}",
                    kind = kind,
                    label = label,
                    location = operation is null ? null : Location(operation.Syntax)
                };
                if (operation is null && kind == "merge")
                    for (var current = block.EnclosingRegion; current is not null; current = current.EnclosingRegion)
                        if (catchSyntax.TryGetValue(current, out var clause)) { part.location = Location(clause); part.label = "Empty block"; break; }
                        else if (trySyntax.TryGetValue(current, out var empty)) { part.location = Location(empty.Block); part.label = "Empty block"; break; }
                // Every invocation or construction nested in the operation is resolved, lambdas
                // excepted. Only the first call for each distinct target id is kept.
                if (operation is not null)
                    foreach (var call in Operations(operation).Select(o => o is IInvocationOperation invocation ? invocation.TargetMethod : o is IObjectCreationOperation creation ? creation.Constructor : null).OfType<IMethodSymbol>())
                    {
                        var target = resolve(call);
                        if (target is not null && !part.calls.Any(c => c.target_id == target)) part.calls.Add(new FlowCall { label = call.Name, target_id = target });
                    }
                parts.Add(part);
                origins[part.id] = (block, operation);
            }
            if (block.Kind == BasicBlockKind.Entry) Add("entry", "Entry");
            else if (block.Kind == BasicBlockKind.Exit) Add("exit", "Exit");
            else
            {
                foreach (var raw in block.Operations)
                {
                    // A capture is shown through its captured value. Its label gets the prefix
                    // "branch result = " when the capture id is shared, otherwise "Evaluate ".
                    var operation = raw as IFlowCaptureOperation is { } capture ? capture.Value : raw;
                    var call = Operations(operation).Any(o => o is IInvocationOperation or IObjectCreationOperation);
                    var label = Expression(operation);
                    if (raw is IFlowCaptureOperation rawCapture) label = (captures[rawCapture.Id] is null ? "branch result = " : "Evaluate ") + label;
                    Add(call ? "call" : "statements", label, operation);
                }
                // When a branch value exists, it becomes a decision node if the block is
                // conditional, a throw node if the block falls through with Throw or Rethrow, and
                // otherwise a return node. Without a branch value, Return or Throw semantics give
                // a bare node that has no location.
                var semantics = block.FallThroughSuccessor?.Semantics;
                var value = block.BranchValue;
                if (value is not null)
                {
                    if (block.ConditionKind != ControlFlowConditionKind.None) Add(DecisionKind(value), Expression(value), value);
                    else if (semantics is ControlFlowBranchSemantics.Rethrow or ControlFlowBranchSemantics.Throw) Add("throw", "throw " + Expression(value), value);
                    else Add("return", "return " + Expression(value), value);
                }
                else if (semantics == ControlFlowBranchSemantics.Return) Add("return", "return");
                else if (semantics is ControlFlowBranchSemantics.Rethrow or ControlFlowBranchSemantics.Throw) Add("throw", "throw");
                // A block that produced no nodes gets a placeholder so every kept block has a
                // first and a last id.
                if (parts.Count == 0) Add("merge", "Continue");
            }
            first[block.Ordinal] = parts[0].id;
            last[block.Ordinal] = parts[^1].id;
            partsByBlock[block.Ordinal] = parts;
            flow.nodes.AddRange(parts);
            // Consecutive nodes of a block are joined with unlabelled "next" edges.
            for (var i = 1; i < parts.Count; i++) Link(parts[i - 1].id, parts[i].id, "", "next");
        }
        // Keyed by finally region and continuation id, so a finally reached again with the same
        // continuation reuses its copy.
        var cleanupCache = new Dictionary<(ControlFlowRegion region, string continuation), string>();
        // Copies each finally region onto a path and returns the id to jump to. Regions are
        // processed in reverse, so the last region's copy leads to the original continuation and
        // each earlier copy leads into the next. With regions [inner, outer], the path runs inner
        // copy, then outer copy, then continuation, and the inner copy's first node is returned.
        string Surround(IEnumerable<ControlFlowRegion> finallyRegions, string continuation)
        {
            foreach (var region in finallyRegions.Reverse())
            {
                if (cleanupCache.TryGetValue((region, continuation), out var cached)) { continuation = cached; continue; }
                var regionBlocks = blocks.Where(b => b.Ordinal >= region.FirstBlockOrdinal && b.Ordinal <= region.LastBlockOrdinal).ToList();
                // A finally region with no kept blocks is skipped, and the continuation passes
                // through unchanged.
                if (regionBlocks.Count == 0) continue;
                var resumeAt = continuation;
                // The suffix comes from the current edge and node counts, giving copy ids such as
                // "flow:7:0:cleanup:12:30". Each copy of a region therefore has distinct ids.
                var suffix = $":cleanup:{flow.edges.Count}:{flow.nodes.Count}";
                string Copied(string id) => id + suffix;
                foreach (var block in regionBlocks)
                {
                    var source = partsByBlock[block.Ordinal];
                    foreach (var copy in source)
                    {
                        flow.nodes.Add(new FlowNode
                        {
                            id = Copied(copy.id),
                            kind = copy.kind,
                            label = copy.label,
                            location = copy.location,
                            calls = copy.calls
                        });
                        origins[Copied(copy.id)] = origins[copy.id];
                    }
                    for (var i = 1; i < source.Count; i++) Link(Copied(source[i - 1].id), Copied(source[i].id), "", "next");
                    // Throw and rethrow exits are not linked here. A branch to a block inside the
                    // region goes to that block's copy. Any other branch leaves to the
                    // continuation, wrapped in further copies when the branch crosses its own
                    // finally regions.
                    void Branch(ControlFlowBranch? next, bool conditional)
                    {
                        if (next is null || next.Semantics is ControlFlowBranchSemantics.Throw or ControlFlowBranchSemantics.Rethrow) return;
                        var (label, kind) = Continue(block, conditional);
                        var destination = next.Destination is { } branchTarget
                            && branchTarget.Ordinal >= region.FirstBlockOrdinal && branchTarget.Ordinal <= region.LastBlockOrdinal
                            ? Copied(first[branchTarget.Ordinal]) : continuation;
                        if (!next.FinallyRegions.IsEmpty) destination = Surround(next.FinallyRegions, destination);
                        Link(Copied(last[block.Ordinal]), destination, label, kind);
                    }
                    Branch(block.FallThroughSuccessor, false);
                    Branch(block.ConditionalSuccessor, true);
                }
                // The next region processed, the one before this in the list, chains into this
                // copy's first node.
                continuation = Copied(first[regionBlocks[0].Ordinal]);
                cleanupCache[(region, resumeAt)] = continuation;
            }
            return continuation;
        }
        // Second pass: edges for blocks outside finally regions. Paths that cross finally regions
        // are routed through copies of them.
        foreach (var block in blocks.Where(b => !Cleanup(b)))
        {
            void Branch(ControlFlowBranch? next, bool conditional)
            {
                // Destinations that were dropped as unreachable have no first node and get no
                // edge.
                if (next?.Destination is not { } target || !first.TryGetValue(target.Ordinal, out var destination)) return;
                destination = Surround(next.FinallyRegions, destination);
                var (label, kind) = Continue(block, conditional);
                Link(last[block.Ordinal], destination, label, kind);
            }
            Branch(block.FallThroughSuccessor, false);
            Branch(block.ConditionalSuccessor, true);
        }
        // The original finally-block nodes, and every edge touching them, are removed, leaving
        // only the copies created by Surround.
        var cleanupBlocks = blocks.Where(Cleanup);
        var cleanupNodes = cleanupBlocks.SelectMany(b => partsByBlock[b.Ordinal]).Select(n => n.id).ToHashSet();
        flow.nodes.RemoveAll(n => cleanupNodes.Contains(n.id));
        flow.edges.RemoveAll(e => cleanupNodes.Contains(e.source) || cleanupNodes.Contains(e.target));
        // Creates a single shared "Unhandled exception" exit node the first time it is needed.
        string Unhandled()
        {
            var id = "unhandled-exception";
            if (!flow.nodes.Any(n => n.id == id))
                flow.nodes.Add(new FlowNode { id = id, kind = "exit", label = "Unhandled exception" });
            return id;
        }
        // Adds exception edges from a node. It walks outward from startAt, or from the block's
        // region, collecting enclosing finally regions into route so each handler edge passes
        // through copies of them in order. Handlers after skipHandler are tried in order. If no
        // handler ends the search, the edge goes to the unhandled exit.
        void Except(string source, BasicBlock block, ITypeSymbol? thrown, ControlFlowRegion? skipHandler = null, string? outcome = null, ControlFlowRegion? startAt = null)
        {
            var route = new List<ControlFlowRegion>();
            for (var current = startAt ?? block.EnclosingRegion; current is not null; current = current.EnclosingRegion)
            {
                if (current.Kind == ControlFlowRegionKind.Try)
                {
                    var guarded = current.EnclosingRegion;
                    if (guarded?.Kind == ControlFlowRegionKind.TryAndFinally) route.Add(guarded.NestedRegions[1]);
                    if (guarded is null || guarded.Kind != ControlFlowRegionKind.TryAndCatch) continue;
                    var handlers = guarded.NestedRegions.Skip(1).ToList();
                    // skipHandler resumes the search after a rejecting filter's own handler. It is
                    // cleared after the first try/catch is examined, so outer handlers are tried
                    // from their first handler.
                    for (var index = (skipHandler is null ? -1 : handlers.IndexOf(skipHandler)) + 1; index < handlers.Count; index++)
                    {
                        var handler = handlers[index];
                        // An unknown thrown type matches every handler. For example, with handlers
                        // for IOException and then Exception, both get edges; the search stops at
                        // Exception because it catches everything.
                        if (!Handles(handler.ExceptionType, thrown)) continue;
                        var target = Surround(route, first[handler.FirstBlockOrdinal]);
                        var label = outcome ?? (handler.ExceptionType is null ? "catch" : $"catch {handler.ExceptionType.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)}");
                        Link(source, target, label, outcome ?? "exception");
                        if (handler.Kind != ControlFlowRegionKind.FilterAndHandler && (thrown is not null || CatchesAll(handler.ExceptionType))) return;
                        // A filtered handler ends the search only for a known thrown type. When
                        // the type is unknown, the filter may still reject the exception.
                        if (handler.Kind == ControlFlowRegionKind.FilterAndHandler && thrown is not null) return;
                    }
                    skipHandler = null;
                }
            }
            Link(source, Surround(route, Unhandled()), outcome ?? "unhandled exception", outcome ?? "exception");
        }
        // Non-throw nodes get exception edges only when the graph has some try region.
        var exceptions = root.Any(r => r.Kind is ControlFlowRegionKind.TryAndCatch or ControlFlowRegionKind.TryAndFinally);
        // The loop runs by index because Except can append nodes, such as finally copies and the
        // unhandled exit. Appended copies have origins, so they are routed too.
        for (var i = 0; i < flow.nodes.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var node = flow.nodes[i];
            if (!origins.TryGetValue(node.id, out var origin)) continue;
            var (block, operation) = origin;
            // Conversions are unwrapped. A thrown "new X()" gives type X, and a constant null
            // gives NullReferenceException. Anything else is treated as unknown.
            if (node.kind == "throw")
            {
                var value = operation;
                while (value is IConversionOperation conversion) value = conversion.Operand;
                var thrown = value is IObjectCreationOperation creation ? creation.Type
                    : value?.ConstantValue is { HasValue: true, Value: null } ? compilation.GetTypeByMetadataName("System.NullReferenceException") as ITypeSymbol : null;
                Except(node.id, block, thrown);
            }
            else if (exceptions && operation is not null && Operations(operation).Any(MayThrow)
                && EnclosingRegions(block.EnclosingRegion).Any(r => r.Kind is ControlFlowRegionKind.Try or ControlFlowRegionKind.Catch or ControlFlowRegionKind.Finally))
                Except(node.id, block, null);
            // This is the last node of a block, or a copy of it, since copy ids start with the
            // original id followed by ":cleanup:".
            if (node.id == last.GetValueOrDefault(block.Ordinal) || node.id.StartsWith(last.GetValueOrDefault(block.Ordinal) + ":cleanup:", StringComparison.Ordinal))
            {
                var fall = block.FallThroughSuccessor;
                // A conditional filter block whose fall-through has no destination under
                // exception-handling semantics ends a filter. Its fall-through is the rejecting
                // outcome.
                if (fall is not null && fall.Destination is null && fall.Semantics == ControlFlowBranchSemantics.StructuredExceptionHandling
                    && block.ConditionKind != ControlFlowConditionKind.None)
                {
                    var filter = block.EnclosingRegion;
                    while (filter is not null && filter.Kind != ControlFlowRegionKind.Filter) filter = filter.EnclosingRegion;
                    var handler = filter?.EnclosingRegion;
                    if (handler?.Kind == ControlFlowRegionKind.FilterAndHandler && handler.EnclosingRegion is { } guarded)
                    {
                        var tryRegion = guarded.NestedRegions[0];
                        // Because startAt is the try region, the walk begins there, skips the
                        // filter's own handler, and labels the edges with the rejecting outcome.
                        // That outcome is "false" when the filter branches on true.
                        var normalExit = cfg.Blocks[tryRegion.FirstBlockOrdinal];
                        Except(node.id, normalExit, null, handler, block.ConditionKind == ControlFlowConditionKind.WhenTrue ? "false" : "true", tryRegion);
                    }
                }
            }
        }
        return flow;
    }

    /// <summary>
    /// Operations counted as possible throw sources: calls, constructions, property access, array
    /// indexing, awaits, dynamic calls, checked binary operators, division and remainder, and
    /// explicit or checked conversions.
    /// </summary>
    private static bool MayThrow(IOperation operation) => operation is IInvocationOperation or IObjectCreationOperation
        or IPropertyReferenceOperation or IArrayElementReferenceOperation or IAwaitOperation or IDynamicInvocationOperation
        || operation is IBinaryOperation { IsChecked: true }
        || operation is IBinaryOperation { OperatorKind: BinaryOperatorKind.Divide or BinaryOperatorKind.Remainder }
        || operation is IConversionOperation { IsImplicit: false }
        || operation is IConversionOperation { IsChecked: true };

    /// <summary>
    /// Pre-order walk of a region and every nested region.
    /// </summary>
    private static IEnumerable<ControlFlowRegion> Regions(ControlFlowRegion root)
    {
        yield return root;
        foreach (var region in root.NestedRegions)
            foreach (var nested in Regions(region)) yield return nested;
    }

    /// <summary>
    /// Compares (line, column) pairs, so spans that are equal count as containing each other.
    /// Locations in different files never contain each other.
    /// </summary>
    private static bool Contains(SourceLocationDto outer, SourceLocationDto inner) => inner.file_path == outer.file_path
        && (inner.start_line > outer.start_line || (inner.start_line == outer.start_line && inner.start_column >= outer.start_column))
        && (inner.end_line < outer.end_line || (inner.end_line == outer.end_line && inner.end_column <= outer.end_column));

    private static IEnumerable<ControlFlowRegion> EnclosingRegions(ControlFlowRegion? region)
    {
        while (region is not null) { yield return region; region = region.EnclosingRegion; }
    }

    /// <summary>
    /// A for loop's label is its source text up to the start of its body, for example "for (var i =
    /// 0; i &lt; n; i++)". Kinds not listed get "Loop".
    /// </summary>
    private static string LoopLabel(SyntaxNode syntax) => syntax switch
    {
        WhileStatementSyntax loop => $"while ({loop.Condition})",
        DoStatementSyntax loop => $"do / while ({loop.Condition})",
        ForEachStatementSyntax loop => $"foreach ({loop.Type} {loop.Identifier} in {loop.Expression})",
        ForStatementSyntax loop => syntax.ToString()[..(loop.Statement.SpanStart - loop.SpanStart)].Trim(),
        _ => "Loop"
    };

    /// <summary>
    /// Pre-order depth-first walk with an explicit stack. Children are pushed in reverse so they
    /// come out in order. The bodies of lambdas and local functions are not entered, though the
    /// function operation itself is yielded.
    /// </summary>
    private static IEnumerable<IOperation> Operations(IOperation root)
    {
        var stack = new Stack<IOperation>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var operation = stack.Pop();
            yield return operation;
            if (operation is IAnonymousFunctionOperation or ILocalFunctionOperation or IFlowAnonymousFunctionOperation) continue;
            foreach (var child in operation.ChildOperations.Reverse()) stack.Push(child);
        }
    }

    /// <summary>
    /// Walks up from the condition's syntax, and the first matching ancestor decides. For example,
    /// the x &gt; 0 of while (x &gt; 0) gives "loop". Expression and return statements are passed
    /// over, so a condition inside them is classed by an outer statement.
    /// </summary>
    private static string DecisionKind(IOperation operation)
    {
        foreach (var node in operation.Syntax.AncestorsAndSelf())
        {
            switch (node)
            {
                case IfStatementSyntax i when i.Condition.Span.Contains(operation.Syntax.Span): return "condition";
                case WhileStatementSyntax loop when loop.Condition.Span.Contains(operation.Syntax.Span):
                    return "loop";
                case DoStatementSyntax loop when loop.Condition.Span.Contains(operation.Syntax.Span):
                    return "loop";
                case ForStatementSyntax loop when loop.Condition?.Span.Contains(operation.Syntax.Span) == true:
                    return "loop";
                case CommonForEachStatementSyntax when Operations(operation).OfType<IInvocationOperation>()
                    .Any(call => call.IsImplicit && call.TargetMethod.Name is "MoveNext" or "MoveNextAsync"):
                    return "loop";
                case SwitchLabelSyntax:
                case SwitchExpressionArmSyntax:
                    return "switch_case";
                case StatementSyntax when node is not ExpressionStatementSyntax and not ReturnStatementSyntax:
                    return "condition";
            }
        }
        return "condition";
    }

    /// <summary>
    /// Converts Roslyn's zero-based line span to one-based lines and columns.
    /// </summary>
    private static SourceLocationDto Location(SyntaxNode syntax)
    {
        var span = syntax.GetLocation().GetLineSpan();
        return new SourceLocationDto
        {
            file_path = syntax.SyntaxTree.FilePath,
            start_line = span.StartLinePosition.Line + 1,
            start_column = span.StartLinePosition.Character + 1,
            end_line = span.EndLinePosition.Line + 1,
            end_column = span.EndLinePosition.Character + 1
        };
    }

    /// <summary>
    /// Returns null for other operators so Expression falls back to the source text.
    /// </summary>
    private static string? Operator(BinaryOperatorKind kind) => kind switch
    {
        BinaryOperatorKind.Equals => "==", BinaryOperatorKind.NotEquals => "!=", BinaryOperatorKind.LessThan => "<",
        BinaryOperatorKind.LessThanOrEqual => "<=", BinaryOperatorKind.GreaterThan => ">",
        BinaryOperatorKind.GreaterThanOrEqual => ">=", BinaryOperatorKind.ConditionalAnd => "&&",
        BinaryOperatorKind.ConditionalOr => "||", _ => null
    };

    /// <summary>
    /// A block's conditional successor is taken when its value matches ConditionKind, and its
    /// fall-through is taken otherwise. For a WhenFalse block, the conditional edge is labelled
    /// "false" and the fall-through "true". Blocks that are not conditional give an unlabelled
    /// "next" edge.
    /// </summary>
    internal static (string label, string kind) Continue(BasicBlock block, bool conditional)
    {
        if (block.ConditionKind == ControlFlowConditionKind.None || block.BranchValue is null) return ("", "next");
        var label = conditional == (block.ConditionKind == ControlFlowConditionKind.WhenTrue) ? "true" : "false";
        return (label, label);
    }

    /// <summary>
    /// True for a block nested at any depth inside a finally region.
    /// </summary>
    internal static bool Cleanup(BasicBlock block)
    {
        for (var region = block.EnclosingRegion; region is not null; region = region.EnclosingRegion)
            if (region.Kind == ControlFlowRegionKind.Finally) return true;
        return false;
    }

    /// <summary>
    /// A catch-all handler (null type) or an unknown thrown type always matches. Otherwise the
    /// thrown type's base-class chain is searched for the handler type.
    /// </summary>
    internal static bool Handles(ITypeSymbol? handler, ITypeSymbol? thrown)
    {
        if (handler is null || thrown is null) return true;
        for (var current = thrown as INamedTypeSymbol; current is not null; current = current.BaseType)
            if (SymbolEqualityComparer.Default.Equals(current, handler)) return true;
        return false;
    }

    /// <summary>
    /// A missing type, System.Exception or object catches every exception.
    /// </summary>
    internal static bool CatchesAll(ITypeSymbol? type) => type is null || type.ToDisplayString() is "System.Exception" or "object";
}
