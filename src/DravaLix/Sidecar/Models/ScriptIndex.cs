namespace DravaLix.Sidecar.Models;

/// <summary>The result of index_scripts: the indexed classes and how many files were found.</summary>
public record ScriptIndex(int ClassCount, int FileCount, List<ClassSummary> Classes);
