/*
 * Collects one record per class declaration in a single syntax tree, combining the bound symbol
 * (base type, direct interfaces, namespace, attributes) with members read straight from the
 * declaration syntax. The caller builds it with a tree's semantic model and path, calls Visit on
 * the root, then reads Classes. Records accumulate and are never cleared. Kind flags come from
 * walking the base-type chain by simple name, and each method record notes whether its body shows
 * a SendGump call and which type that call creates.
 */
using DravaLix.Sidecar.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PropertyInfo = DravaLix.Sidecar.Models.PropertyInfo;

namespace DravaLix.Sidecar.Parsing;

public class ClassWalker : CSharpSyntaxWalker
{
    private readonly SemanticModel _model;
    private readonly string _filePath;

    public List<ClassInfo> Classes { get; } = new();

    /// <summary>
    /// Node depth visits nodes only, skipping tokens and trivia, which is still enough to reach
    /// nested class declarations.
    /// </summary>
    public ClassWalker(SemanticModel model, string filePath) : base(SyntaxWalkerDepth.Node)
    {
        _model = model;
        _filePath = filePath;
    }

    public override void VisitClassDeclaration(ClassDeclarationSyntax node)
    {
        var symbol = _model.GetDeclaredSymbol(node);
        // With no symbol, no record is made, but classes nested inside are still visited.
        if (symbol == null) { base.VisitClassDeclaration(node); return; }

        var baseName = symbol.BaseType?.Name;
        var interfaces = symbol.Interfaces.Select(i => i.Name).ToList();
        var ns       = symbol.ContainingNamespace?.ToDisplayString() ?? "";
        // An attribute whose class can't be resolved adds an empty string, so the list keeps one
        // entry per attribute.
        var attrs    = symbol.GetAttributes().Select(a => a.AttributeClass?.Name ?? "").ToList();

        bool isGump   = IsGump(symbol);
        bool isMobile = IsMobile(symbol);
        bool isItem   = IsItem(symbol);

        var methods = node.Members
            .OfType<MethodDeclarationSyntax>()
            .Select(m => ParseMethod(m, symbol))
            .ToList();

        // Properties are read from syntax, so an expression-bodied one such as int X => 1 has no
        // accessor list and gets false for both flags.
        var props = node.Members
            .OfType<PropertyDeclarationSyntax>()
            .Select(p =>
            {
                var pName     = p.Identifier.Text;
                var pType     = p.Type.ToString();
                bool hasGet   = p.AccessorList?.Accessors.Any(a => a.IsKind(SyntaxKind.GetAccessorDeclaration)) == true;
                bool hasSet   = p.AccessorList?.Accessors.Any(a => a.IsKind(SyntaxKind.SetAccessorDeclaration)) == true;
                return new PropertyInfo(pName, pType, hasGet, hasSet);
            })
            .ToList();

        Classes.Add(new ClassInfo(
            symbol.Name, ns, _filePath, baseName, interfaces,
            props, methods, attrs, isGump, isMobile, isItem));

        // Recursing after the add puts an outer class ahead of the classes nested in it.
        base.VisitClassDeclaration(node);
    }

    private MethodInfo ParseMethod(MethodDeclarationSyntax m, INamedTypeSymbol classSymbol)
    {
        bool isOverride = m.Modifiers.Any(mod => mod.IsKind(SyntaxKind.OverrideKeyword));
        bool isVirtual  = m.Modifiers.Any(mod => mod.IsKind(SyntaxKind.VirtualKeyword));
        var parameters = m.ParameterList.Parameters.Select(p => new ParameterInfo(
            p.Identifier.Text,
            p.Type?.ToString() ?? ""
        )).ToList();

        bool sendsGump = false;
        string? gumpType = null;

        // Expression-bodied methods have no block body, so they are never marked as sending a
        // gump.
        if (m.Body != null)
        {
            // This is a text match on the whole invocation, so an outer call wrapping a SendGump
            // call also matches, and descendant order returns that outer call first.
            var invocations = m.Body.DescendantNodes()
                .OfType<InvocationExpressionSyntax>()
                .Where(inv => inv.ToString().Contains("SendGump"));

            var first = invocations.FirstOrDefault();
            if (first != null)
            {
                sendsGump = true;
                // For from.SendGump(new BankGump(from)) this yields BankGump; with no object
                // creation inside the call, gumpType stays null while sendsGump is true.
                var creation = first.DescendantNodes()
                    .OfType<ObjectCreationExpressionSyntax>()
                    .FirstOrDefault();
                gumpType = creation?.Type.ToString();
            }
        }

        return new MethodInfo(m.Identifier.Text, m.ReturnType.ToString(),
            parameters, isOverride, isVirtual, sendsGump, gumpType);
    }

    /// <summary>
    /// Names are compared without a namespace, so any ancestor simply named Gump or GumpPlus
    /// counts; the other two checks work the same way with their own names.
    /// </summary>
    private static bool IsGump(INamedTypeSymbol symbol)
    {
        var bt = symbol.BaseType;
        while (bt != null)
        {
            if (bt.Name is "Gump" or "GumpPlus") return true;
            bt = bt.BaseType;
        }
        return false;
    }

    private static bool IsMobile(INamedTypeSymbol symbol)
    {
        var bt = symbol.BaseType;
        while (bt != null)
        {
            if (bt.Name is "Mobile" or "BaseCreature" or "BaseVendor") return true;
            bt = bt.BaseType;
        }
        return false;
    }

    private static bool IsItem(INamedTypeSymbol symbol)
    {
        var bt = symbol.BaseType;
        while (bt != null)
        {
            if (bt.Name is "Item" or "BaseWeapon" or "BaseArmor" or "BaseClothing") return true;
            bt = bt.BaseType;
        }
        return false;
    }
}
