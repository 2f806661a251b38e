/*
 * Lazily finds the entry assembly's file path and its directory, caching each in a static field on
 * first read. The directory is derived from the cached path.
 */
using System.IO;
using System.Reflection;

internal static class AssemblyLocations
{
    private static string entryAssemblyPath;
    private static string entryAssemblyDirectory;
    public static string EntryAssemblyPath
    {
        get
        {
            if (AssemblyLocations.entryAssemblyPath == null)
            {
                Assembly assembly = AssemblyLocations.GetEntryAssembly();
                // Caches an empty string rather than null when there is no entry assembly or
                // location, so this lookup runs only once.
                AssemblyLocations.entryAssemblyPath = (assembly == null ? null : AssemblyLocations.GetAssemblyLocation(assembly)) ?? "";
            }
            return AssemblyLocations.entryAssemblyPath;
        }
    }
    public static string EntryAssemblyDirectory => AssemblyLocations.entryAssemblyDirectory ?? (AssemblyLocations.entryAssemblyDirectory = AssemblyLocations.GetDirectoryOf(AssemblyLocations.EntryAssemblyPath));
    internal static Assembly GetEntryAssembly() => Assembly.GetEntryAssembly();
    internal static string GetAssemblyLocation(Assembly assembly) => assembly.Location;
    internal static string GetDirectoryOf(string path) => Path.GetDirectoryName(path);
}
