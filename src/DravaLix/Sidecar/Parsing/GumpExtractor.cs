using DravaLix.Sidecar.Models;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DravaLix.Sidecar.Parsing;

/// <summary>
/// Reads a gump's layout from the first constructor declared in its class.
/// </summary>
public static class GumpExtractor
{
    public static GumpLayout Extract(ClassInfo cls, CSharpCompilation compilation)
    {
        // The declaration is looked up again in the file that the index recorded for the class.
        var ctor = compilation.SyntaxTrees
            .Where(t => t.FilePath == cls.FilePath)
            .SelectMany(t => t.GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>())
            .FirstOrDefault(c => c.Identifier.Text == cls.Name)
            ?.Members.OfType<ConstructorDeclarationSyntax>()
            .FirstOrDefault();

        // Only plain calls such as AddLabel(…) count, not list.Add(…). Calls inside if/else, loops
        // and blocks are included, in source order.
        var elements = ctor?.DescendantNodes()
            .OfType<InvocationExpressionSyntax>()
            .Where(inv => inv.Expression is IdentifierNameSyntax id
                       && id.Identifier.Text.StartsWith("Add", StringComparison.Ordinal))
            .Select(inv => new GumpElement(inv.Expression.ToString(),
                inv.ArgumentList.Arguments.Select(a => a.ToString()).ToList()))
            .ToList();

        return new GumpLayout(cls.Name, elements ?? []);
    }
}
