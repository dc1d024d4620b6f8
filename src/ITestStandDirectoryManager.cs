using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Interface that simulates the true values for the target root directories of TestStand.
    /// This interface interacts with the test stand engine which is an outside dependency.
    /// </summary>
    public interface ITestStandDirectoryManager
    {
        /// <summary>
        /// Gets the built target root directories.
        /// </summary>
        IEnumerable<TestStandTargetRootDirectory> TargetRootDirectories { get; }

        /// <summary>
        /// Gets the built source root directories.
        /// </summary>
        IEnumerable<TestStandSourceRootDirectory> SourceRootDirectories { get; }

        /// <summary>
        /// An alternative source root directories to be used only for exclusions to SourceRootDirectories.
        /// This is required only for the Workspace f.ex. which should be preserved to some place, but it should not
        /// be processed by the installer.
        /// </summary>
        IEnumerable<TestStandSourceRootDirectory> SourceRootDirectoriesForExclusions { get; }

        /// <summary>
        /// Gets or sets the architecture for reporting paths.
        /// </summary>
        PackageArchitecture Architecture { get; set; }

        /// <summary>
        /// Calculates the TestStand and LabVIEW directories locations for the test stand engine.
        /// This uses the Test Stand Engine and writes to the Test Stand Data File with the provided
        /// environment information. This will set the 'Install' and 'InstallNIPaths' for TestStand Source
        /// and 'Install' and 'InstallNIPaths' in LV262 as well as 'Install' and 'InstallNIPaths' in vi.lib.
        /// </summary>
        /// <param name="environmentFilePath"></param>
        /// <param name="environmentNiPathNamePath"></param>
        /// <param name="useEnvironmentFileForDiscovery"></param>
        /// <param name="useEnvironmentFileForStaging"></param>
        void RecalculatePaths(
            string environmentFilePath,
            string environmentNiPathNamePath,
            bool useEnvironmentFileForDiscovery,
            bool useEnvironmentFileForStaging);
    }
}
