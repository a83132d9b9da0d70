/*
 * Adds files or whole directory trees from disk to an open ZipArchive. CreateEntryFromAny copies
 * one file into one entry or hands a directory to CreateEntryFromDirectory, which calls
 * CreateEntryFromAny again for each child, so the two recurse until each file below the root has
 * its own entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using static System.IO.Path;
using static BRIVERIA.Galteno.Extensions.ArrayExtension;

namespace BRIVERIA.Galteno.Extensions
{
    public static class ZipArchiveExtension
    {
        public static void CreateEntryFromAny(this ZipArchive archive, string sourceFullPath, string entryName = "", CompressionLevel level = CompressionLevel.Fastest)
        {
            // Trailing separators are stripped so the default entry name is the last folder name,
            // e.g. "logs/" gives "logs"; a path that is neither a file nor a directory adds
            // nothing.
            sourceFullPath = sourceFullPath.TrimEnd('\\', '/');

            if (entryName == "")
            {
                entryName = GetFileName(sourceFullPath);
            }

			if (File.Exists(sourceFullPath))
			{
                using (var str = archive.CreateEntry(entryName, level).Open())
                using (var fs = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.CopyTo(str);
                }
            }
            else if(Directory.Exists(sourceFullPath))
			{
                archive.CreateEntryFromDirectory(sourceFullPath, entryName, level);
            }

            return;
        }

        public static void CreateEntryFromDirectory(this ZipArchive archive, string sourceDirPath, string entryName = "", CompressionLevel level = CompressionLevel.Fastest)
		{
			if (entryName == "")
			{
                entryName = GetFileName(sourceDirPath);
			}

            // Files come before subdirectories, child names are joined with Path.Combine so entry
            // names use the platform separator, and a tree holding no files adds no entry.
            var fullPaths = Directory.GetFiles(sourceDirPath).Concat(Directory.GetDirectories(sourceDirPath)).ToArray();
            foreach (var fullPath in fullPaths)
			{
                var name = GetFileName(fullPath);
                archive.CreateEntryFromAny(fullPath, Combine(entryName, name), level);
            }

            return;
        }
    }
}
