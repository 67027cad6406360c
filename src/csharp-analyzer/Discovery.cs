/*
 * Resolves a given path into the build inputs to load. A named .sln or .csproj file is returned as
 * it is. A directory is searched recursively: the first .sln met wins, and otherwise every .csproj
 * found is returned sorted.
 */
namespace MiviBex.CSharpAnalyzer;

internal static class Utils
{
    public static string[] Discover(string path)
    {
        string full = Path.GetFullPath(path);
        if (File.Exists(full))
        {
            if (full.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || full.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) return [full];
            throw new InvalidOperationException("Open a directory, .sln, or .csproj.");
        }
        if (!Directory.Exists(full)) throw new InvalidOperationException("Path does not exist: " + full);
        var projects = new List<string>();
        foreach (string entry in Walk(full))
        {
            // Walk yields each directory's files before entering its subdirectories, so a solution
            // nearer the root is returned ahead of deeper ones.
            if (entry.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)) return [entry];
            if (entry.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) projects.Add(entry);
        }
        if (projects.Count == 0) throw new InvalidOperationException("No .sln or .csproj found.");
        return projects.OrderBy(p => p).ToArray();
    }

    private static IEnumerable<string> Walk(string dir)
    {
        List<string> children = [];
        foreach (string child in Directory.EnumerateFileSystemEntries(dir))
        {
            FileAttributes attributes = File.GetAttributes(child);
            // Files are yielded at once. Directories are queued unless named .git, bin or obj, or
            // marked as reparse points such as symbolic links, so a link pointing back up the tree
            // can't recurse without end.
            if ((attributes & FileAttributes.Directory) == 0) yield return child;
            else if (!new[] { ".git", "bin", "obj" }.Contains(Path.GetFileName(child), StringComparer.OrdinalIgnoreCase) && (attributes & FileAttributes.ReparsePoint) == 0)
                children.Add(child);
        }
        foreach (string child in children)
            foreach (string result in Walk(child)) yield return result;
    }

    /// <summary>
    /// Returns false when a is null, and ignores case only on Windows.
    /// </summary>
    public static bool SamePath(string? a, string b) => a is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
