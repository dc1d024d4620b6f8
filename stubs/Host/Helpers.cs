// Stand-in for the host program's small helpers (NationalInstruments.PackageBuilder.Engine): string and enum
// extensions, the IO exception filter and the Windows path validator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NationalInstruments.PackageBuilder.Engine
{
    public static class StringExtensions
    {
        /// <summary>
        /// string.Format with the invariant culture; without arguments the format is returned as it is.
        /// </summary>
        public static string FormatUserText(this string format, params object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static bool OrdinalEquals(this string value, string other, bool ignoreCase)
        {
            return string.Equals(value, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }

    public static class EnumExtensions
    {
        public static IEnumerable<T> GetValues<T>() where T : struct, Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }
    }

    public static class ExceptionFilter
    {
        /// <summary>
        /// True for the exceptions a file operation throws when the disk says no.
        /// </summary>
        public static bool IO(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException;
        }
    }

    public static class Validators
    {
        private static readonly char[] InvalidCharacters = "<>\"|?*".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        private static readonly HashSet<string> ReservedNames = new HashSet<string>(
            new[] { "CON", "PRN", "AUX", "NUL" }
                .Concat(Enumerable.Range(1, 9).SelectMany(n => new[] { "COM" + n, "LPT" + n })),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null when the path is valid on Windows, else the reason it is not.
        /// </summary>
        public static string ValidateWindowsPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var invalid = path.IndexOfAny(InvalidCharacters);
            if (invalid >= 0)
            {
                return path[invalid] < 32
                    ? "The path contains a control character."
                    : "The path contains the invalid character '{0}'.".FormatUserText(path[invalid]);
            }

            if (path.IndexOf(':', NiLongPath.HasDriveLetter(path) ? 2 : 0) >= 0)
            {
                return "The path contains ':' other than after a drive letter.";
            }

            // A device name is reserved as a whole segment and also before an extension ("NUL.txt").
            var reserved = path.Split(NiLongPath.Separators)
                .Select(segment => segment.Split('.')[0].TrimEnd(' '))
                .FirstOrDefault(ReservedNames.Contains);
            return reserved == null ? null : "The path uses the reserved name '{0}'.".FormatUserText(reserved);
        }
    }
}
