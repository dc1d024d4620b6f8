using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Security;
using Example;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Plugins.TestStand;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the host's part for a test: a machine folder with a TestStand and a LabVIEW install of the stand-ins,
    /// their settings, the plug-in composed by MEF and initialized with the host services of the stand-in.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private bool _pluginDisposed;

        public TestHost(string testStandVersion = "19.0.0.170", string supportVersion = null, string featureToggles = null, bool initialize = true)
        {
            Machine = Path.Combine(Path.GetTempPath(), "tsplugin-" + Guid.NewGuid().ToString("N"));
            TestStandDirectory = Path.Combine(Machine, "Program Files", "National Instruments", "TestStand");
            LabVIEWDirectory = Path.Combine(Machine, "Program Files", "National Instruments", "LabVIEW");
            Write(Path.Combine(TestStandDirectory, "TestStand.xml"),
                "<TestStand Version=\"" + testStandVersion + "\">" +
                "<Folder Kind=\"TestStandPublicDocumentsDir\" Path=\"../../../Users/Public/Documents/National Instruments/TestStand 2019 (64-bit)\"/>" +
                "<Folder Kind=\"ApplicationDataDir\" Path=\"../../../ProgramData/National Instruments/TestStand 2019 (64-bit)\"/></TestStand>");
            if (supportVersion != null)
            {
                Write(Path.Combine(TestStandDirectory, "Components", "Tools", "Deployment Utility", NipbSupportLocator.SupportVersionFileName), supportVersion);
            }

            Write(Path.Combine(LabVIEWDirectory, "LabVIEW.xml"), "<LabVIEW Version=\"19.0f2\" Bitness=\"64\"/>");
            Environment.SetEnvironmentVariable("TESTSTAND_DIR", TestStandDirectory);
            Environment.SetEnvironmentVariable("LABVIEW_DIR", LabVIEWDirectory);
            Environment.SetEnvironmentVariable("NI_FEATURE_TOGGLES", featureToggles);

            Plugin = Program.ComposePlugin(typeof(Plugin).Assembly);
            Logger = new ConsoleLogger(_log);
            TargetRootDirectoryMapper = new TargetRootDirectoryMapper(Machine);
            SolutionProvider = new SolutionProvider(new[] { Plugin }, new SourceRootDirectoryMapper());
            if (initialize)
            {
                Initialize();
            }
        }

        public string Machine { get; }
        public string TestStandDirectory { get; }
        public string LabVIEWDirectory { get; }
        public IPlugin Plugin { get; }
        public ConsoleLogger Logger { get; }
        public TargetRootDirectoryMapper TargetRootDirectoryMapper { get; }
        public SolutionProvider SolutionProvider { get; }
        public FileSystemAccessor FileSystemAccessor { get; } = new FileSystemAccessor();

        /// <summary>What the plug-in logged so far.</summary>
        public string Log => _log.ToString();

        public void Initialize()
        {
            Plugin.Initialize(null, new SourceRootDirectoryMapper(), TargetRootDirectoryMapper, FileSystemAccessor, SolutionProvider, Logger, new PluginManager(Plugin));
            TargetRootDirectoryMapper.Register(Plugin.TargetRootDirectories);
        }

        /// <summary>Writes a file under the machine folder (relative paths) or anywhere (rooted paths).</summary>
        public string Write(string path, string content)
        {
            path = Path.Combine(Machine, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Writes a solution file holding the packages and the TestStand options, the plug-in's defaults with the given
        /// positional entries changed, and loads it as the host does.
        /// </summary>
        public Solution WriteSolution(string path, string packages, params (int Index, string Value)[] options)
        {
            var values = ((IList<IConfigurationOptionValue>)Plugin.SolutionConfigurationOptions.Single().Value.GetValue())
                .Select(v => v.GetValue() is PathContainer pathValue ? pathValue.Path : v.GetValue() is bool flag ? (flag ? "true" : "false") : (string)v.GetValue())
                .ToList();
            foreach (var option in options)
            {
                values[option.Index] = option.Value;
            }

            var optionXml = "<Option Source=\"TestStand Support\" Name=\"TestStand Options\">" + string.Concat(values.Select(v => "<Value>" + SecurityElement.Escape(v) + "</Value>")) + "</Option>";
            return SolutionProvider.Load(Write(path, "<Solution>" + optionXml + packages + "</Solution>"));
        }

        /// <summary>Discovers, stages and post-processes the solution as the example program does; returns the stage.</summary>
        public string Build(Solution solution)
        {
            var stageDirectory = Path.Combine(Machine, "stage");
            Program.DiscoverItems(Plugin, solution);
            Program.Stage(Plugin, TargetRootDirectoryMapper, solution, stageDirectory);
            return stageDirectory;
        }

        /// <summary>Disposes the plug-in once, as the host does when it closes.</summary>
        public void DisposePlugin()
        {
            if (!_pluginDisposed)
            {
                _pluginDisposed = true;
                Plugin.Dispose();
            }
        }

        public void Dispose()
        {
            try
            {
                DisposePlugin();
            }
            catch (ArgumentException)
            {
                // Mono cannot release the engine as a COM object; everything before that has run.
            }

            Environment.SetEnvironmentVariable("NI_FEATURE_TOGGLES", null);
            Directory.Delete(Machine, true);
        }
    }
}
