using System;
using System.Reflection;

namespace ValneRo.App;

/// <summary>
/// Surfaces the build-time <c>AssemblyInformationalVersionAttribute</c> as a
/// public string property. Resolves to <c>&quot;0.0.0-dev&quot;</c> when there is
/// no entry assembly, when the attribute is missing, or the value is empty.
/// </summary>
public static class VersionInfo
{
    /// <summary>
    /// Runs once, from the Version initializer, so the version string is fixed for the process
    /// lifetime.
    /// </summary>
    private static string Resolve()
    {
        var asm = Assembly.GetEntryAssembly();
        if (asm == null) return "0.0.0-dev";
        var sv = (AssemblyInformationalVersionAttribute?)Attribute.GetCustomAttribute(
            asm, typeof(AssemblyInformationalVersionAttribute));
        var v = sv?.InformationalVersion;
        // A blank or whitespace-only attribute value falls back like a missing one, so callers
        // always get a non-empty version string.
        return string.IsNullOrWhiteSpace(v) ? "0.0.0-dev" : v!;
    }

    public static string Version { get; } = Resolve();
}
