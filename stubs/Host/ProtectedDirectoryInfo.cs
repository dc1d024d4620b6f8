// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine): tells whether a
// destination lies in a directory that packages must not install into.
using System;
using System.Linq;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IProtectedDirectoryInfo
    {
        bool IsProtectedDirectory(string destinationRelativePath);
    }

    /// <summary>
    /// Protected: the vendor install folders ([National Instruments] and its 32-bit counterpart) and
    /// every logical directory a known plug-in returns from GetDefaultProtectedDirectories.
    /// </summary>
    public sealed class ProtectedDirectoryInfo : IProtectedDirectoryInfo
    {
        private readonly IPluginManager _pluginManager;

        // The file-system accessor and logger are part of the host's signature; this check needs neither.
        public ProtectedDirectoryInfo(IFileSystemAccessor fileSystemAccessor, IPluginManager pluginManager, ILogger logger)
        {
            _pluginManager = pluginManager;
        }

        public bool IsProtectedDirectory(string destinationRelativePath)
        {
            return new[] { HostTargetRoots.NationalInstruments, HostTargetRoots.NationalInstruments32 }
                .Concat(_pluginManager.Plugins.SelectMany(plugin => plugin.GetDefaultProtectedDirectories()))
                .Any(directory => IsInside(destinationRelativePath, directory));
        }

        private static bool IsInside(string path, string directory)
        {
            var normalizedPath = path.NormalizePathSeparators();
            var normalizedDirectory = directory.NormalizePathSeparators().TrimEnd(NiLongPath.DirectorySeparatorChar);
            return normalizedPath.StartsWith(normalizedDirectory + NiLongPath.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.PathEquals(normalizedDirectory);
        }
    }
}
