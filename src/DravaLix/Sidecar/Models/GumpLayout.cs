namespace DravaLix.Sidecar.Models;

/// <summary>The result of extract_gump: a gump's elements as its constructor adds them.</summary>
public record GumpLayout(string ClassName, List<GumpElement> Elements);
