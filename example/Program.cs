// The start: a console program that does the host program's part and no more. It composes the TestStand plug-in by
// MEF from its assembly, hands it the host services of the stand-in (stubs/Host), applies the plug-in's command-line
// switches and runs one command:
//   Example.exe [switches]                          describe the plug-in, its roots and the build summary
//   Example.exe [switches] discover FILE            print the dependency tree of FILE
//   Example.exe [switches] build SOLUTION STAGEDIR  build the solution's packages into STAGEDIR
// Settings: SystemDrive (the folder standing for C:\), TESTSTAND_DIR, LABVIEW_DIR, NI_FEATURE_TOGGLES (README.md).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Options;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// A failure to load the plug-in ends the run with exit code 1 before any command. A
        /// failure inside the command is printed and also gives 1. The plug-in is disposed after
        /// the command whether it succeeded or threw.
        /// </summary>
        private static int Main(string[] args)
        {
            var logger = new ConsoleLogger();
            IPlugin plugin;
            try
            {
                // The plug-in assembly is looked for beside this program's own assembly rather
                // than in the current directory, so the run does not depend on the working folder.
                var directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                plugin = ComposePlugin(Assembly.LoadFrom(Path.Combine(directory, "NationalInstruments.PackageBuilder.Plugins.TestStand.dll")));
            }
            catch (Exception ex)
            {
                Console.WriteLine("No plug-in could be loaded: " + ex.Message);
                return 1;
            }

            var exitCode = 0;
            try
            {
                // Run returns 2 for a wrong command line and 0 after a command completes; any
                // exception it lets out is reported below instead.
                exitCode = Run(plugin, logger, args);
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
                exitCode = 1;
            }

            // If disposal fails, the failure is only printed, so the exit code of the command
            // stands.
            try
            {
                plugin.Dispose();
            }
            catch (Exception ex)
            {
                Console.Write("Dispose: ");
                ReportFailure(ex);
            }

            return exitCode;
        }

        /// <summary>
        /// Composes from the plug-in assembly's types that load: its WPF dialog cannot load where there is no WPF, as a
        /// tolerant host allows.
        /// </summary>
        public static IPlugin ComposePlugin(Assembly assembly)
        {
            Type[] types;
            try
            {
                // GetTypes throws ReflectionTypeLoadException when some types cannot be loaded.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The exception's Types array holds null in place of each type that failed to
                // load, so dropping the nulls keeps every type that did load.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var container = new CompositionContainer(new TypeCatalog(types));
            // MEF throws here unless exactly one IPlugin export is found among the kept types, so
            // a missing or doubled plug-in shows up as the load failure reported in Main.
            return container.GetExportedValue<IPlugin>();
        }

        private static int Run(IPlugin plugin, ILogger logger, string[] args)
        {
            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            // A set SystemDrive is made a full path ending in a separator; for example "root" run
            // from C:\work becomes C:\work\root\. When it is unset or empty, the root of the
            // current directory, such as C:\, is used instead.
            systemDrive = string.IsNullOrEmpty(systemDrive) ? Path.GetPathRoot(Environment.CurrentDirectory) : Path.GetFullPath(systemDrive + Path.DirectorySeparatorChar);
            var targetRootDirectoryMapper = new TargetRootDirectoryMapper(systemDrive);
            var sourceRootDirectoryMapper = new SourceRootDirectoryMapper();
            var solutionProvider = new SolutionProvider(new[] { plugin }, sourceRootDirectoryMapper);

            plugin.Initialize(null, sourceRootDirectoryMapper, targetRootDirectoryMapper, new FileSystemAccessor(), solutionProvider, logger, new PluginManager(plugin));
            // The mapper is given the plug-in's target roots only after Initialize has run; the
            // build command later maps stage paths through it.
            targetRootDirectoryMapper.Register(plugin.TargetRootDirectories);

            var options = GetSwitches(plugin);
            // Parse runs the action of each switch it recognizes and returns the words it did not
            // consume. The switches therefore take effect before a solution is created or loaded.
            // An unknown switch stays among the returned words and leads to the usage text.
            var command = options.Parse(args);
            // A bare run describes the plug-in, discover needs exactly one word after it, and
            // build needs exactly two. Any other shape, such as "build app.sln" alone, prints the
            // usage text and returns 2 without a build summary.
            switch (command.FirstOrDefault())
            {
                case null:
                    // A newly created solution supplies the solution options the plug-in is given
                    // before it describes itself or discovers.
                    ApplySolutionOptions(plugin, solutionProvider.CreateNew());
                    Describe(plugin);
                    break;
                case "discover" when command.Count == 2:
                    ApplySolutionOptions(plugin, solutionProvider.CreateNew());
                    Discover(plugin, Path.GetFullPath(command[1]));
                    break;
                case "build" when command.Count == 3:
                    // Build loads the named solution and applies its options inside DiscoverItems,
                    // so they are not applied here.
                    Build(plugin, targetRootDirectoryMapper, solutionProvider.Load(Path.GetFullPath(command[1])), Path.GetFullPath(command[2]));
                    break;
                default:
                    Console.WriteLine("Usage: Example.exe [switches] [discover FILE | build SOLUTION STAGEDIR]");
                    options.WriteOptionDescriptions(Console.Out);
                    return 2;
            }

            // The build summary is printed after every command that completes, including describe
            // and discover.
            PrintBuildSummary(plugin);
            return 0;
        }

        /// <summary>The plug-in's switches that run before the solution is read; parsing runs them.</summary>
        public static OptionSet GetSwitches(IPlugin plugin)
        {
            var options = new OptionSet();
            // Only BeforeSolution parameters become switches; the plug-in's parameters of other
            // stages are never accepted on this command line.
            foreach (var parameter in plugin.CommandLineParameters.Where(p => p.CommandLineInvocationStage == CommandLineInvocationStage.BeforeSolution))
            {
                options.Add(parameter.Prototype, parameter.Description, parameter.Action);
            }

            return options;
        }

        /// <summary>As the host does when it loads a solution.</summary>
        public static void ApplySolutionOptions(IPlugin plugin, ISolution solution)
        {
            // Only values that are IDialogConfigurationOptionValues reach the plug-in; solution
            // options of any other kind are skipped.
            foreach (var option in solution.PluginConfigurationOptions.Select(o => o.Value).OfType<IDialogConfigurationOptionValues>())
            {
                plugin.SolutionConfigurationOptionsChanged(option);
            }
        }

        private static void Describe(IPlugin plugin)
        {
            Console.WriteLine("Plug-in: " + plugin.Name + " (product " + plugin.ProductName + ")");
            Console.WriteLine("File extensions: " + string.Join(" ", plugin.FileExtensions));
            foreach (var refused in plugin.FileExtensionsThatAreNotDiscoverable)
            {
                Console.WriteLine("Not discoverable: " + refused.Item1 + ": " + refused.Item2);
            }

            Console.WriteLine("Excluded products: " + string.Join(", ", plugin.DefaultCompanyProductExclusions.Select(e => e.Company + " " + e.Product)));
            Console.WriteLine("Excluded paths: " + string.Join(", ", plugin.DefaultPathExclusions));
            Console.WriteLine("Protected directories: " + string.Join(", ", plugin.GetDefaultProtectedDirectories()));
            PrintOptions("Solution option", plugin.SolutionConfigurationOptions);
            PrintOptions("Package option", plugin.DistributionConfigurationOptions);
            PrintOptions("Item option", plugin.DistributionItemConfigurationOptions);
            PrintOptions("Source item option", plugin.SourceItemConfigurationOptions);
            PrintRoots(plugin);
        }

        private static void PrintOptions(string kind, IEnumerable<IConfigurationOption> options)
        {
            foreach (var option in options)
            {
                var value = option.Value.GetValue();
                // A value that is itself a list of option values prints as its members joined by
                // commas, each formatted like a single value.
                var text = value is IEnumerable<IConfigurationOptionValue> values
                    ? string.Join(", ", values.Select(v => FormatValue(v.GetValue())))
                    : FormatValue(value);
                Console.WriteLine(kind + ": \"" + option.Definition.Name + "\" (" + option.Definition.Source + ") = " + text);
            }
        }

        private static string FormatValue(object value)
        {
            // A path prints as its quoted absolute path, a string in quotes, and anything else by
            // ToString. Null yields null, which shows as nothing once concatenated into the line.
            return value is PathContainer path ? "path \"" + path.AbsolutePath + "\"" : value is string ? "\"" + value + "\"" : value?.ToString();
        }

        private static void PrintRoots(IPlugin plugin)
        {
            foreach (var root in plugin.TargetRootDirectories)
            {
                Console.WriteLine("Target root " + root.LogicalName + ": " + root.PhysicalPath + " (staged to " + root.NiPathName + ")");
            }

            foreach (var root in plugin.SourceRootDirectories)
            {
                Console.WriteLine("Source root " + root.LogicalName + ": " + root.PhysicalPath);
            }
        }

        private static void Discover(IPlugin plugin, string path)
        {
            // A single file is discovered inside the same PreDiscovery and PostDiscovery pair that
            // DiscoverItems wraps around a whole solution.
            plugin.PreDiscovery(CancellationToken.None);
            plugin.DiscoverDependencies(path, new SourceItemCreator(), CancellationToken.None, out var sourceItem);
            plugin.PostDiscovery(CancellationToken.None);
            PrintRoots(plugin);
            // A null source item is the plug-in's way of declining this file, so only the roots
            // have been printed.
            if (sourceItem == null)
            {
                Console.WriteLine("The plug-in does not discover dependencies of " + path);
                return;
            }

            PrintSourceItem(sourceItem, string.Empty, new HashSet<ISourceItem>());
        }

        private static void PrintSourceItem(ISourceItem item, string indent, ISet<ISourceItem> printed)
        {
            // The line is printed before the visited check. An item reached a second time appears
            // again at that place, but its dependents are listed only once, which also keeps
            // cycles from recursing without end.
            Console.WriteLine(indent + item.AbsolutePath + (item.PluginWillStage ? "  (staged by the plug-in)" : string.Empty));
            if (!printed.Add(item))
            {
                return;
            }

            PrintTransientDependencies(item.TransientDependencies, indent + "    ");
            foreach (var dependent in item.DependentItems)
            {
                PrintSourceItem(dependent, indent + "    ", printed);
            }
        }

        private static void PrintTransientDependencies(IEnumerable<ITransientDependency> dependencies, string indent)
        {
            foreach (var dependency in dependencies)
            {
                // Each line ends with the dependency's type and ", missing" when the file is not
                // on disk, for example "~ lib.dll (Type, missing)". Nested dependencies are
                // indented four more spaces.
                Console.WriteLine(indent + "~ " + dependency.SourcePath + " (" + dependency.TransientDependencyType + (dependency.ExistsOnDisk ? ")" : ", missing)"));
                PrintTransientDependencies(dependency.TransientDependencies, indent + "    ");
            }
        }

        /// <summary>The host's order: discovery of each item, analysis rules, pre-copy, copy, post-copy.</summary>
        private static void Build(IPlugin plugin, TargetRootDirectoryMapper targetRootDirectoryMapper, Solution solution, string stageDirectory)
        {
            // Discovery has to come first, because Stage reads SourceItem.PluginWillStage of each
            // file item and DiscoverItems is where SourceItem is set.
            DiscoverItems(plugin, solution);
            // Only rules over the whole distribution group run. A rule whose result is not an
            // AnalysisReport prints nothing.
            foreach (var rule in plugin.GetAnalysisRules().OfType<IAnalysisRule<IDistributionGroup>>())
            {
                if (rule.Execute(solution.Group, CancellationToken.None) is AnalysisReport report)
                {
                    Console.WriteLine("Analysis (" + rule.GetType().Name + "): " + report.MessageMetadata.Message);
                    if (report.Details != null)
                    {
                        Console.WriteLine(report.Details.Render("    "));
                    }
                }
            }

            Stage(plugin, targetRootDirectoryMapper, solution, stageDirectory);
            // The listing comes after staging. Each file item shows its staging override
            // destination when one is set and otherwise its plain destination.
            foreach (var package in solution.Group.Distributions.OfType<Package>())
            {
                Console.WriteLine("Package " + package.Name + " (" + package.Architecture + "):");
                foreach (var item in package.DistributionItems.OfType<DistributionFileItem>())
                {
                    Console.WriteLine("    " + (item.DestinationRelativePathStagingOverride ?? item.DestinationRelativePath) + "  <-  " + item.SourceAbsolutePath);
                }

                foreach (var file in package.PluginAddedFiles)
                {
                    Console.WriteLine("    " + file + "  (added by the plug-in)");
                }
            }
        }

        /// <summary>Applies the solution's options and discovers the source item of each of its items.</summary>
        public static void DiscoverItems(IPlugin plugin, Solution solution)
        {
            ApplySolutionOptions(plugin, solution);
            // One creator is shared by the discovery of every item and by the fallback references
            // made below.
            var sourceItemCreator = new SourceItemCreator();
            plugin.PreDiscovery(CancellationToken.None);
            foreach (var item in solution.Group.Distributions.SelectMany(d => d.DistributionItems).OfType<DistributionFileItem>())
            {
                plugin.DiscoverDependencies(item.SourceAbsolutePath, sourceItemCreator, CancellationToken.None, out var sourceItem);
                // When the plug-in returns no source item, a reference for the path is created
                // with false as the second argument. That gives Stage a source item to read for
                // items the plug-in does not discover.
                item.SourceItem = sourceItem ?? sourceItemCreator.GetOrCreateItemReference(item.SourceAbsolutePath, false);
            }

            plugin.PostDiscovery(CancellationToken.None);
        }

        /// <summary>Pre-copy, the copy of the items the plug-in does not stage itself, and post-copy.</summary>
        public static void Stage(IPlugin plugin, TargetRootDirectoryMapper targetRootDirectoryMapper, Solution solution, string stageDirectory)
        {
            plugin.BuildPreCopy(solution.Group, CancellationToken.None);
            // Items the plug-in stages itself are left to the pre-copy and post-copy calls. Each
            // other item is copied to its mapped stage path after its folder is created, and the
            // copy overwrites an existing file.
            foreach (var item in solution.Group.Distributions.SelectMany(d => d.DistributionItems).OfType<DistributionFileItem>().Where(i => !i.SourceItem.PluginWillStage))
            {
                var stagedPath = targetRootDirectoryMapper.GetTargetStagePath(stageDirectory, item.DestinationRelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
                File.Copy(item.SourceAbsolutePath, stagedPath, true);
            }

            // Post-copy runs only after every copy above has finished and is given the stage
            // directory to work in.
            plugin.BuildPostCopy(solution.Group, stageDirectory, CancellationToken.None);
        }

        private static void PrintBuildSummary(IPlugin plugin)
        {
            foreach (var entry in plugin.GetBuildSummary())
            {
                Console.WriteLine(entry.Text);
                // Details are rendered with a four-space indent under each entry's text.
                Console.WriteLine(entry.Details.Render("    "));
            }
        }

        private static void ReportFailure(Exception ex)
        {
            Console.WriteLine("The plug-in failed: " + ex.GetType().Name + ": " + ex.Message);
            // The whole inner-exception chain is printed, one indented line for each level.
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                Console.WriteLine("    " + inner.GetType().Name + ": " + inner.Message);
            }
        }
    }
}
