/*
 * One method's signature, with whether it sends a gump and which.
 */
namespace DravaLix.Sidecar.Models;

public record MethodInfo(
    string Name,
    string ReturnType,
    List<ParameterInfo> Parameters,
    bool IsOverride,
    bool IsVirtual,
    bool SendsGump,
    string? GumpType);
