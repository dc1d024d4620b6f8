// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): the common base of the engine's
// objects (they cross AppDomains by reference) and the stand-in's own helpers for files, paths and string literals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    // Every object the engine hands out is used through remoting when the engine lives in a second AppDomain.
    public abstract class TestStandObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    internal static class StandIn
    {
        // Errors are COM errors, as the engine's would be.
        internal static COMException Fail(string message)
        {
            return new COMException(message);
        }

        internal static XDocument Load(string path, string rootName, string what, LoadOptions options = LoadOptions.None)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw Fail($"The {what} '{path}' does not exist.");
            }

            XDocument document;
            try
            {
                document = XDocument.Load(path, options);
            }
            catch (XmlException e)
            {
                throw Fail($"The {what} '{path}' is not valid XML: {e.Message}");
            }

            if (document.Root.Name != rootName)
            {
                throw Fail($"The {what} '{path}' is invalid: its root element must be <{rootName}>.");
            }

            return document;
        }

        // A C#-like string literal: "..." with the escapes \\ \" \n \t (any other backslash is kept as written, so
        // Windows paths survive), or @"..." where "" is a quote. False when the text is not exactly one literal.
        internal static bool TryParseStringLiteral(string text, out string value)
        {
            value = null;
            var verbatim = text.StartsWith("@\"", StringComparison.Ordinal);
            if (!verbatim && !text.StartsWith("\"", StringComparison.Ordinal))
            {
                return false;
            }

            var result = new StringBuilder();
            for (var i = verbatim ? 2 : 1; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"')
                {
                    if (verbatim && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        result.Append('"');
                        i++;
                        continue;
                    }

                    if (i != text.Length - 1)
                    {
                        return false;
                    }

                    value = result.ToString();
                    return true;
                }

                if (c == '\\' && !verbatim && i + 1 < text.Length)
                {
                    var escaped = "\\\"nt".IndexOf(text[i + 1]);
                    if (escaped >= 0)
                    {
                        result.Append("\\\"\n\t"[escaped]);
                        i++;
                        continue;
                    }
                }

                result.Append(c);
            }

            return false;
        }
    }

    // Path handling shared by FindFile and the LabVIEW module: both separators are accepted, results are full paths.
    internal static class FileLocator
    {
        internal static string ToNative(string path)
        {
            return path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        }

        internal static string Normalize(string path)
        {
            var full = Path.GetFullPath(ToNative(path));
            return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
        }

        internal static string Combine(string folder, string path)
        {
            return Normalize(Path.Combine(folder, ToNative(path)));
        }

        // An existing file, or a file inside an existing .llb or .lvlibp file.
        internal static bool Exists(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                return true;
            }

            for (var folder = Path.GetDirectoryName(fullPath); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                var extension = Path.GetExtension(folder);
                if ((extension.Equals(".llb", StringComparison.OrdinalIgnoreCase) || extension.Equals(".lvlibp", StringComparison.OrdinalIgnoreCase))
                    && File.Exists(folder))
                {
                    return true;
                }
            }

            return false;
        }

        // A rooted path that exists, or the first existing match of a relative path in the folders; null otherwise.
        internal static string Find(string path, IEnumerable<string> folders)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                if (Path.IsPathRooted(ToNative(path)))
                {
                    var full = Normalize(path);
                    return Exists(full) ? full : null;
                }

                foreach (var folder in folders)
                {
                    var full = Combine(folder, path);
                    if (Exists(full))
                    {
                        return full;
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException)
            {
                // A path with characters the file system does not accept is not found.
            }

            return null;
        }
    }
}
