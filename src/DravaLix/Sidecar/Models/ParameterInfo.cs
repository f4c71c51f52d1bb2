/*
 * A method parameter's name and type, both as text.
 */
namespace DravaLix.Sidecar.Models;

public record ParameterInfo(string Name, string Type);
