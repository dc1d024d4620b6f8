/*
 * Holds command-line TestStand options: an environment file path and two flags for using that
 * environment in staging and in discovery, each paired with an Override flag.
 */
namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class CliTestStandUserOptions
    {
        public string EnvironmentFilePath { get; set; }
        public bool EnvironmentFilePathOverride { get; set; }

        public bool UseEnvironmentForStaging { get; set; }
        public bool UseEnvironmentForStagingOverride { get; set; }

        public bool UseEnvironmentForDiscovery { get; set; }
        public bool UseEnvironmentForDiscoveryOverride { get; set; }
    }
}
