/*
 * Indexes every class in a directory tree of .cs files. All readable files are parsed into one
 * compilation so symbols can bind across files, each tree is walked with ClassWalker, and the
 * resulting records are kept by class name for lookup and search. IndexDirectory must run first;
 * until then GetClass and Search find nothing and Compilation is null.
 */
using DravaLix.Sidecar.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace DravaLix.Sidecar.Parsing;

public class ScriptIndexer
{
    /// <summary>
    /// Keys ignore case, and later records overwrite earlier ones, so partial declarations or
    /// same-named classes in different namespaces leave only the last one walked.
    /// </summary>
    private readonly Dictionary<string, ClassInfo> _classes = new(StringComparer.OrdinalIgnoreCase);

    public CSharpCompilation Compilation { get; private set; } = null!;

    public ScriptIndex IndexDirectory(string path)
    {
        var files = Directory.EnumerateFiles(path, "*.cs", SearchOption.AllDirectories).ToList();

        var syntaxTrees = files
            .Select(f => {
                // Unreadable files are dropped here but are still counted in files.Count in the
                // result.
                try { return CSharpSyntaxTree.ParseText(File.ReadAllText(f), path: f); }
                catch { return null; }
            })
            .Where(t => t != null)
            .Select(t => t!)
            .ToList();

        // No metadata references are passed, so symbols bind only against the parsed sources.
        Compilation = CSharpCompilation.Create("ServUOAnalysis", syntaxTrees, null,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        _classes.Clear();

        foreach (var tree in syntaxTrees)
        {
            SemanticModel model;
            try { model = Compilation.GetSemanticModel(tree); }
            catch { continue; }

            var walker = new ClassWalker(model, tree.FilePath);
            try { walker.Visit(tree.GetRoot()); }
            catch { continue; }

            foreach (var cls in walker.Classes)
                _classes[cls.Name] = cls;
        }

        var summaries = _classes.Values
            .Select(c => new ClassSummary(c.Name, c.Namespace, c.FilePath, c.BaseClass,
                c.IsGump, c.IsMobile, c.IsItem))
            .OrderBy(c => c.Namespace)
            .ThenBy(c => c.Name)
            .ToList();

        // The class count is the number of distinct names left after overwriting, which can be
        // lower than the number of declarations found.
        return new ScriptIndex(_classes.Count, files.Count, summaries);
    }

    public ClassInfo? GetClass(string name) =>
        _classes.TryGetValue(name, out var cls) ? cls : null;

    /// <summary>
    /// An empty query matches every class. Results are capped at 100 and come in dictionary order,
    /// not sorted like the summaries from IndexDirectory.
    /// </summary>
    public List<ClassSummary> Search(string query)
    {
        return _classes.Values
            .Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || c.Namespace.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || c.Methods.Any(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(c => new ClassSummary(c.Name, c.Namespace, c.FilePath, c.BaseClass,
                c.IsGump, c.IsMobile, c.IsItem))
            .Take(100)
            .ToList();
    }
}
