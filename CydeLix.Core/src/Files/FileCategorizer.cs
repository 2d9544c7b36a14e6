/*
 * Sorts files into broad categories and lists their notable attributes without touching the disk.
 * A case-insensitive table, built once from extension lists, is the first check. Categorize looks
 * an extension up by string, and CategorizeSpan looks it up by span through a second map built
 * from the same table. Both fall back to folder-name hints in the path when the extension is
 * unknown. AttributeNames turns a FileAttributes value into short labels.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace CydeLix.Core.Files;

public enum FileCategory
{
    Document, Image, Video, Audio, Archive, Code, Executable,
    Installer, System, Cache, Log, Game, Font, Disk, Other,
}

/// <summary>
/// Maps a file (extension + heuristics) to a high-level human category plus an attribute set,
/// for the file explorer's Type/Category tree mode and filters. Pure mapping, no I/O.
/// </summary>
public static class FileCategorizer
{
    /// <summary>
    /// Flag value that the FileAttributes enum does not name. AttributeNames combines it with
    /// Offline to label cloud files.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>
    /// Later Add calls overwrite earlier ones, so an extension listed twice ends up in the later
    /// category. For example, "ts" is listed under Video and then under Code, so it maps to Code.
    /// </summary>
    private static FrozenDictionary<string, FileCategory> Build()
    {
        var d = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        void Add(FileCategory c, params string[] exts)
        {
            foreach (var e in exts) d[e] = c;
        }

        Add(FileCategory.Document, "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp",
            "rtf", "txt", "md", "csv", "epub", "mobi", "one", "xps", "tex", "pages", "numbers", "key");
        Add(FileCategory.Image, "jpg", "jpeg", "png", "gif", "bmp", "webp", "heic", "heif", "tif", "tiff",
            "svg", "ico", "psd", "raw", "cr2", "nef", "arw", "dng", "avif", "jxl", "ai", "xcf", "kra");
        Add(FileCategory.Video, "mp4", "mkv", "avi", "mov", "wmv", "flv", "webm", "m4v", "mpg", "mpeg",
            "ts", "m2ts", "3gp", "vob", "prproj", "aep");
        Add(FileCategory.Audio, "mp3", "wav", "flac", "aac", "ogg", "m4a", "wma", "opus", "aiff", "alac",
            "mid", "midi", "ape");
        // Entries that contain a dot, such as "iso.zip" here, match only when the caller passes
        // that whole dotted string as the extension.
        Add(FileCategory.Archive, "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "zst", "cab", "tgz", "lz4",
            "arj", "wim", "iso.zip");
        Add(FileCategory.Code, "c", "cpp", "h", "hpp", "cs", "java", "py", "js", "ts", "tsx", "jsx", "go",
            "rs", "rb", "php", "swift", "kt", "html", "css", "scss", "json", "xml", "yaml", "yml", "toml",
            "sql", "sh", "ps1", "bat", "cmd", "lua", "dart", "vue", "svelte", "ipynb", "sln", "csproj", "gradle");
        Add(FileCategory.Executable, "exe", "dll", "com", "scr", "cpl", "ocx", "sys", "drv", "so", "dylib",
            "jar", "appx", "msix", "app");
        Add(FileCategory.Installer, "msi", "msp", "msu", "cab.installer", "pkg", "deb", "rpm", "appinstaller",
            "msixbundle", "appxbundle");
        Add(FileCategory.System, "ini", "reg", "pol", "etl", "evtx", "mui", "manifest", "cat", "inf", "pf",
            "lnk", "url", "db-shm", "db-wal", "dat", "hiv");
        Add(FileCategory.Cache, "cache", "tmp", "temp", "bak", "old", "part", "crdownload", "partial",
            "download", "dmp", "mdmp", "chk", "thumbcache", "idx", "shader", "dxvk-cache", "nvcache", "bin.cache");
        Add(FileCategory.Log, "log", "log1", "log2", "trace", "txt.log", "jsonl", "nfo", "err", "out");
        Add(FileCategory.Game, "pak", "vpk", "gcf", "ncf", "wad", "bsp", "unity3d", "uasset", "umap",
            "upk", "assets", "resource", "ress", "bundle", "forge", "arc", "big", "sav", "save",
            "dat.game", "rpf", "esm", "esp", "bsa", "ba2");
        Add(FileCategory.Font, "ttf", "otf", "woff", "woff2", "fon", "ttc", "eot", "pfb", "pfm");
        Add(FileCategory.Disk, "iso", "vhd", "vhdx", "vmdk", "vdi", "img", "qcow2", "dmg", "ova", "ovf",
            "wim.disk", "esd");

        // Built once when the type loads. Lookups ignore case, so "PNG" and "png" both find Image.
        return d.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly FrozenDictionary<string, FileCategory> Map = Build();

    /// <summary>The category map in span-keyed form, so <see cref="CategorizeSpan"/> can look up
    /// an extension without building a string per file.</summary>
    private static readonly Ignore.SpanMap<CategoryBox> SpanMapOfCategories =
        new(Map.Select(kv => new KeyValuePair<string, CategoryBox>(kv.Key, new CategoryBox(kv.Value))));

    /// <summary>Heap box for the category enum so it can be stored as a SpanMap value.</summary>
    private sealed class CategoryBox(FileCategory category)
    {
        public readonly FileCategory Category = category;
    }

    /// <summary>Strips a leading dot and lower-cases the extension; empty when it is longer than 12 characters.</summary>
    public static string NormalizeExtension(string ext)
    {
        // Null or empty input gives an empty string, which Categorize treats as unknown.
        if (string.IsNullOrEmpty(ext)) return "";
        var e = (ext[0] == '.' ? ext[1..] : ext);
        // For example, ".JPEG" becomes "jpeg". A lone "." leaves nothing and a 13-character
        // extension is rejected, so both return "".
        return e.Length > 0 && e.Length <= 12 ? e.ToLowerInvariant() : "";
    }

    public static FileCategory Categorize(string normalizedExtension, string? fullPath = null)
    {
        // An empty extension skips the lookup. An unknown extension goes to the path heuristics
        // only when a path was given; otherwise the result is Other.
        if (normalizedExtension.Length > 0 && Map.TryGetValue(normalizedExtension, out var c)) return c;
        // Fallback heuristics on path.
        if (fullPath is not null) return CategorizeByPath(fullPath);
        return FileCategory.Other;
    }

    /// <summary>Span variant for the hot triage path: the extension arrives as a span, and the path
    /// heuristic only runs on unknown extensions.</summary>
    public static FileCategory CategorizeSpan(ReadOnlySpan<char> extension, ReadOnlySpan<char> fullPath)
    {
        // The 12-character cap mirrors NormalizeExtension, so over-long extensions go straight to
        // the path check. Unlike Categorize, this method always runs the path check, and an empty
        // path yields Other.
        if (extension.Length > 0 && extension.Length <= 12 && SpanMapOfCategories.TryGet(extension, out var box))
            return box.Category;
        return CategorizeByPath(fullPath);
    }

    private static FileCategory CategorizeByPath(ReadOnlySpan<char> p)
    {
        if (p.IsEmpty) return FileCategory.Other;
        // Checks run in order and the first hit wins. C:\Windows\Temp\a.xyz is Cache, not System,
        // because the Temp test comes first. These are substring tests, so a folder whose name
        // starts with Cache, Temp or tmp also matches.
        if (p.Contains(@"\Cache", StringComparison.OrdinalIgnoreCase)
            || p.Contains(@"\Temp", StringComparison.OrdinalIgnoreCase)
            || p.Contains(@"\tmp", StringComparison.OrdinalIgnoreCase)) return FileCategory.Cache;
        if (p.Contains(@"\Logs", StringComparison.OrdinalIgnoreCase)) return FileCategory.Log;
        // Needs the trailing backslash, so a path inside C:\WindowsApps\ does not count as System.
        if (p.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)) return FileCategory.System;
        if (p.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)
            || p.Contains(@"\Epic Games\", StringComparison.OrdinalIgnoreCase)) return FileCategory.Game;
        return FileCategory.Other;
    }

    /// <summary>Renders the attribute flags a scanner captured. Cloud-only placeholders
    /// (OFFLINE | RECALL_ON_DATA_ACCESS) report a "cloud" attribute.</summary>
    public static IReadOnlyList<string> AttributeNames(FileAttributes a)
    {
        // The list is created only when the first flag matches, and labels come out in the fixed
        // order of the checks below.
        List<string>? names = null;
        void add(string s) => (names ??= new List<string>(3)).Add(s);
        if ((a & FileAttributes.Hidden) != 0) add("hidden");
        if ((a & FileAttributes.System) != 0) add("system");
        if ((a & FileAttributes.ReadOnly) != 0) add("readonly");
        if ((a & FileAttributes.ReparsePoint) != 0) add("reparse");
        if ((a & FileAttributes.Compressed) != 0) add("compressed");
        if ((a & FileAttributes.Encrypted) != 0) add("encrypted");
        // Either flag alone is enough to report "cloud".
        if ((a & (FileAttributes.Offline | RecallOnDataAccess)) != 0) add("cloud");
        return names!;
    }
}
