/*
 * Wraps a host distribution file item with the staging destination and the two target-root NI path
 * names chosen for it. The source path, source item and configuration options are read from the
 * host item on each access.
 */
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class TestStandDistributionFileItem : ITestStandDistributionFileItem
    {
        public TestStandDistributionFileItem(IDistributionFileItem distributionItem, string destinationRelativePath, string niPathName, string originalNiPathName)
        {
            DistributionItem = distributionItem;
            // Kept apart from the host item's own destination, so staging can use a moved
            // destination without changing the host item.
            DestinationRelativePath = destinationRelativePath;
            NiPathName = niPathName;
            OriginalNiPathName = originalNiPathName;
        }

        public IDistributionFileItem DistributionItem { get; }

        public string SourceAbsolutePath => DistributionItem.SourceAbsolutePath;

        public string DestinationRelativePath { get; }

        public string NiPathName { get; }

        public string OriginalNiPathName { get; }

        public ISourceItem SourceItem => DistributionItem.SourceItem;

        public IEnumerable<IConfigurationOption> PluginConfigurationOptions => DistributionItem.PluginConfigurationOptions;
    }
}
