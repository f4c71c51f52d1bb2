namespace DravaLix.Sidecar.Models;

/// <summary>One class with its members, as answered by get_class.</summary>
public record ClassInfo(
    string Name,
    string Namespace,
    string FilePath,
    string? BaseClass,
    List<string> Interfaces,
    List<PropertyInfo> Properties,
    List<MethodInfo> Methods,
    List<string> Attributes,
    bool IsGump,
    bool IsMobile,
    bool IsItem);
