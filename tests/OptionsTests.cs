/*
 * Checks how environment settings reach the plug-in's target roots through command-line switches
 * parsed by Program.GetSwitches, solution options applied by Program.ApplySolutionOptions, and the
 * plug-in's UpdateArchitecture and UpdateDistributionName calls. Solutions come from
 * TestHost.WriteSolution, which fills every option with the plug-in's defaults and overrides
 * entries by position. Results are read back from the [TestStand Public Documents] target root or
 * from the option list held in the loaded solution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using Xunit;

namespace Tests
{
    /// <summary>Command-line switches, changed options, package architecture and name changes.</summary>
    public class OptionsTests
    {
        /// <summary>
        /// Positions in the plug-in's option list, as both TestHost.WriteSolution and OptionValues
        /// index it; if the option order changes, these must change with it or every test here
        /// writes the wrong entry.
        /// </summary>
        private const int UseEnvironmentFile = 13, EnvironmentFilePath = 14, UseEnvironmentForStaging = 15, UseEnvironmentForDiscovery = 16,
            EnvironmentTargetRootDirectory = 17, LabVIEWFilesTargetDistributionName = 19, EnvironmentTargetDistributionName = 20;

        private static string WriteEnvironment(TestHost host)
        {
            // The environment maps the public documents folder to the relative path Public, which
            // the tests expect resolved against the environment file's folder, giving env/Public.
            return host.Write("env/Line.tsenv", "<Environment><Path Kind=\"TestStandPublicDocumentsDir\">Public</Path></Environment>");
        }

        private static TargetRootDirectory PublicDocumentsRoot(TestHost host)
        {
            // Single throws unless exactly one root carries this logical name.
            return host.Plugin.TargetRootDirectories.Single(r => r.LogicalName == "[TestStand Public Documents]");
        }

        private static IList<IConfigurationOptionValue> OptionValues(Solution solution)
        {
            // The solution holds one plug-in option whose value is a list; setting an entry of
            // that list changes the loaded solution in place, which the activation test relies on
            // before applying again.
            return ((IDialogConfigurationOptionValues)solution.PluginConfigurationOptions.Single().Value).Values;
        }

        [Fact]
        public void Switches_OverrideTheSolutionsEnvironmentOptions()
        {
            using (var host = new TestHost())
            {
                var environment = WriteEnvironment(host);
                var installPath = PublicDocumentsRoot(host).PhysicalPath;
                // This environment gives a rooted path under the machine folder, and parsing the
                // switch is expected to reject it with a message naming the file and the
                // ComponentFilesSearchDir kind.
                var invalid = host.Write("env/Absolute.tsenv", "<Environment><Path Kind=\"ComponentFilesSearchDir\">" + Path.Combine(host.Machine, "c") + "</Path></Environment>");

                var exception = Assert.ThrowsAny<Exception>(() => Program.GetSwitches(host.Plugin).Parse(new[] { "--teststand-env-path=" + invalid }));
                // The message may arrive wrapped, so the inner exception is read when there is
                // one.
                Assert.StartsWith("The environment file \"" + invalid + "\" is invalid.\n\nThe value for ComponentFilesSearchDir in the environment file is", (exception.InnerException ?? exception).Message);

                // Parse takes the switches it recognizes and returns the rest, here only the build
                // command.
                var rest = Program.GetSwitches(host.Plugin).Parse(new[] { "--teststand-env-path=" + environment, "--teststand-env-use-for-discovery", "--teststand-env-do-not-use-for-staging", "build" });
                Assert.Equal(new[] { "build" }, rest);
                // The solution says to use the environment for staging only; the switches win.
                var solution = host.WriteSolution("Line.solution", string.Empty, (UseEnvironmentFile, "true"), (UseEnvironmentForStaging, "true"));
                // The switches ask for discovery and no staging, and the solution asks for
                // staging. The expected physical path follows the environment while NiPathName
                // stays the installed one, so the staging side of the root is left unmoved.
                Program.ApplySolutionOptions(host.Plugin, solution);

                Assert.Equal(Path.Combine(host.Machine, "env", "Public"), PublicDocumentsRoot(host).PhysicalPath);
                Assert.NotEqual(installPath, PublicDocumentsRoot(host).PhysicalPath);
                Assert.Equal(Path.Combine("PublicDocuments", "National Instruments", "TestStand 2019 (64-bit)"), PublicDocumentsRoot(host).NiPathName);
            }
        }

        [Fact]
        public void SolutionConfigurationOptionsChanged_ActivatesAndClearsTheEnvironment()
        {
            using (var host = new TestHost())
            {
                var installPath = PublicDocumentsRoot(host).PhysicalPath;
                var solution = host.WriteSolution("Line.solution", string.Empty, (UseEnvironmentFile, "true"), (EnvironmentFilePath, WriteEnvironment(host)),
                    (UseEnvironmentForDiscovery, "true"), (UseEnvironmentForStaging, "true"), (EnvironmentTargetRootDirectory, "[ProgramData]"));

                // With both uses on and [ProgramData] as the environment target root, the physical
                // path follows the environment and the staged path becomes ProgramData/Public.
                Program.ApplySolutionOptions(host.Plugin, solution);
                Assert.Equal(Path.Combine(host.Machine, "env", "Public"), PublicDocumentsRoot(host).PhysicalPath);
                Assert.Equal(Path.Combine("ProgramData", "Public"), PublicDocumentsRoot(host).NiPathName);
                // The environment sets no application data path: that root stays at TestStand's own.
                Assert.Equal(Path.Combine("ProgramData", "National Instruments", "TestStand 2019 (64-bit)"),
                    host.Plugin.TargetRootDirectories.Single(r => r.LogicalName == "[TestStand Application Data]").NiPathName);

                // Turning the flag off and applying again restores both paths captured before any
                // change, so applying undoes an earlier activation instead of building on it.
                OptionValues(solution)[UseEnvironmentFile].SetValue(false);
                Program.ApplySolutionOptions(host.Plugin, solution);
                Assert.Equal(installPath, PublicDocumentsRoot(host).PhysicalPath);
                Assert.Equal(Path.Combine("PublicDocuments", "National Instruments", "TestStand 2019 (64-bit)"), PublicDocumentsRoot(host).NiPathName);
            }
        }

        [Fact]
        public void UpdateArchitecture_MovesTheEnvironmentTargetRootAndTheTestStandRoots()
        {
            using (var host = new TestHost())
            {
                var solution = host.WriteSolution("Line.solution", "<Package Name=\"Line\" Architecture=\"windows_x86\"/>",
                    (EnvironmentTargetRootDirectory, "[Program Files]"), (EnvironmentTargetDistributionName, "Line"));
                // Both strategies work over the host's mapper; with the architecture set to
                // 32-bit, RequiredMoves is expected to take [Program Files] to [Program Files
                // (32-bit)].
                var swapper = new ArchitectureSwapper(new Swap64ToAnyStrategy(host.TargetRootDirectoryMapper), new SwapAnyTo64Strategy(host.TargetRootDirectoryMapper))
                {
                    Architecture = PackageArchitecture.Is32Bit
                };

                // Single allows exactly one package in the solution's group.
                host.Plugin.UpdateArchitecture(OptionValues(solution), solution.Group.Distributions.OfType<Package>().Single(), swapper.RequiredMoves);

                Assert.Equal("[Program Files (32-bit)]", OptionValues(solution)[EnvironmentTargetRootDirectory].GetValue());
                Assert.Contains("Environment destination target root directory changed from [Program Files] to [Program Files (32-bit)]", host.Log);
                // The TestStand roots change their bitness suffix too, in both the physical and
                // the staged path.
                Assert.EndsWith("TestStand 2019 (32-bit)", PublicDocumentsRoot(host).PhysicalPath);
                Assert.EndsWith("TestStand 2019 (32-bit)", PublicDocumentsRoot(host).NiPathName);
            }
        }

        [Fact]
        public void UpdateDistributionName_RenamesThePackagesTheOptionsName()
        {
            using (var host = new TestHost())
            {
                var solution = host.WriteSolution("Line.solution", string.Empty, (LabVIEWFilesTargetDistributionName, "tests"), (EnvironmentTargetDistributionName, "Drivers"));

                // The stored "tests" matches the old name "TESTS", so the comparison ignores case,
                // while "Drivers" is a different name and is left alone.
                host.Plugin.UpdateDistributionName(OptionValues(solution), "TESTS", "Station");

                Assert.Equal("Station", OptionValues(solution)[LabVIEWFilesTargetDistributionName].GetValue());
                Assert.Equal("Drivers", OptionValues(solution)[EnvironmentTargetDistributionName].GetValue());
            }
        }
    }
}
