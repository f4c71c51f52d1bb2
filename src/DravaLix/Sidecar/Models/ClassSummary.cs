namespace DravaLix.Sidecar.Models;

/// <summary>One class as listed by index_scripts and search.</summary>
public record ClassSummary(
    string Name,
    string Namespace,
    string FilePath,
    string? BaseClass,
    bool IsGump,
    bool IsMobile,
    bool IsItem);
