/*
 * Lists and counts files under a directory. EnumerateFiles picks between a lazy framework
 * enumeration, which skips inaccessible entries and hidden, system, temporary or offline files,
 * and GetAllAccessibleFiles. That method is an eager recursive walk that skips only hidden
 * subdirectories and logs errors per directory. CountFiles skips no attributes and scans top-level
 * subdirectories in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace drarenix.Tools;

public static class DirectoryFunctions
{
    public static IEnumerable<FileInfo> EnumerateFiles(string path, bool recursive = true, IProgressHandler? ph = null,
        bool alternativescan = false)
    {
        if(alternativescan)
        {
            // The alternative scan is eager: the whole tree is walked before a filled list is
            // returned.
            return GetAllAccessibleFiles(path, recursive: recursive, ph: ph);
        }

        DirectoryInfo di = new(path);
        return di.EnumerateFiles("*", CreateEnumerationOptions(recursive));
    }

    public static List<FileInfo> GetAllAccessibleFiles(string rootPath, List<FileInfo>? alreadyFound = null,
        bool recursive = true, IProgressHandler? ph = null)
    {
        // NUL characters at either end are stripped from paths.
        rootPath = rootPath.Trim('\0');
        if(alreadyFound == null)
        {
            // One list is shared through every recursive call, so all levels append to it and the
            // same reference is returned.
            alreadyFound = [];
        }

        DirectoryInfo di = new(rootPath);

        if(recursive)
        {
            // Get all subdirectories
            foreach(DirectoryInfo directory in di.EnumerateDirectories())
            {
                try
                {
                    string dirName = directory.Name.Trim('\0');

                    if(dirName is "." or "..")
                    {
                        continue;
                    }

                    if(directory.Attributes.HasFlag(FileAttributes.Hidden))
                    {
                        continue;
                    }

                    // A failure in a subdirectory, such as access denied, is logged here and only
                    // that branch is dropped; files it already added stay in the list. Failures
                    // listing the root itself are not caught and reach the caller.
                    _ = GetAllAccessibleFiles(directory.FullName, alreadyFound, recursive, ph);
                }
                catch(Exception ex)
                {
                    Logger.Log(ex.Message, LogLevel.Normal);
                }
            }
        }

        // Get all files in the current directory
        foreach(string file in Directory.GetFiles(rootPath))
        {
            try
            {
                alreadyFound.Add(new FileInfo(file.Trim('\0')));
            }
            catch(Exception ex)
            {
                Logger.Log(ex.Message, LogLevel.Normal);
            }
        }

        // Reports the running total after each directory; subdirectories are counted before a
        // directory's own files.
        ph?.UpdateText2($"Files found: {alreadyFound.Count}");

        return alreadyFound;
    }

    public static int CountFiles(string path)
    {
        // Create a new DirectoryInfo object.
        DirectoryInfo dir = new(path);

        EnumerationOptions topLevelOptions = CreateEnumerationOptions(false, false);
        EnumerationOptions recursiveOptions = CreateEnumerationOptions(true, false);

        // Each top-level subdirectory is enumerated recursively in parallel, and its file count is
        // added to the count of files directly in path; hidden and system files count because
        // skipAttributes is false.
        return dir.EnumerateDirectories("*", topLevelOptions).AsParallel().SelectMany(di => di.EnumerateFiles("*", recursiveOptions)).Count() + dir.EnumerateFiles("*", topLevelOptions).Count();
    }

    private static EnumerationOptions CreateEnumerationOptions(bool recursive, bool skipAttributes = true) => new()
    {
        // Options for my needs
        IgnoreInaccessible = true, // gracefully skip directories I can't access
        RecurseSubdirectories = recursive,
        ReturnSpecialDirectories = false,
        AttributesToSkip = skipAttributes ? FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.Offline : (FileAttributes)0,
    };
}
