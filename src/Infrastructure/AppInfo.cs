/*
 * Exposes the assembly version as major.minor.build, or 0.0.0 when none is set.
 */
using System.Reflection;

namespace HuggingFaceDownloader.Infrastructure;

public static class AppInfo
{
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
