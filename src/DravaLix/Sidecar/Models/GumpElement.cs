namespace DravaLix.Sidecar.Models;

/// <summary>One call to a gump's Add… method, e.g. AddLabel, with its argument texts as written.</summary>
public record GumpElement(string Type, List<string> Args);
