using System.Runtime.CompilerServices;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before any
/// test runs, so settings, history, tokens and logs never touch a real profile.
/// </summary>
internal static class TestProfile
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("hfd-tests-").FullName);
}

/// <summary>Tests that change a process-wide singleton (language, write throttle) run alone.</summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public sealed class SerialCollection;

/// <summary>Stands in for Windows DPAPI: reverses the bytes, so Unprotect undoes Protect.</summary>
internal sealed class ReversingProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => data.Reverse().ToArray();
    public byte[] Unprotect(byte[] data) => data.Reverse().ToArray();
}
