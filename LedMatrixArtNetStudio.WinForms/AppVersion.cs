/*
 * Reads the assembly's informational version, drops any text after '+', and builds the title
 * string from it.
 */
using System.Reflection;
namespace LedMatrixArtNetStudio.WinForms;
static class AppVersion
{
    public static string Current =>
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "2.1.0";

    public static string Title => $"LedMatrix Art-Net Studio v{Current}";
}
