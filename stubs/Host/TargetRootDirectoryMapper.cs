// Stand-in for the host program's target root directory mapper (NationalInstruments.PackageBuilder.Engine):
// the host's own target roots, laid out as on Windows under a folder that stands for the system drive,
// plus the roots plug-ins register.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Engine
{
    /// <summary>
    /// The host's target roots and which of them exist for one architecture only.
    /// </summary>
    internal static class HostTargetRoots
    {
        public const string PublicDocuments = "[Public Documents]";
        public const string ProgramData = "[ProgramData]";
        public const string ProgramFiles = "[Program Files]";
        public const string ProgramFiles32 = "[Program Files (32-bit)]";
        public const string NationalInstruments = "[National Instruments]";
        public const string NationalInstruments32 = "[National Instruments (32-bit)]";

        // Logical name, folder under the system drive, NiPathName (folder under the stage directory).
        public static readonly (string LogicalName, string Folder, string NiPathName)[] Roots =
        {
            (PublicDocuments, "Users/Public/Documents", "PublicDocuments"),
            (ProgramData, "ProgramData", "ProgramData"),
            (ProgramFiles, "Program Files", "ProgramFiles64"),
            (ProgramFiles32, "Program Files (x86)", "ProgramFiles32"),
            (NationalInstruments, "Program Files/National Instruments", "NIDir64"),
            (NationalInstruments32, "Program Files (x86)/National Instruments", "NIDir32"),
        };

        // Each root that exists for 64-bit packages only, with its counterpart for 32-bit and any-architecture packages.
        public static readonly (string Only64, string Only32)[] ArchitecturePairs =
        {
            (ProgramFiles, ProgramFiles32),
            (NationalInstruments, NationalInstruments32),
        };

        public static bool Is(TargetRootDirectory root, string logicalName)
        {
            return string.Equals(root.LogicalName, logicalName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class TargetRootDirectoryMapper : ITargetRootDirectoryMapper
    {
        private readonly List<TargetRootDirectory> _hostRoots;
        private readonly List<TargetRootDirectory> _pluginRoots = new List<TargetRootDirectory>();

        /// <param name="systemDrive">A folder on this machine that stands for C:\.</param>
        public TargetRootDirectoryMapper(string systemDrive, PackageArchitecture systemArchitecture = PackageArchitecture.Is64Bit)
        {
            SystemArchitecture = systemArchitecture;
            _hostRoots = HostTargetRoots.Roots
                .Select(r =>
                {
                    var physicalPath = NiLongPath.Combine(systemDrive, r.Folder).NormalizePathSeparators();
                    return new TargetRootDirectory(r.LogicalName, physicalPath, r.NiPathName, physicalPath);
                })
                .ToList();
        }

        public PackageArchitecture SystemArchitecture { get; }

        public IEnumerable<TargetRootDirectory> RootDirectories => _hostRoots.Concat(_pluginRoots);

        /// <summary>
        /// Adds a plug-in's roots (IPlugin.TargetRootDirectories, after Initialize).
        /// </summary>
        public void Register(IEnumerable<TargetRootDirectory> roots)
        {
            _pluginRoots.AddRange(roots);
        }

        public TargetRootDirectory GetRootDirectoryOfLogicalName(string logicalName)
        {
            var top = logicalName.GetPathTopDirectory();
            return RootDirectories.FirstOrDefault(root => HostTargetRoots.Is(root, top));
        }

        public string GetNiPathNameFromLogicalName(string logicalName)
        {
            return GetRootDirectoryOfLogicalName(logicalName)?.NiPathName;
        }

        /// <summary>
        /// The root whose NiPathName is niPath, segment by segment (ignoring case). Null when none is.
        /// </summary>
        public string GetLogicalNameFromNiPath(string niPath)
        {
            var segments = PathExtensions.Segments(niPath);
            return RootDirectories
                .FirstOrDefault(root => PathExtensions.Segments(root.NiPathName ?? string.Empty).SequenceEqual(segments, StringComparer.OrdinalIgnoreCase))
                ?.LogicalName;
        }

        /// <summary>
        /// "[Root]\rest" becomes stageDirectory/NiPathName/rest.
        /// </summary>
        public string GetTargetStagePath(string stageDirectory, string destinationRelativePath)
        {
            var root = GetRootDirectoryOfLogicalName(destinationRelativePath)
                ?? throw new ArgumentException("No target root directory is named by " + destinationRelativePath + ".", nameof(destinationRelativePath));
            return NiLongPath.Combine(stageDirectory, root.NiPathName, destinationRelativePath.GetRelativePathToTopDirectory())
                .NormalizePathSeparators();
        }

        /// <summary>
        /// NiPathName/rest of the host root whose folder holds physicalPath (the deepest one); the
        /// target root's logical name without brackets when no host root holds it. oldTarget plays no part here.
        /// </summary>
        public string ConvertPhysicalPathToNiPathNamePath(string physicalPath, TargetRootDirectory targetRootDirectory, TargetRootDirectory oldTarget)
        {
            var segments = PathExtensions.Segments(physicalPath);
            var match = _hostRoots
                .Select(root => (root, length: PrefixLength(PathExtensions.Segments(root.PhysicalPath), segments)))
                .Where(m => m.length > 0)
                .OrderByDescending(m => m.length)
                .FirstOrDefault();
            if (match.root == null)
            {
                return targetRootDirectory.LogicalName.Trim('[', ']');
            }

            return NiLongPath.Combine(new[] { match.root.NiPathName }.Concat(segments.Skip(match.length)).ToArray());
        }

        // The length of prefix when path starts with it (compared ignoring case), else 0.
        private static int PrefixLength(List<string> prefix, List<string> path)
        {
            if (prefix.Count == 0 || prefix.Count > path.Count)
            {
                return 0;
            }

            return prefix.Where((segment, i) => string.Equals(segment, path[i], StringComparison.OrdinalIgnoreCase)).Count() == prefix.Count
                ? prefix.Count
                : 0;
        }
    }
}
