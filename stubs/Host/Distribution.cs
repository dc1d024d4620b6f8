// Stand-in for the host program's distribution model (NationalInstruments.PackageBuilder.Engine): a group of
// packages, each with the files it installs.
using System.Collections.Generic;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IDistributionGroup
    {
        IEnumerable<IDistribution> Distributions { get; }
    }

    public interface IDistribution
    {
        string Name { get; }
        IEnumerable<IDistributionItem> DistributionItems { get; }
        void AddPluginAddedFile(string absolutePath);
    }

    public interface IPackage : IDistribution
    {
        /// <summary>
        /// E.g. "windows_x64", "windows_x86" or "windows_all".
        /// </summary>
        string Architecture { get; }
        string MaintainerName { get; }
    }

    public interface IDistributionItem
    {
        /// <summary>
        /// Starts with the logical target root: "[Root]\dir\file".
        /// </summary>
        string DestinationRelativePath { get; }
        ISourceItem SourceItem { get; }
        IEnumerable<IConfigurationOption> PluginConfigurationOptions { get; }
    }

    public interface IDistributionFileItem : IDistributionItem
    {
        string SourceAbsolutePath { get; }
        bool ProcessDuringStaging { get; }
        string DestinationRelativePathStagingOverride { set; }
        IDistribution OwnerDistribution { get; }
    }

    public sealed class DistributionGroup : IDistributionGroup
    {
        public List<IDistribution> Distributions { get; } = new List<IDistribution>();

        IEnumerable<IDistribution> IDistributionGroup.Distributions => Distributions;
    }

    public sealed class Package : IPackage
    {
        public Package(string name, string architecture, string maintainerName)
        {
            Name = name;
            Architecture = architecture;
            MaintainerName = maintainerName;
        }

        public string Name { get; set; }
        public string Architecture { get; set; }
        public string MaintainerName { get; }
        public List<IDistributionItem> DistributionItems { get; } = new List<IDistributionItem>();

        /// <summary>
        /// Files a plug-in added during the build (absolute staged paths), in the order added.
        /// </summary>
        public List<string> PluginAddedFiles { get; } = new List<string>();

        IEnumerable<IDistributionItem> IDistribution.DistributionItems => DistributionItems;

        public void AddPluginAddedFile(string absolutePath)
        {
            PluginAddedFiles.Add(absolutePath);
        }
    }

    public sealed class DistributionFileItem : IDistributionFileItem
    {
        public DistributionFileItem(string sourceAbsolutePath, string destinationRelativePath, IDistribution ownerDistribution)
        {
            SourceAbsolutePath = sourceAbsolutePath;
            DestinationRelativePath = destinationRelativePath;
            OwnerDistribution = ownerDistribution;
        }

        public string SourceAbsolutePath { get; }
        public string DestinationRelativePath { get; }
        public IDistribution OwnerDistribution { get; }
        public bool ProcessDuringStaging { get; set; } = true;

        /// <summary>
        /// Set by discovery; null until then.
        /// </summary>
        public ISourceItem SourceItem { get; set; }

        /// <summary>
        /// When set by a plug-in, the host stages the file to this destination instead.
        /// </summary>
        public string DestinationRelativePathStagingOverride { get; set; }

        public List<IConfigurationOption> PluginConfigurationOptions { get; } = new List<IConfigurationOption>();

        IEnumerable<IConfigurationOption> IDistributionItem.PluginConfigurationOptions => PluginConfigurationOptions;
    }
}
