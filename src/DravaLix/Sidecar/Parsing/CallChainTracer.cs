/*
 * Builds a tree of FlowNode records that sketches the branches and calls of one C# method, using
 * Roslyn syntax trees and semantic models from a compilation. The constructor indexes class
 * declarations by simple name, and TraceMethod then walks the chosen method's statements. Ifs,
 * switches, loops and returns become labelled nodes, and each invocation becomes a call node. When
 * the semantic model resolves a call to a method in an indexed class, that method's body is traced
 * inline as the node's children, with nesting capped by MaxDepth. Node ids come from one static
 * counter shared by every instance.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DravaLix.Sidecar.Models;

namespace DravaLix.Sidecar.Parsing;

public class CallChainTracer
{
    private readonly CSharpCompilation _compilation;
    /// <summary>
    /// Keyed by the simple class name with case-insensitive lookup. Classes in different
    /// namespaces, or nested classes, that share a name collapse to one entry.
    /// </summary>
    private readonly Dictionary<string, (ClassDeclarationSyntax cls, SemanticModel model)> _classMap;
    /// <summary>
    /// Every nested if, switch, loop or inlined call adds one to depth. A call buried two ifs deep
    /// therefore stops being inlined sooner than one at the top level.
    /// </summary>
    private const int MaxDepth = 8;

    public CallChainTracer(CSharpCompilation compilation)
    {
        _compilation = compilation;
        // The map is built once here and is read by both TraceMethod and TryResolveMethod.
        _classMap = BuildClassMap();
    }

    public FlowNode TraceMethod(string className, string methodName)
    {
        if (!_classMap.TryGetValue(className, out var entry))
            throw new KeyNotFoundException($"Class '{className}' not found");

        // Matches on the name alone, so with overloads the first declared one is traced. Only
        // members of the indexed class declaration are searched.
        var method = entry.cls.Members.OfType<MethodDeclarationSyntax>()
            .FirstOrDefault(m => m.Identifier.Text == methodName)
            ?? throw new KeyNotFoundException($"Method '{methodName}' not found in '{className}'");

        // Id is evaluated before Children, so this root gets a lower id than its descendants. The
        // body starts at depth 0.
        return new FlowNode(
            Id: NewId(),
            Type: "method_call",
            Label: $"{className}.{methodName}",
            Children: TraceMethodBody(method, entry.model, 0)
        );
    }

    // ── Method body tracer ──────────────────────────────────────────────────

    private List<FlowNode> TraceMethodBody(MethodDeclarationSyntax method, SemanticModel model, int depth)
    {
        // Past the limit a body yields no nodes, and TraceInvocation then shows the call as a
        // plain leaf. This also stops recursive methods from expanding forever.
        if (depth >= MaxDepth)
            return [];

        if (method.Body is null && method.ExpressionBody is null)
            return []; // abstract or interface member

        if (method.Body is null)
            return TraceExpression(method.ExpressionBody!.Expression, model, depth);
        // ChildNodes of a block are its statements, each dispatched through TraceNode.
        return TraceStatements(method.Body.ChildNodes(), model, depth);
    }

    /// <summary>
    /// Iterates statements sequentially and collects the nodes traced for each.
    /// </summary>
    private List<FlowNode> TraceStatements(IEnumerable<SyntaxNode> nodes, SemanticModel model, int depth)
    {
        var result = new List<FlowNode>();
        foreach (var node in nodes)
        {
            result.AddRange(TraceNode(node, model, depth));
        }
        return result;
    }

    private List<FlowNode> TraceNode(SyntaxNode node, SemanticModel model, int depth)
    {
        switch (node)
        {
            case IfStatementSyntax ifStmt:
                return [TraceIf(ifStmt, model, depth)];

            case SwitchStatementSyntax sw:
                return [TraceSwitch(sw, model, depth)];

            case ReturnStatementSyntax ret:
                return [TraceReturn(ret, model, depth)];

            case ExpressionStatementSyntax expr:
                return TraceExpressionStatement(expr, model, depth);

            case LocalDeclarationStatementSyntax local:
                return TraceLocal(local, model, depth);

            case ForEachStatementSyntax forEach:
                return [TraceForEach(forEach, model, depth)];

            case ForStatementSyntax forStmt:
                return [TraceFor(forStmt, model, depth)];

            case BlockSyntax block:
                // A nested block is flattened into the parent list at the same depth, so braces
                // add no tree level.
                return TraceStatements(block.Statements, model, depth);

            default:
                // Loops other than foreach and for, plus try, using and lock statements, fall
                // here. Calls inside them do not appear.
                return []; // noise - skip
        }
    }

    // ── Specific node tracers ────────────────────────────────────────────────

    private FlowNode TraceIf(IfStatementSyntax ifStmt, SemanticModel model, int depth)
    {
        // The whole condition text is kept and only cut to 60 characters in the label below.
        var condText = ifStmt.Condition.ToString().Trim();

        // Detect 'if (fake)' pattern
        var fakeInputKey = ExtractFakeInputKey(ifStmt.Condition);

        // The branch bodies are traced before this node takes its id, so branch nodes get lower
        // ids than the if node. An else-if is reached as an IfStatementSyntax and nests as another
        // condition node.
        var trueBranch = TraceNode(ifStmt.Statement, model, depth + 1);
        var falseBranch = ifStmt.Else is not null
            ? TraceNode(ifStmt.Else.Statement, model, depth + 1)
            : [];

        var children = new List<FlowNode>();

        // Empty branches are dropped, so an if whose bodies contain no traceable statements still
        // appears, but with no children.
        if (trueBranch.Count > 0)
            children.Add(new FlowNode(NewId(), "branch_true", "true", trueBranch));

        if (falseBranch.Count > 0)
            children.Add(new FlowNode(NewId(), "branch_false", "false", falseBranch));

        return new FlowNode(
            Id: NewId(),
            Type: "condition",
            Label: $"if ({Truncate(condText, 60)})",
            Children: children,
            FakeInputKey: fakeInputKey
        );
    }

    private FlowNode TraceSwitch(SwitchStatementSyntax sw, SemanticModel model, int depth)
    {
        var exprText = sw.Expression.ToString().Trim();
        var branches = new List<FlowNode>();

        foreach (var section in sw.Sections)
        {
            // Each label's own text is kept, colon included. A section with two labels gives "case
            // 1:, case 2:".
            var labels = string.Join(", ",
                section.Labels.Select(l => l.ToString().Trim()));

            // A section that yields no nodes, such as one holding only break, is left out.
            var caseChildren = TraceStatements(section.Statements, model, depth + 1);
            if (caseChildren.Count > 0)
                branches.Add(new FlowNode(NewId(), "branch_case", labels, caseChildren));
        }

        return new FlowNode(
            Id: NewId(),
            Type: "condition",
            Label: $"switch ({Truncate(exprText, 60)})",
            Children: branches,
            FakeInputKey: ExtractFakeInputKey(sw.Expression)
        );
    }

    private FlowNode TraceReturn(ReturnStatementSyntax ret, SemanticModel model, int depth)
    {
        var label = "return";
        // The returned expression only shows up in the label. Any calls inside it are not traced.
        if (ret.Expression is not null)
        {
            label = $"return {Truncate(ret.Expression.ToString(), 50)}";
        }

        return new FlowNode(NewId(), "return", label, []);
    }

    private List<FlowNode> TraceExpressionStatement(ExpressionStatementSyntax expr, SemanticModel model, int depth)
    {
        return TraceExpression(expr.Expression, model, depth);
    }

    private List<FlowNode> TraceLocal(LocalDeclarationStatementSyntax local, SemanticModel model, int depth)
    {
        var results = new List<FlowNode>();
        foreach (var variable in local.Declaration.Variables)
        {
            // Only an initializer that is itself a call is traced. An await, a new or a cast
            // around the call yields nothing for that variable.
            if (variable.Initializer?.Value is InvocationExpressionSyntax invoc)
            {
                // The label replaces the call text. For var x = Load(), the node reads "x = …"
                // whatever the call resolves to.
                results.AddRange(TraceInvocation(invoc, model, depth,
                    label: $"{variable.Identifier.Text} = …"));
            }
        }
        return results;
    }

    private FlowNode TraceForEach(ForEachStatementSyntax forEach, SemanticModel model, int depth)
    {
        var label = $"foreach ({forEach.Type} {forEach.Identifier} in {Truncate(forEach.Expression.ToString(), 40)})";
        var children = TraceNode(forEach.Statement, model, depth + 1);
        return new FlowNode(NewId(), "condition", label, children);
    }

    private FlowNode TraceFor(ForStatementSyntax forStmt, SemanticModel model, int depth)
    {
        // A for with no condition gets the label "for (…; ; …)".
        var label = $"for (…; {Truncate(forStmt.Condition?.ToString() ?? "", 40)}; …)";
        var children = TraceNode(forStmt.Statement, model, depth + 1);
        return new FlowNode(NewId(), "condition", label, children);
    }

    // ── Expression tracer ────────────────────────────────────────────────────

    private List<FlowNode> TraceExpression(ExpressionSyntax expr, SemanticModel model, int depth)
    {
        switch (expr)
        {
            case InvocationExpressionSyntax invoc:
                return TraceInvocation(invoc, model, depth);

            case AssignmentExpressionSyntax assign:
                return TraceAssignment(assign, model, depth);

            case ConditionalExpressionSyntax ternary:
                // Both arms of a ternary are traced at the same depth and concatenated, true arm
                // first.
                return TraceExpressionList([ternary.WhenTrue, ternary.WhenFalse], model, depth);

            case AwaitExpressionSyntax awaitExpr:
                return TraceExpression(awaitExpr.Expression, model, depth);

            // Object creations, lambdas, member access and other expressions produce nothing. In a
            // chain like a.B().C(), only the outer C call is seen here.
            default:
                return [];
        }
    }

    private List<FlowNode> TraceExpressionList(IEnumerable<ExpressionSyntax> exprs, SemanticModel model, int depth)
    {
        return exprs.SelectMany(e => TraceExpression(e, model, depth)).ToList();
    }

    private List<FlowNode> TraceAssignment(AssignmentExpressionSyntax assign, SemanticModel model, int depth)
    {
        // Only the right side can contain calls worth tracing. The assignment target is ignored.
        return TraceExpression(assign.Right, model, depth);
    }

    private List<FlowNode> TraceInvocation(InvocationExpressionSyntax invoc, SemanticModel model, int depth,
        string? label = null)
    {
        // The full invocation text is used both for the SendGump match and as the fallback label.
        var invocStr = invoc.ToString();

        // ── SendGump / gump_send ──
        if (IsSendGump(invocStr))
        {
            var gumpClass = ExtractGumpClass(invoc);
            return [new FlowNode(
                Id: NewId(),
                Type: "gump_send",
                Label: label ?? StringExtensions.Truncate(invocStr, 80),
                Children: [],
                GumpClass: gumpClass
            )];
        }

        // ── Property-like calls (ToString, GetType) ──
        if (IsPropertyAccess(invoc))
        {
            return [new FlowNode(
                Id: NewId(),
                Type: "property_access",
                Label: label ?? Truncate(invocStr, 80),
                Children: []
            )];
        }

        // ── Try to resolve and inline the method body ──
        if (depth < MaxDepth)
        {
            var resolved = TryResolveMethod(invoc, model);
            if (resolved is not null)
            {
                var funcLabel = label ?? BuildCallLabel(invoc);
                var bodyNodes = TraceMethodBody(resolved.Syntax, resolved.Model, depth + 1);
                if (bodyNodes.Count > 0)
                {
                    return [new FlowNode(
                        Id: NewId(),
                        Type: "method_call",
                        Label: funcLabel,
                        Children: bodyNodes
                    )];
                }
            }
        }

        // ── Unknown method call - show as leaf node ──
        var unknownLabel = label ?? BuildCallLabel(invoc);
        return [new FlowNode(
            Id: NewId(),
            Type: "method_call",
            Label: unknownLabel,
            Children: []
        )];
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private Dictionary<string, (ClassDeclarationSyntax cls, SemanticModel model)> BuildClassMap()
    {
        // When a name occurs twice, the first declaration met wins, in SyntaxTrees order and then
        // document order. For a partial class, only the first part's members can be found.
        var map = new Dictionary<string, (ClassDeclarationSyntax, SemanticModel)>(StringComparer.OrdinalIgnoreCase);
        foreach (var tree in _compilation.SyntaxTrees)
        {
            var model = _compilation.GetSemanticModel(tree);
            var root = tree.GetRoot();
            foreach (var cls in root.DescendantNodes().OfType<ClassDeclarationSyntax>())
            {
                // GetDeclaredSymbol gives the symbol's simple name without namespace or containing
                // type. That is also the form TryResolveMethod looks up.
                var sym = model.GetDeclaredSymbol(cls);
                if (sym is not null && !map.ContainsKey(sym.Name))
                    map[sym.Name] = (cls, model);
            }
        }
        return map;
    }

    private record ResolvedMethod(MethodDeclarationSyntax Syntax, SemanticModel Model);

    private ResolvedMethod? TryResolveMethod(InvocationExpressionSyntax invoc, SemanticModel model)
    {
        try
        {
            // Symbol is null when the call is ambiguous or unresolved, and the as-cast rejects
            // non-method symbols such as delegate invocations.
            var symbolInfo = model.GetSymbolInfo(invoc);
            var symbol = symbolInfo.Symbol as IMethodSymbol;
            if (symbol is null) return null;

            var typeName = symbol.ContainingType?.Name;
            if (typeName is null) return null;

            // Methods on types outside the compiled sources, such as framework types, have no
            // entry here and stay leaves.
            if (!_classMap.TryGetValue(typeName, out var entry)) return null;

            // Like TraceMethod, this picks the first method with the matching name and ignores the
            // overload the semantic model actually bound.
            var method = entry.cls.Members.OfType<MethodDeclarationSyntax>()
                .FirstOrDefault(m => m.Identifier.Text == symbol.Name);

            return method is null ? null : new ResolvedMethod(method, entry.model);
        }
        catch { return null; }
    }

    // Matches any invocation whose text mentions SendGump
    private static bool IsSendGump(string invocStr) =>
        invocStr.Contains("SendGump", StringComparison.OrdinalIgnoreCase);

    // Detect member calls that are property-like
    private static bool IsPropertyAccess(InvocationExpressionSyntax invoc)
    {
        // Unqualified calls such as ToString() are not member accesses, so they go through normal
        // resolution.
        if (invoc.Expression is not MemberAccessExpressionSyntax ma) return false;
        // ToString() / GetType() are definitely property-like - never inline
        var name = ma.Name.Identifier.Text;
        return name is "ToString" or "GetType";
    }

    private static string? ExtractGumpClass(InvocationExpressionSyntax invoc)
    {
        // new XxxGump(
        var typeCreation = invoc.DescendantNodes()
            .OfType<ObjectCreationExpressionSyntax>()
            .FirstOrDefault();
        // Takes the first object creation in document order anywhere inside the call. SendGump(new
        // FooGump(new Bar())) yields "FooGump", and a gump passed as a variable yields null.
        return typeCreation?.Type.ToString();
    }

    private static string? ExtractFakeInputKey(ExpressionSyntax expr)
    {
        // Simple bool identifier: if (fakeRender) or if (followersOnly)
        if (expr is IdentifierNameSyntax id) return id.Identifier.Text;
        // Member access that's used as input: if (e.Notoriety)
        if (expr is MemberAccessExpressionSyntax ma) return ma.Name.Identifier.Text;
        // Negation / compound with simple identifier
        if (expr is BinaryExpressionSyntax bin) return ExtractFakeInputKey(bin.Left);
        // Follows the left side of binary chains and unwraps prefix operators. "a.Flag && b" gives
        // "Flag", "!enabled" gives "enabled", and "count > 0" gives "count". A parenthesized
        // condition or a call yields null.
        if (expr is PrefixUnaryExpressionSyntax unary) return ExtractFakeInputKey(unary.Operand);
        return null;
    }

    private static string BuildCallLabel(InvocationExpressionSyntax invoc)
    {
        // obj.Run(x) becomes "obj.Run" and Run(x) becomes "Run". Arguments are dropped in both
        // forms.
        var label = invoc.Expression switch
        {
            MemberAccessExpressionSyntax ma => $"{ma.Expression}.{ma.Name}",
            IdentifierNameSyntax id => id.Identifier.Text,
            _ => invoc.Expression.ToString()
        };
        return Truncate(label, 80);
    }

    /// <summary>
    /// Cuts at max characters and appends an ellipsis. "abcdef" with max 3 becomes "abc…", while a
    /// string of exactly max characters is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// Shared by all tracers and never reset, so ids keep rising across traces: n1, n2 and so on.
    /// Interlocked makes concurrent increments atomic.
    /// </summary>
    private static int _counter = 0;
    private static string NewId() => $"n{Interlocked.Increment(ref _counter)}";
}
