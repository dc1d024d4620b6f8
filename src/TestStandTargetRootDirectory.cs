using System.Text.RegularExpressions;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// A target root directory for TestStand-specific paths.
    /// </summary>
    public class TestStandTargetRootDirectory : TargetRootDirectory
    {
        #region Private members

        private readonly ITestStandEngine _tsEngineAccessor;
        private readonly ITargetRootDirectoryMapper _targetRootDirectoryMapper;

        #endregion Private members

        /// <summary>
        /// Both paths start empty and nothing is resolved until RecalculatePaths runs.
        /// </summary>
        public TestStandTargetRootDirectory(string logicalName, TestStandPaths testStandPath, TestStandPaths testStandPathGlobal, ITestStandEngine tsEngineAccessor, ITargetRootDirectoryMapper targetRootDirectoryMapper)
            : base(logicalName, string.Empty, string.Empty, null)
        {
            TestStandPath = testStandPath;
            TestStandPathGlobal = testStandPathGlobal;
            _tsEngineAccessor = tsEngineAccessor;
            _targetRootDirectoryMapper = targetRootDirectoryMapper;
            // Because Architecture starts equal to the system architecture,
            // CorrectArchitectureValueIfNeeded returns paths unchanged until a different
            // architecture is assigned.
            Architecture = targetRootDirectoryMapper.SystemArchitecture;
        }

        public TestStandPaths TestStandPath { get; }
        public TestStandPaths TestStandPathGlobal { get; }
        public PackageArchitecture Architecture { get; set; }

        /// <summary>
        /// The previous state of this target root directory, also considered when converting physical paths to NI path name paths.
        /// </summary>
        public TargetRootDirectory OldTarget { get; internal set; }

        /// <summary>
        /// Recalculates all paths depending on the active environment file and provided flags making use of it or not.
        /// </summary>
        /// <param name="environmentFilePath"> The path to the environment file used by the active engine. </param>
        /// <param name="environmentNiPathNamePath"> The NI long path to the staging target root directory to which the system is to point to if the environment file should be used. </param>
        /// <param name="useEnvironmentFileForDiscovery"> A boolean indicating whether environment settings should be used when discovering things that we depend on. </param>
        /// <param name="useEnvironmentFileForStaging"> A boolean indicating whether environment settings should be used when staging things. </param>
        public void RecalculatePaths(string environmentFilePath, string environmentNiPathNamePath, bool useEnvironmentFileForDiscovery, bool useEnvironmentFileForStaging)
        {
            // The main path does not depend on the user options, but on paths that are known on this computer.
            PhysicalPath = GetPhysicalPathForDiscovery(environmentFilePath, useEnvironmentFileForDiscovery);
            // The staging name is computed independently of PhysicalPath. The tooltip always uses
            // the global TestStand path with bitness correction, whatever the environment flags
            // say.
            NiPathName = GetNiPathNameForStaging(environmentFilePath, environmentNiPathNamePath, useEnvironmentFileForStaging);
            TooltipHintPath = CorrectArchitectureValueIfNeeded(_tsEngineAccessor.GetTestStandPath(TestStandPathGlobal), Architecture);
        }

        /// <summary>
        /// Gets the NI long path name to use for staging given the environment file at the provided path, another NI long path name
        /// as a potential base path, and whether the environment file is to be used.
        /// </summary>
        private string GetNiPathNameForStaging(string environmentFilePath, string environmentNiPathNamePath, bool useEnvironmentFileForStaging)
        {
            // When staging does not use the environment file, the path below is read from a fresh
            // EngineEnvironment that has had no file read into it.
            EngineEnvironment env = new EngineEnvironment();

            if (useEnvironmentFileForStaging)
            {
                env.ReadFile(environmentFilePath);
            }

            var envStagingTestStandDirectoryPhysicalPath = env.GetTestStandPath(TestStandPath, false);
            if (!string.IsNullOrEmpty(environmentNiPathNamePath) && !string.IsNullOrEmpty(envStagingTestStandDirectoryPhysicalPath))
            {
                // Example: base "A" and environment path "B" give "A" + separator + "B". An
                // environment that sets no path for this directory leaves it at the global path
                // below.
                return environmentNiPathNamePath + NiLongPath.DirectorySeparatorChar + envStagingTestStandDirectoryPhysicalPath;
            }
            else
            {
                // With no base path or environment path, the global path is corrected for the
                // package architecture first and then converted, with OldTarget also taken into
                // account.
                var testStandPath = _tsEngineAccessor.GetTestStandPath(TestStandPathGlobal);
                testStandPath = CorrectArchitectureValueIfNeeded(testStandPath, Architecture);

                return _targetRootDirectoryMapper.ConvertPhysicalPathToNiPathNamePath(testStandPath, this, OldTarget);
            }
        }

        /// <summary>
        /// Gets the physical path to use for discovery given the environment file at the provided and whether the environment file is to be used.
        /// </summary>
        private string GetPhysicalPathForDiscovery(string environmentFilePath, bool useEnvironmentFileForDiscovery)
        {
            EngineEnvironment env = new EngineEnvironment();

            if (useEnvironmentFileForDiscovery)
            {
                env.ReadFile(environmentFilePath);
            }

            // The bitness correction is applied only when the environment leaves this path
            // unspecified. Otherwise the engine accessor's path is returned exactly as it comes.
            bool environmentTestStandPathNotSpecified = string.IsNullOrEmpty(env.GetTestStandPath(TestStandPath, false));
            var testStandPath = _tsEngineAccessor.GetTestStandPath(TestStandPath);
            if (environmentTestStandPathNotSpecified)
            {
                testStandPath = CorrectArchitectureValueIfNeeded(testStandPath, Architecture);
            }

            return testStandPath;
        }

        /// <summary>
        /// C# thinks that a TestStand installation running in 64-bit will always be installed in a 64-bit Program Files.
        /// This is incorrect as Package Builder will run in a 64-bit process even if the installer asked for 32-bit architecture.
        /// This corrects the path in this case so that TestStand's paths are not always Program Files (x86).
        /// </summary>
        /// <param name="path"> The path to check and, possibly, correct. </param>
        /// <param name="packageArchitecture"> The expected package architecture of this TestStand target root directory. </param>
        /// <returns> The (possibly mutated) path. </returns>
        private string CorrectArchitectureValueIfNeeded(string path, PackageArchitecture packageArchitecture)
        {
            // The decision uses the Architecture property, while the parameter only picks the
            // replacement digits. Both callers here pass Architecture, so the two agree.
            if (Architecture == _targetRootDirectoryMapper.SystemArchitecture)
            {
                return path;
            }

            // The pattern is anchored at the end. "…\TestStand N (64-bit)" matches, with group 1 =
            // "64", but a trailing separator or subfolder prevents a match and the path comes back
            // unchanged.
            Regex testStandBitnessRegex = new Regex(@"TestStand \d+ \((\d+)-bit\)$");
            Match testStandBitnessMatch = testStandBitnessRegex.Match(path);

            if (!testStandBitnessMatch.Success)
            {
                return path;
            }

            // Only the captured digits are replaced. With Is32Bit, "…TestStand N (64-bit)" becomes
            // "…TestStand N (32-bit)"; any other architecture writes "64".
            string pathPart1 = path.Substring(0, testStandBitnessMatch.Groups[1].Index);
            string pathPart2 = path.Substring(testStandBitnessMatch.Groups[1].Index + testStandBitnessMatch.Groups[1].Length);
            string replacement = packageArchitecture == PackageArchitecture.Is32Bit ? @"32" : @"64";
            return pathPart1 + replacement + pathPart2;
        }
    }
}
