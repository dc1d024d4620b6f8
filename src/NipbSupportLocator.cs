using System;
using System.IO;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Locates the Package Builder support for TestStand installed in TestStand's deployment
    /// utility folder. The support records the TestStand version it was built for in a version
    /// file there, for example "20.0.0".
    /// </summary>
    public class NipbSupportLocator
    {
        public const string SupportVersionFileName = "NIPackageBuilderSupport.version";

        private readonly IFileSystemAccessor _fileSystemAccessor;
        private readonly ILogger _logger;
        private readonly string _baseDirectory;

        public NipbSupportLocator(IFileSystemAccessor fileSystemAccessor, ILogger logger, string baseDirectory)
        {
            _fileSystemAccessor = fileSystemAccessor;
            _logger = logger;
            _baseDirectory = baseDirectory;
        }

        /// <summary>
        /// Gets the TestStand version that the installed support is for.
        /// </summary>
        /// <returns><c>false</c> when no support is installed, or its version file cannot be read.</returns>
        public bool TryGetSupportedTestStandVersion(out Version testStandVersion)
        {
            testStandVersion = null;
            var versionFilePath = NiLongPath.Combine(_baseDirectory, SupportVersionFileName);
            if (!_fileSystemAccessor.FileExists(versionFilePath))
            {
                _logger.Internal("No Package Builder support for TestStand found in " + _baseDirectory);
                return false;
            }

            var text = File.ReadAllText(versionFilePath).Trim();
            if (!Version.TryParse(text, out testStandVersion))
            {
                _logger.Internal("Unreadable Package Builder support version \"" + text + "\" in " + versionFilePath);
                return false;
            }

            _logger.Internal("Package Builder support for TestStand " + testStandVersion + " found in " + _baseDirectory);
            return true;
        }
    }
}
