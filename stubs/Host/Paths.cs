// Stand-in for the host program's path helpers (NationalInstruments.PackageBuilder.Engine): NiLongPath, the
// counterpart of System.IO.Path, and the PathExtensions string methods. Both '\' and '/' count as
// separators everywhere, so Windows-style paths such as "[Root]\a\b.seq" work on any platform.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.PackageBuilder.Engine
{
    public static class NiLongPath
    {
        public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = Path.DirectorySeparatorChar == '\\' ? '/' : '\\';

        internal static readonly char[] Separators = { '\\', '/' };

        private static readonly char[] InvalidPathChars = new[] { '"', '<', '>', '|' }
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        internal static bool IsSeparator(char c)
        {
            return c == '\\' || c == '/';
        }

        /// <summary>
        /// Joins the parts with DirectorySeparatorChar, skipping null or empty parts; a rooted part
        /// starts the path anew, as in System.IO.Path.Combine.
        /// </summary>
        public static string Combine(params string[] paths)
        {
            var result = string.Empty;
            foreach (var part in paths.Where(p => !string.IsNullOrEmpty(p)))
            {
                if (result.Length == 0 || IsPathRooted(part))
                {
                    result = part;
                }
                else
                {
                    result += IsSeparator(result[result.Length - 1]) ? part : DirectorySeparatorChar + part;
                }
            }

            return result;
        }

        public static string GetFileName(string path)
        {
            return path?.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            var name = GetFileName(path);
            return name?.Substring(0, name.Length - GetExtension(name).Length);
        }

        public static string GetExtension(string path)
        {
            var name = GetFileName(path);
            if (name == null)
            {
                return null;
            }

            var dot = name.LastIndexOf('.');
            return dot < 0 || dot == name.Length - 1 ? string.Empty : name.Substring(dot);
        }

        public static bool HasExtension(string path)
        {
            return !string.IsNullOrEmpty(GetExtension(path));
        }

        /// <summary>
        /// As System.IO.Path.ChangeExtension: a null extension removes the extension.
        /// </summary>
        public static string ChangeExtension(string path, string extension)
        {
            if (path == null)
            {
                return null;
            }

            var name = GetFileName(path);
            var dot = name.LastIndexOf('.');
            var withoutExtension = dot < 0 ? path : path.Substring(0, path.Length - name.Length + dot);
            if (extension == null)
            {
                return withoutExtension;
            }

            return withoutExtension + (extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension);
        }

        /// <summary>
        /// The path without its last segment; null for a root, an empty path or a path without separator.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var rootLength = GetRootLength(path);
            var lastSeparator = path.LastIndexOfAny(Separators);
            if (path.Length <= rootLength || lastSeparator < 0)
            {
                return null;
            }

            if (lastSeparator < rootLength)
            {
                return path.Substring(0, rootLength);
            }

            var directory = path.Substring(0, lastSeparator).TrimEnd(Separators);
            return directory.Length < rootLength ? path.Substring(0, rootLength) : directory;
        }

        /// <summary>
        /// Rooted: starts with a separator or with a drive letter ("C:").
        /// </summary>
        public static bool IsPathRooted(string path)
        {
            return !string.IsNullOrEmpty(path) && (IsSeparator(path[0]) || HasDriveLetter(path));
        }

        /// <summary>
        /// The characters that are invalid in a Windows path, the same on every platform.
        /// </summary>
        public static char[] GetInvalidPathChars()
        {
            return (char[])InvalidPathChars.Clone();
        }

        public static string GetTempPath()
        {
            return Path.GetTempPath();
        }

        internal static bool HasDriveLetter(string path)
        {
            return path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':';
        }

        private static int GetRootLength(string path)
        {
            if (HasDriveLetter(path))
            {
                return path.Length > 2 && IsSeparator(path[2]) ? 3 : 2;
            }

            return IsSeparator(path[0]) ? 1 : 0;
        }
    }

    public static class PathExtensions
    {
        /// <summary>
        /// Null-safe, case-insensitive comparison that ignores the kind of separator and a trailing one.
        /// </summary>
        public static bool PathEquals(this string path, string otherPath)
        {
            if (path == null || otherPath == null)
            {
                return path == otherPath;
            }

            return string.Equals(Comparable(path), Comparable(otherPath), StringComparison.OrdinalIgnoreCase);
        }

        public static bool PathEndsWith(this string path, string suffix)
        {
            if (path == null || suffix == null)
            {
                return false;
            }

            return Comparable(path).EndsWith(Comparable(suffix), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first segment: "[Root]\a\b" gives "[Root]".
        /// </summary>
        public static string GetPathTopDirectory(this string relativePath)
        {
            var separator = relativePath?.IndexOfAny(NiLongPath.Separators) ?? -1;
            return separator < 0 ? relativePath : relativePath.Substring(0, separator);
        }

        /// <summary>
        /// The rest after the first segment, separators as given: "[Root]\a\b" gives "a\b".
        /// </summary>
        public static string GetRelativePathToTopDirectory(this string relativePath)
        {
            var separator = relativePath?.IndexOfAny(NiLongPath.Separators) ?? -1;
            return separator < 0 ? string.Empty : relativePath.Substring(separator + 1);
        }

        /// <summary>
        /// The path from a directory to a file or directory, e.g. "..\lib\x.dll" (joined with
        /// DirectorySeparatorChar). Paths with different roots give toPath unchanged.
        /// </summary>
        public static string MakeRelativePathTo(this string fromDirectory, string toPath)
        {
            var from = Segments(fromDirectory);
            var to = Segments(toPath);
            var common = 0;
            while (common < from.Count && common < to.Count && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            if (common == 0 && (NiLongPath.IsPathRooted(fromDirectory) || NiLongPath.IsPathRooted(toPath)))
            {
                return toPath;
            }

            var parts = Enumerable.Repeat("..", from.Count - common).Concat(to.Skip(common)).ToList();
            return parts.Count == 0 ? "." : string.Join(NiLongPath.DirectorySeparatorChar.ToString(), parts);
        }

        public static string NormalizePathSeparators(this string path)
        {
            return path?.Replace(NiLongPath.AltDirectorySeparatorChar, NiLongPath.DirectorySeparatorChar);
        }

        // The non-empty segments; a leading separator of a rooted path becomes an empty first segment.
        internal static List<string> Segments(string path)
        {
            var segments = path.Split(NiLongPath.Separators).Where(s => s.Length > 0).ToList();
            if (path.Length > 0 && NiLongPath.IsSeparator(path[0]))
            {
                segments.Insert(0, string.Empty);
            }

            return segments;
        }

        private static string Comparable(string path)
        {
            return path.NormalizePathSeparators().TrimEnd(NiLongPath.DirectorySeparatorChar);
        }
    }
}
