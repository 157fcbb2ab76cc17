using System.Runtime.InteropServices;

namespace ChatWithCharacters.App;

/// <summary>The runtime the program runs on, for the diagnostic reports (the bundled one under _internal/runtime).</summary>
internal static class RuntimeDiagnostics
{
    public static string RuntimeDirectory => RuntimeEnvironment.GetRuntimeDirectory();
    public static string Framework => RuntimeInformation.FrameworkDescription;
    public static string Architecture => RuntimeInformation.ProcessArchitecture.ToString();
    public static string OperatingSystem => RuntimeInformation.OSDescription;
}
