/*
 * Maps logical TestStand root names such as "[TestStand Cfg]" to TestStand path kinds, for both
 * source-side and target-side roots, and refreshes them when environment settings change. The
 * source root collections are fixed arrays. The target roots are built lazily on first access and
 * then cached. RecalculatePaths validates the environment file only when it is used. It then
 * pushes Architecture and the environment settings into every target root and has every source
 * root re-resolve through the shared engine. The constructor runs one recalculation without an
 * environment file, so paths are populated from the start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class TestStandDirectoryManager : ITestStandDirectoryManager
    {
        /// <summary>
        /// Passed to every root directory, so all of them resolve paths through the same engine.
        /// </summary>
        private readonly ITestStandEngine _testStandEngineAccessor;
        private readonly ITargetRootDirectoryMapper _targetRootDirectoryMapper;

        /// <summary>
        /// Null until TargetRootDirectories is first read; after that the same array is reused for
        /// the instance's lifetime.
        /// </summary>
        private IEnumerable<TestStandTargetRootDirectory> _targetRootDirectories;

        public static readonly string TestStandPublicLogicalName = "[TestStand Public Documents]";

        public static readonly string TestStandApplicationDataLogicalName = "[TestStand Application Data]";

        public static readonly string TestStandBinLogicalName = "[TestStand]";

        public static readonly string TestStandCfgLogicalName = "[TestStand Cfg]";

        public static readonly string TestStandGlobalCfgLogicalName = "[TestStand Global Cfg]";

        /// <summary>
        /// The last three entries duplicate the exclusion list by name and path kind, but they are
        /// separate objects, so each collection must be recalculated on its own.
        /// </summary>
        public IEnumerable<TestStandSourceRootDirectory> SourceRootDirectories { get; } = new[]
        {
            new TestStandSourceRootDirectory(TestStandPublicLogicalName, TestStandPaths.TestStandPublicDocumentsDir),
            new TestStandSourceRootDirectory(TestStandApplicationDataLogicalName, TestStandPaths.ApplicationDataDir),
            new TestStandSourceRootDirectory(TestStandBinLogicalName, TestStandPaths.BinDir),
            new TestStandSourceRootDirectory(TestStandCfgLogicalName, TestStandPaths.DefaultConfigurationDir),
            new TestStandSourceRootDirectory(TestStandGlobalCfgLogicalName, TestStandPaths.GlobalConfigurationDir)
        };

        /// <summary>
        /// Only the bin and configuration roots, not the public documents or application data
        /// roots.
        /// </summary>
        public IEnumerable<TestStandSourceRootDirectory> SourceRootDirectoriesForExclusions { get; } = new[]
        {
            new TestStandSourceRootDirectory(TestStandBinLogicalName, TestStandPaths.BinDir),
            new TestStandSourceRootDirectory(TestStandCfgLogicalName, TestStandPaths.DefaultConfigurationDir),
            new TestStandSourceRootDirectory(TestStandGlobalCfgLogicalName, TestStandPaths.GlobalConfigurationDir)
        };


        [SuppressMessage("Microsoft.Design", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public TestStandDirectoryManager(ITestStandEngine testStandEngineAccessor, ITargetRootDirectoryMapper targetRootDirectoryMapper)
        {
            _testStandEngineAccessor = testStandEngineAccessor;
            _targetRootDirectoryMapper = targetRootDirectoryMapper;
            // Must be set before the recalculation below, because RecalculatePaths copies it into
            // each target root.
            Architecture = targetRootDirectoryMapper.SystemArchitecture;
            // Both flags are false, so no environment file is validated and the target roots are
            // calculated without one.
            RecalculatePaths(null, string.Empty, false, false);
        }

        /// <summary>
        /// Gets or sets the <see cref="PackageArchitecture" />.
        /// </summary>
        /// <value>The architecture.</value>
        public PackageArchitecture Architecture { get; set; }

        /// <summary>
        /// Root directories on the build machine.
        /// </summary>
        public IEnumerable<TestStandTargetRootDirectory> TargetRootDirectories
        {
            get
            {
                // Cached after the first build, so a recalculation updates these same objects
                // rather than replacing them.
                if (_targetRootDirectories != null)
                {
                    return _targetRootDirectories;
                }

                // Only the public documents and application data roots have target counterparts;
                // the bin and configuration roots exist only on the source side.
                _targetRootDirectories = new[]
                {
                    new TestStandTargetRootDirectory(
                        TestStandPublicLogicalName,
                        TestStandPaths.TestStandPublicDocumentsDir,
                        TestStandPaths.UsersPublicDocumentsDir,
                        _testStandEngineAccessor,
                        _targetRootDirectoryMapper),
                    new TestStandTargetRootDirectory(
                        TestStandApplicationDataLogicalName,
                        TestStandPaths.ApplicationDataDir,
                        TestStandPaths.AppDataDir,
                        _testStandEngineAccessor,
                        _targetRootDirectoryMapper)
                };
                return _targetRootDirectories;
            }
        }

        public void RecalculatePaths(string environmentFilePath, string environmentNiPathNamePath, bool useEnvironmentFileForDiscovery, bool useEnvironmentFileForStaging)
        {
            if (environmentFilePath == null)
            {
                // Normalized so that validation and every root receive a string, never null.
                environmentFilePath = string.Empty;
            }

            string validationMessage;
            // Validation runs only if either flag uses the file. With both flags false, even a
            // nonexistent path is passed through to the roots without an error.
            if (useEnvironmentFileForDiscovery || useEnvironmentFileForStaging)
            {
                if (!TestStandUtility.ValidateEnvironmentFile(environmentFilePath, out validationMessage))
                {
                    // Thrown before any root is touched, so an invalid file leaves every root with
                    // its previous paths.
                    throw new Exception("The environment file \"{0}\" is invalid.\n\n{1}".FormatUserText(environmentFilePath,
                        validationMessage));
                }
            }

            foreach (var targetRootDirectory in TargetRootDirectories)
            {
                // Copied on each recalculation, so changing Architecture affects target roots only
                // after the next RecalculatePaths call.
                targetRootDirectory.Architecture = Architecture;
                targetRootDirectory.RecalculatePaths(environmentFilePath, environmentNiPathNamePath, useEnvironmentFileForDiscovery, useEnvironmentFileForStaging);
            }

            foreach (var sourceRootDirectory in SourceRootDirectories)
            {
                // Source roots take none of the environment arguments; they re-resolve only
                // through the engine.
                sourceRootDirectory.RecalculatePath(_testStandEngineAccessor);
            }

            foreach (var sourceRootDirectory in SourceRootDirectoriesForExclusions)
            {
                sourceRootDirectory.RecalculatePath(_testStandEngineAccessor);
            }
        }
    }
}
