// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine): the plug-in contract
// (IPlugin and the small types it returns) and the plug-in manager the host keeps.
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IPlugin : IDisposable
    {
        string Name { get; }
        string ProductName { get; }
        IEnumerable<string> FileExtensions { get; }
        IEnumerable<Tuple<string, string>> FileExtensionsThatAreNotDiscoverable { get; }
        IEnumerable<TargetRootDirectory> TargetRootDirectories { get; }
        List<IConfigurationOption> SolutionConfigurationOptions { get; }
        List<IConfigurationOption> DistributionConfigurationOptions { get; }
        List<IConfigurationOption> DistributionItemConfigurationOptions { get; }
        List<IConfigurationOption> SourceItemConfigurationOptions { get; }
        IEnumerable<RootDirectory> SourceRootDirectories { get; }
        IEnumerable<CompanyProduct> DefaultCompanyProductExclusions { get; }
        IEnumerable<string> DefaultPathExclusions { get; }
        IEnumerable<CommandLineParameter> CommandLineParameters { get; }

        void Initialize(IComponentContext context, ISourceRootDirectoryMapper sourceRootDirectoryMapper, ITargetRootDirectoryMapper targetRootDirectoryMapper, IFileSystemAccessor fileSystemAccessor, ISolutionProvider solutionProvider, ILogger logger, IPluginManager pluginManager);
        void BuildPostCopy(IDistributionGroup distributionGroup, string stageDirectoryFullPath, CancellationToken token);
        void BuildPreCopy(IDistributionGroup distributionGroup, CancellationToken token);
        void DiscoverDependencies(string path, ISourceItemCreator sourceItemCreator, CancellationToken token, out ISourceItem sourceItem);
        IEnumerable<IAnalysisRule> GetAnalysisRules();
        IEnumerable<LogEntryPayload> GetBuildSummary();
        IEnumerable<string> GetDefaultProtectedDirectories();
        void PostDiscovery(CancellationToken token);
        void PreDiscovery(CancellationToken token);
        void SolutionConfigurationOptionsChanged(IDialogConfigurationOptionValues dialogOptionValues);
        void UpdateArchitecture(IList<IConfigurationOptionValue> optionValues, IPackage package, IEnumerable<IRequiredTargetMove> requiredMoves);
        void UpdateDistributionName(IList<IConfigurationOptionValue> optionValues, string oldDistributionName, string newDistributionName);
    }

    public enum CommandLineInvocationStage
    {
        BeforeSolution,
        AfterSolution
    }

    /// <summary>
    /// A command-line switch of a plug-in. A prototype ending in '=' takes a value; the host calls
    /// Action with that value (null for a flag).
    /// </summary>
    public class CommandLineParameter
    {
        public string Prototype { get; set; }
        public string Description { get; set; }
        public Action<string> Action { get; set; }
        public CommandLineInvocationStage CommandLineInvocationStage { get; set; }
    }

    public class CompanyProduct
    {
        public CompanyProduct(string company, string product)
        {
            Company = company;
            Product = product;
        }

        public string Company { get; }
        public string Product { get; }
    }

    /// <summary>
    /// One entry of a plug-in's build summary.
    /// </summary>
    public class LogEntryPayload
    {
        public string Text { get; set; }
        public LogDetails Details { get; set; }
    }

    public interface IPluginManager
    {
        IEnumerable<IPlugin> Plugins { get; }
    }

    public sealed class PluginManager : IPluginManager
    {
        private readonly List<IPlugin> _plugins;

        public PluginManager(params IPlugin[] plugins)
        {
            _plugins = new List<IPlugin>(plugins);
        }

        public IEnumerable<IPlugin> Plugins => _plugins;

        public void Add(IPlugin plugin)
        {
            _plugins.Add(plugin);
        }
    }
}
