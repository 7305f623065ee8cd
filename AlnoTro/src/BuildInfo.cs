using System;
using System.Reflection;

namespace AlnoTro;

/// <summary>
/// Facts about the running build.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// True for an early-access build: one whose informational version carries the "-eap"
    /// pre-release tag (built with, e.g., <c>-p:Version=4.0.439-eap</c>). Such a build takes the
    /// EAP update channel and installer.
    /// </summary>
    public static bool IsEap { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?
            .Contains("-eap", StringComparison.OrdinalIgnoreCase) == true;
}
