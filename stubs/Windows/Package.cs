// Stand-in for Windows.ApplicationModel.Package (Windows-only API): this process has no package
// identity, so Package.Current throws as it does on Windows for an unpackaged process.
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current => throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public PackageVersion Version { get; init; }
}

public struct PackageVersion
{
    public ushort Major;
    public ushort Minor;
    public ushort Build;
    public ushort Revision;
}
