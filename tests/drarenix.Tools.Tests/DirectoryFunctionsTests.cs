/*
 * Builds a small folder tree in a temp directory: three visible files, a hidden file and a hidden
 * folder holding one file. It then checks which files DirectoryFunctions lists and counts. The
 * default scan skips every hidden entry. The alternative scan skips only hidden folders, and
 * CountFiles counts everything.
 */
namespace drarenix.Tools.Tests;

/// <summary>DirectoryFunctions on a folder tree the test makes.</summary>
public sealed class DirectoryFunctionsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp directory, which Dispose deletes with everything in it.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("drarenix-dir-");

    public DirectoryFunctionsTests()
    {
        // Paths that contain a folder get that folder created first, so "sub" and ".cache" come
        // into being here.
        foreach (string file in new[] { "a.txt", "notes", "sub/b.dat", ".hidden.txt", ".cache/c.txt" })
        {
            string path = Path.Combine(_root.FullName, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
        }
        // Dot names are hidden on Unix; Windows needs the attribute.
        foreach (string hidden in new[] { ".hidden.txt", ".cache" })
        {
            string path = Path.Combine(_root.FullName, hidden);
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
    }

    public void Dispose() => _root.Delete(true);

    /// <summary>
    /// Paths are made relative with '/' separators and sorted ordinally, so they match on any
    /// platform. Ordinal order puts ".hidden.txt" before "a.txt", because '.' sorts below 'a'.
    /// </summary>
    private string[] Names(IEnumerable<FileInfo> files) =>
        files.Select(f => Path.GetRelativePath(_root.FullName, f.FullName).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void EnumerateFiles_lists_the_tree_and_skips_hidden_entries()
    {
        // The recursive scan reaches sub/b.dat but skips both the hidden file and the hidden
        // folder. The flat scan sees only the top level.
        Assert.Equal(["a.txt", "notes", "sub/b.dat"], Names(DirectoryFunctions.EnumerateFiles(_root.FullName)));
        Assert.Equal(["a.txt", "notes"], Names(DirectoryFunctions.EnumerateFiles(_root.FullName, recursive: false)));
    }

    [Fact]
    public void Alternative_scan_skips_only_hidden_folders_and_CountFiles_counts_everything()
    {
        // The alternative scan keeps the hidden file and drops only .cache/c.txt.
        Assert.Equal([".hidden.txt", "a.txt", "notes", "sub/b.dat"],
            Names(DirectoryFunctions.EnumerateFiles(_root.FullName, alternativescan: true)));
        // All five files are counted, hidden ones included.
        Assert.Equal(5, DirectoryFunctions.CountFiles(_root.FullName));
    }
}
