/*
 * A property's name, type and which accessors it declares.
 */
namespace DravaLix.Sidecar.Models;

public record PropertyInfo(string Name, string Type, bool HasGetter, bool HasSetter);
