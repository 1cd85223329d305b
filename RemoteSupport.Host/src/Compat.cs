/*
 * net48 compatibility for the Host: what .NET 5+ gives that .NET Framework 4.8 lacks. Polyfill's
 * Environment members are replaced here (the csproj leaves its file out), because under Mono the
 * process is mono itself and the program's path is the entry assembly's.
 */
using System.Diagnostics;
using System.Reflection;

namespace RemoteSupport.Host;

internal static class Compat
{
    private static string? _processPath;

    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        /// The program's own exe: under Mono the entry assembly, not the runtime that runs it.
        public static string? ProcessPath => _processPath ??= Type.GetType("Mono.Runtime") is not null
            ? Assembly.GetEntryAssembly()?.Location
            : Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(nint value)
    {
        public long ToInt64() => (long)value;
    }
}
