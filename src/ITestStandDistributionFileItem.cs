using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// A distribution file item as the TestStand plugin stages it: its destination may be moved
    /// under the environment's target root, and it carries the target root it is staged into and
    /// the one it was originally destined for.
    /// </summary>
    public interface ITestStandDistributionFileItem
    {
        /// <summary>The host's item.</summary>
        IDistributionFileItem DistributionItem { get; }

        string SourceAbsolutePath { get; }

        /// <summary>The destination used for staging, which may differ from the host item's.</summary>
        string DestinationRelativePath { get; }

        /// <summary>The NI path name of the target root directory that the item is staged into.</summary>
        string NiPathName { get; }

        /// <summary>The NI path name of the target root directory of the host item's destination.</summary>
        string OriginalNiPathName { get; }

        ISourceItem SourceItem { get; }

        IEnumerable<IConfigurationOption> PluginConfigurationOptions { get; }
    }
}
