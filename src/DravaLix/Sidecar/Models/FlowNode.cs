namespace DravaLix.Sidecar.Models;

/// <summary>One node of the tree that trace_method answers.</summary>
public record FlowNode(
    string Id,
    string Type,
    string Label,
    List<FlowNode> Children,
    string? FakeInputKey = null,
    string? GumpClass = null);
