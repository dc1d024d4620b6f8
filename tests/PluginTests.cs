/*
 * Covers the plug-in's life cycle on a fresh TestHost per test: initialization, self-description,
 * the build summary and disposal. Initialization is driven by what TestHost writes, the engine
 * version, an optional support version file and the feature-toggle variable, and the tests check
 * both refused versions and the roots published once it succeeds. Disposal is checked for its
 * error and for the plug-in refusing discovery afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.PackageBuilder.Engine;
using Xunit;

namespace Tests
{
    /// <summary>Loading, describing, the build summary and shutting down.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Runs once without toggles and once with SameAppDomain, and expects the same roots either
        /// way.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("SameAppDomain")]
        public void Initialize_StartsTheEngineAndPublishesTheTestStandRoots(string featureToggles)
        {
            using (var host = new TestHost(featureToggles: featureToggles))
            {
                // TestHost gives this folder relative to the install; it is expected resolved to
                // an absolute path under the machine folder.
                var publicDocuments = Path.Combine(host.Machine, "Users", "Public", "Documents", "National Instruments", "TestStand 2019 (64-bit)");
                var targetRoot = host.Plugin.TargetRootDirectories.Single(r => r.LogicalName == "[TestStand Public Documents]");
                Assert.Equal(publicDocuments, targetRoot.PhysicalPath);
                Assert.Equal(Path.Combine("PublicDocuments", "National Instruments", "TestStand 2019 (64-bit)"), targetRoot.NiPathName);
                Assert.Equal(Path.Combine(host.TestStandDirectory, "Bin"), host.Plugin.SourceRootDirectories.Single(r => r.LogicalName == "[TestStand]").PhysicalPath);
                Assert.Contains("TestStand version  19.0.0.170", host.Log);
            }
        }

        [Fact]
        public void Initialize_RefusesATestStandOlderThan2019()
        {
            // With initialize set to false the constructor skips Initialize, so the failure is
            // raised here and can be caught.
            using (var host = new TestHost("17.0.0.90", initialize: false))
            {
                var exception = Assert.ThrowsAny<Exception>(() => host.Initialize());
                // The refusal arrives as the inner exception, and major version 17 is reported as
                // 2017.
                Assert.IsType<PluginFailedException>(exception.InnerException);
                Assert.StartsWith("The minimum supported version of TestStand is 2019. The active version found was 2017.", exception.InnerException.Message);
            }
        }

        /// <summary>
        /// A support version with the engine's major, 19, is accepted, while 20 is refused and
        /// named 2020 against the engine's 2019; the other tests write no support file and still
        /// initialize.
        /// </summary>
        [Theory]
        [InlineData("19.0.0", true)]
        [InlineData("20.0.0", false)]
        public void Initialize_ChecksTheInstalledSupportAgainstTheEngine(string supportVersion, bool accepted)
        {
            using (var host = new TestHost(supportVersion: supportVersion, initialize: false))
            {
                var exception = Record.Exception(() => host.Initialize());
                // Record.Exception gives null when nothing is thrown, so success must match the
                // accepted flag.
                Assert.Equal(accepted, exception == null);
                if (!accepted)
                {
                    Assert.Equal("The installed NI Package Builder Support for TestStand 2020 (64-bit) does not support the active TestStand 2019. Install NI Package Builder Support for TestStand 2019 (64-bit).",
                        Assert.IsType<PluginFailedException>(exception).Message);
                }
            }
        }

        [Fact]
        public void Plugin_DescribesItselfAndItsOptions()
        {
            using (var host = new TestHost())
            {
                var plugin = host.Plugin;
                Assert.Equal("TestStand Support", plugin.Name);
                // The order of the extensions is part of the check.
                Assert.Equal(new[] { ".seq", ".tpj", ".tsw", ".tsenv" }, plugin.FileExtensions);
                // .tpj is the only extension marked as not discoverable, matching DiscoveryTests,
                // where a project file comes back alone.
                Assert.Equal(".tpj", plugin.FileExtensionsThatAreNotDiscoverable.Single().Item1);
                Assert.Empty(plugin.GetDefaultProtectedDirectories());

                var solutionOption = plugin.SolutionConfigurationOptions.Single();
                Assert.Equal("TestStand Options", solutionOption.Definition.Name);
                // The defaults number 25; position 17 is EnvironmentTargetRootDirectory in
                // OptionsTests, and it defaults to the first root of the host's mapper.
                var defaults = ((IList<IConfigurationOptionValue>)solutionOption.Value.GetValue()).Select(v => v.GetValue()).ToList();
                Assert.Equal(25, defaults.Count);
                Assert.Equal("SupportVIs", defaults[4]);
                Assert.Equal(host.TargetRootDirectoryMapper.RootDirectories.First().LogicalName, defaults[17]);

                var itemOption = (ConfigurationOption)plugin.DistributionItemConfigurationOptions.Single();
                // The item option applies to .lvproj paths but not to sequence files.
                Assert.True(itemOption.AppliesTo(Path.Combine(host.Machine, "Tests.lvproj")));
                Assert.False(itemOption.AppliesTo(Path.Combine(host.Machine, "Main.seq")));
            }
        }

        [Fact]
        public void GetBuildSummary_ListsTheTestStandVersion()
        {
            using (var host = new TestHost())
            {
                // Exactly one summary entry; its details give the engine version but no LabVIEW
                // line, although TestHost writes LabVIEW settings.
                var summary = host.Plugin.GetBuildSummary().Single();
                Assert.Equal("NI applications state:", summary.Text);
                Assert.Contains("TestStand version:  19.0.0.170", summary.Details.Render(string.Empty));
                Assert.DoesNotContain("LabVIEW version:", summary.Details.Render(string.Empty));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("SameAppDomain")]
        public void Dispose_ShutsTheEngineDownBeforeReleasingIt(string featureToggles)
        {
            using (var host = new TestHost(featureToggles: featureToggles))
            {
                var sequenceFile = host.Write("Main.seq", "<SequenceFile/>");

                // The two-pass shutdown completes (it waits for the engine's shutdown messages); only the COM release
                // at the end fails, as Mono has no COM.
                Assert.Equal("Value must be a Com object.", Assert.Throws<ArgumentException>(() => host.DisposePlugin()).Message.Split('\n')[0].Trim());
                // Once disposed, the plug-in is expected to throw when asked to discover again.
                Assert.ThrowsAny<Exception>(() => host.Plugin.DiscoverDependencies(sequenceFile, new SourceItemCreator(), default, out _));
            }
        }
    }
}
