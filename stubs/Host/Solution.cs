// Stand-in for the host program's solution service (NationalInstruments.PackageBuilder.Engine): a solution
// (plug-in options and one group of packages) read from and written to a small XML file of this stand-in.
//
// Solution file format:
//   <Solution>
//     <Option Source="PLUG-IN NAME" Name="OPTION NAME">          a plug-in's solution option
//       <Value>false</Value> ...                                  a list option: one <Value> per entry, in order;
//     </Option>                                                   missing trailing entries keep the plug-in's defaults
//     <Package Name="Tests" Architecture="windows_x64" Maintainer="ACME">
//       <Item Source="Tests/Main.seq" Destination="[Root]\Tests\Main.seq">
//         <Option Source="PLUG-IN NAME" Name="OPTION NAME">true</Option>    an item option (optional)
//       </Item>
//     </Package>
//   </Solution>
// A single-value option holds its value as text: "true"/"false" (any case) for a bool, the text for a
// string, the path for a path (relative paths are relative to the solution file). Item Source paths are
// relative to the solution file's folder, or absolute. Options missing from the file keep the defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface ISolution
    {
        string FilePath { get; }
        IEnumerable<IConfigurationOption> PluginConfigurationOptions { get; }
        IEnumerable<IDistributionGroup> DistributionGroups { get; }
    }

    public sealed class Solution : ISolution
    {
        public Solution(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Null for a solution that has no file yet.
        /// </summary>
        public string FilePath { get; }
        public List<IConfigurationOption> PluginConfigurationOptions { get; } = new List<IConfigurationOption>();
        public DistributionGroup Group { get; } = new DistributionGroup();
        public IEnumerable<IDistributionGroup> DistributionGroups => new[] { Group };

        IEnumerable<IConfigurationOption> ISolution.PluginConfigurationOptions => PluginConfigurationOptions;
    }

    public sealed class SolutionLoadResult
    {
        public SolutionLoadResult(string failureMessage = null)
        {
            FailureMessage = failureMessage;
        }

        public string FailureMessage { get; }

        public bool ToBoolean()
        {
            return FailureMessage == null;
        }
    }

    public interface ISolutionProvider
    {
        ISolution Solution { get; }
        bool TrySaveSolution(out string solutionFilePath, out string errorMessage);
        Task<SolutionLoadResult> TryLoadSolutionAsync(string solutionFilePath);
    }

    /// <summary>
    /// Gives each solution its own copies of the plug-ins' options, so a solution's values never
    /// change a plug-in's defaults.
    /// </summary>
    public sealed class SolutionProvider : ISolutionProvider
    {
        private readonly List<IPlugin> _plugins;
        private readonly ISourceRootDirectoryMapper _sourceRootDirectoryMapper;

        public SolutionProvider(IEnumerable<IPlugin> plugins, ISourceRootDirectoryMapper sourceRootDirectoryMapper)
        {
            _plugins = plugins.ToList();
            _sourceRootDirectoryMapper = sourceRootDirectoryMapper;
        }

        /// <summary>
        /// The current solution; null until CreateNew or Load.
        /// </summary>
        public Solution Solution { get; private set; }

        ISolution ISolutionProvider.Solution => Solution;

        /// <summary>
        /// A solution without packages and file, holding the plug-ins' default option values; it becomes current.
        /// </summary>
        public Solution CreateNew()
        {
            var solution = new Solution(null);
            solution.PluginConfigurationOptions.AddRange(_plugins.SelectMany(p => p.SolutionConfigurationOptions).Select(o => CopyOption(o, null)));
            return Solution = solution;
        }

        /// <summary>
        /// Reads a solution file (the plug-ins must be initialized); it becomes current.
        /// </summary>
        public Solution Load(string path)
        {
            var filePath = Path.GetFullPath(path.NormalizePathSeparators());
            var root = XDocument.Load(filePath).Root;
            if (root.Name != "Solution")
            {
                throw new InvalidDataException(filePath + " is not a solution file.");
            }

            var solution = new Solution(filePath);
            solution.PluginConfigurationOptions.AddRange(_plugins.SelectMany(p => p.SolutionConfigurationOptions).Select(o => CopyOption(o, FindOption(root, o))));
            foreach (var packageElement in root.Elements("Package"))
            {
                var package = new Package(Required(packageElement, "Name"), (string)packageElement.Attribute("Architecture"), (string)packageElement.Attribute("Maintainer"));
                foreach (var itemElement in packageElement.Elements("Item"))
                {
                    var source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(filePath), Required(itemElement, "Source").NormalizePathSeparators()));
                    var item = new DistributionFileItem(source, Required(itemElement, "Destination"), package);
                    item.PluginConfigurationOptions.AddRange(_plugins.SelectMany(p => p.DistributionItemConfigurationOptions)
                        .Where(o => o.AppliesTo(source))
                        .Select(o => CopyOption(o, FindOption(itemElement, o))));
                    package.DistributionItems.Add(item);
                }

                solution.Group.Distributions.Add(package);
            }

            return Solution = solution;
        }

        public bool TrySaveSolution(out string solutionFilePath, out string errorMessage)
        {
            solutionFilePath = Solution?.FilePath;
            errorMessage = null;
            if (solutionFilePath == null)
            {
                errorMessage = "The solution has no file to save to.";
                return false;
            }

            try
            {
                ToXml(Solution).Save(solutionFilePath);
                return true;
            }
            catch (Exception ex) when (ExceptionFilter.IO(ex))
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public Task<SolutionLoadResult> TryLoadSolutionAsync(string solutionFilePath)
        {
            try
            {
                Load(solutionFilePath);
                return Task.FromResult(new SolutionLoadResult());
            }
            catch (Exception ex) when (ExceptionFilter.IO(ex) || ex is XmlException || ex is InvalidDataException || ex is FormatException)
            {
                return Task.FromResult(new SolutionLoadResult(ex.Message));
            }
        }

        private static XElement FindOption(XElement parent, IConfigurationOption option)
        {
            return parent.Elements("Option").FirstOrDefault(e =>
                (string)e.Attribute("Source") == option.Definition.Source && (string)e.Attribute("Name") == option.Definition.Name);
        }

        private static string Required(XElement element, string attribute)
        {
            return (string)element.Attribute(attribute)
                ?? throw new InvalidDataException("<" + element.Name + "> needs the attribute " + attribute + ".");
        }

        // A copy of a plug-in's option holding the value in element, or the option's own value when element is null.
        private IConfigurationOption CopyOption(IConfigurationOption option, XElement element)
        {
            IConfigurationOptionValue value;
            if (option.Value is DialogConfigurationOptionValues list)
            {
                var texts = element?.Elements("Value").Select(e => e.Value).ToList() ?? new List<string>();
                var values = list.Values.Select((v, i) => CopyValue(v, i < texts.Count ? texts[i] : null)).ToList();
                value = new DialogConfigurationOptionValues(values, list.ShowDialog);
            }
            else
            {
                value = CopyValue(option.Value, element?.Value);
            }

            return new ConfigurationOption(option.Definition, value, option.AppliesTo);
        }

        // A value of the template's type: parsed from text, or the template's value when text is null.
        private IConfigurationOptionValue CopyValue(IConfigurationOptionValue template, string text)
        {
            switch (template)
            {
                case BooleanConfigurationOptionValue _:
                    return new BooleanConfigurationOptionValue(text == null ? (bool)template.GetValue() : bool.Parse(text));
                case PathConfigurationOptionValue _:
                    var pathValue = new PathConfigurationOptionValue(string.Empty, string.Empty);
                    pathValue.SetValue(new PathContainer(this, _sourceRootDirectoryMapper, text ?? ((PathContainer)template.GetValue()).Path));
                    return pathValue;
                default:
                    return new StringConfigurationOptionValue(text ?? (string)template.GetValue());
            }
        }

        private static XDocument ToXml(Solution solution)
        {
            var directory = Path.GetDirectoryName(solution.FilePath);
            return new XDocument(new XElement("Solution",
                solution.PluginConfigurationOptions.Select(OptionToXml),
                solution.Group.Distributions.OfType<Package>().Select(package => new XElement("Package",
                    new XAttribute("Name", package.Name),
                    new XAttribute("Architecture", package.Architecture ?? string.Empty),
                    new XAttribute("Maintainer", package.MaintainerName ?? string.Empty),
                    package.DistributionItems.OfType<IDistributionFileItem>().Select(item => new XElement("Item",
                        new XAttribute("Source", directory.MakeRelativePathTo(item.SourceAbsolutePath)),
                        new XAttribute("Destination", item.DestinationRelativePath),
                        item.PluginConfigurationOptions.Select(OptionToXml)))))));
        }

        private static XElement OptionToXml(IConfigurationOption option)
        {
            var content = option.Value is IDialogConfigurationOptionValues list
                ? list.Values.Select(v => new XElement("Value", ValueText(v)))
                : (object)ValueText(option.Value);
            return new XElement("Option",
                new XAttribute("Source", option.Definition.Source),
                new XAttribute("Name", option.Definition.Name),
                content);
        }

        private static string ValueText(IConfigurationOptionValue value)
        {
            switch (value.GetValue())
            {
                case bool flag:
                    return flag ? "true" : "false";
                case PathContainer path:
                    return path.Path;
                default:
                    return (string)value.GetValue();
            }
        }
    }
}
