/*
 * Exposes TestStand support to the package builder as a MEF-exported IPlugin and hands nearly all
 * TestStand work to a TestStand object created in Initialize. Initialize must run before any
 * member that reads _testStand, the option lists or the target root mapper. Plugin settings are
 * kept as a positional list of 25 option values, and private helpers convert between that list and
 * a TestStandUserOptions in one fixed index order. Build, analysis and option-change entry points
 * read the list, let TestStand apply command-line overrides through a ref parameter, and then pass
 * the options on.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using LogDetails = NationalInstruments.PackageBuilder.Engine.LogDetails;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
	[Export(typeof(IPlugin))]
	public class Plugin : IPlugin
	{
		/// <summary>
		/// Company and product pairs that are excluded by default, returned as-is by
		/// DefaultCompanyProductExclusions.
		/// </summary>
		private static readonly IEnumerable<CompanyProduct> _defaultCompanyProductExclusions = new CompanyProduct[]
		{
			new CompanyProduct("National Instruments", "TestStand"),
			new CompanyProduct("National Instruments", "LabWindows.CVI"),
		};

		/// <summary>
		/// In these regular C# literals each "\\\\" becomes two backslash characters; read as a
		/// regular expression, that matches one literal backslash, and the trailing .* matches the
		/// rest of the path.
		/// </summary>
		private static readonly IEnumerable<string> _defaultPathExclusions = new string[]
		{
			"[TestStand Cfg]\\\\SeqEdit\\\\.*",
			"[TestStand Public]\\\\Components\\\\Tools\\\\Deployment Utility\\\\.*"
		};

		/// <summary>
		/// Null until Initialize runs, so the properties and methods that use it throw
		/// NullReferenceException if called earlier.
		/// </summary>
		private TestStand _testStand;
		private ISolutionProvider _solutionProvider;
		private ITargetRootDirectoryMapper _targetRootDirectoryMapper;
		/// <summary>
		/// Makes a second Dispose call return at once.
		/// </summary>
		private bool _disposed;

		#region IPlugin Implementation

		public Plugin()
		{
		}

		public string Name
		{
			get { return "TestStand Support"; }
		}

		public string ProductName
		{
			get { return "TestStand"; }
		}

		public IEnumerable<string> FileExtensions
		{
			get { return TestStandConstants.FileExtensions; }
		}

		public IEnumerable<Tuple<string, string>> FileExtensionsThatAreNotDiscoverable
		{
			get { return TestStandConstants.TsFileExtensionsThatAreNotDiscoverable; }
		}

		public IEnumerable<TargetRootDirectory> TargetRootDirectories
		{
			get { return _testStand.TargetRootDirectories; }
		}

		/// <summary>
		/// These four lists stay null until Initialize calls InitializeConfigurationOptions.
		/// </summary>
		public List<IConfigurationOption> SolutionConfigurationOptions { get; private set; }
		public List<IConfigurationOption> DistributionConfigurationOptions { get; private set; }
		public List<IConfigurationOption> DistributionItemConfigurationOptions { get; private set; }
		public List<IConfigurationOption> SourceItemConfigurationOptions { get; private set; }

		public IEnumerable<RootDirectory> SourceRootDirectories
		{
			get { return _testStand.SourceRootDirectories; }
		}

		public IEnumerable<CompanyProduct> DefaultCompanyProductExclusions
		{
			get { return _defaultCompanyProductExclusions; }
		}

		public IEnumerable<string> DefaultPathExclusions
		{
			get { return _defaultPathExclusions; }
		}

		/// <summary>
		/// An iterator, so every enumeration builds new parameter objects. All five run at the
		/// BeforeSolution stage. Only the path prototype ends in "=" and only its action uses its
		/// argument; the four flag actions ignore the string they receive.
		/// </summary>
		public IEnumerable<CommandLineParameter> CommandLineParameters
		{
			get
			{
				yield return new CommandLineParameter()
				{
					Prototype = "teststand-env-path=",
					Description = "TestStand environment file path",
					Action = SetTestStandEnvironmentPath,
					CommandLineInvocationStage = CommandLineInvocationStage.BeforeSolution
				};

				yield return new CommandLineParameter()
				{
					Prototype = "teststand-env-use-for-discovery",
					Description = "Use the TestStand environment file for discovery",
					Action = UseTestStandEnvironmentForDiscovery,
					CommandLineInvocationStage = CommandLineInvocationStage.BeforeSolution
				};

				yield return new CommandLineParameter()
				{
					Prototype = "teststand-env-do-not-use-for-discovery",
					Description = "Do not use the TestStand environment file for discovery",
					Action = DoNotUseTestStandEnvironmentForDiscovery,
					CommandLineInvocationStage = CommandLineInvocationStage.BeforeSolution
				};

				yield return new CommandLineParameter()
				{
					Prototype = "teststand-env-use-for-staging",
					Description = "Use the TestStand environment file for staging",
					Action = UseTestStandEnvironmentForStaging,
					CommandLineInvocationStage = CommandLineInvocationStage.BeforeSolution
				};

				yield return new CommandLineParameter()
				{
					Prototype = "teststand-env-do-not-use-for-staging",
					Description = "Do not use the TestStand environment file for staging",
					Action = DoNotUseTestStandEnvironmentForStaging,
					CommandLineInvocationStage = CommandLineInvocationStage.BeforeSolution
				};
			}
		}

		/// <summary>
		/// The order matters: _targetRootDirectoryMapper must be assigned before
		/// InitializeConfigurationOptions, because building the default value list reads its first
		/// root directory.
		/// </summary>
		public void Initialize(IComponentContext context, ISourceRootDirectoryMapper sourceRootDirectoryMapper, ITargetRootDirectoryMapper targetRootDirectoryMapper, IFileSystemAccessor fileSystemAccessor, ISolutionProvider solutionProvider, ILogger logger, IPluginManager pluginManager)
		{
			_testStand = new TestStand(sourceRootDirectoryMapper, targetRootDirectoryMapper, fileSystemAccessor, solutionProvider, logger, pluginManager);
			_testStand.Initialize();
			_solutionProvider = solutionProvider;
			_targetRootDirectoryMapper = targetRootDirectoryMapper;
			InitializeConfigurationOptions();
		}

		/// <summary>
		/// Cancellation is checked before any options are read. The options come from the
		/// solution's dialog value list after TestStand applies command-line overrides.
		/// </summary>
		public void BuildPostCopy(IDistributionGroup distributionGroup, string stageDirectoryFullPath, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			TestStandUserOptions userOptions = GetTestStandUserOptions();
			_testStand.BuildPostCopy(distributionGroup, stageDirectoryFullPath, userOptions, token);
		}

		/// <summary>
		/// Only observes cancellation; no TestStand work happens before the copy.
		/// </summary>
		public void BuildPreCopy(IDistributionGroup distributionGroup, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
		}

		public void DiscoverDependencies(string path, ISourceItemCreator sourceItemCreator, CancellationToken token, out ISourceItem sourceItem)
		{
			_testStand.DiscoverDependencies(path, sourceItemCreator, token, out sourceItem);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The returned options are discarded, but the call still reads the solution and runs the
		/// command-line override step. It throws ArgumentException when the solution has no dialog
		/// option value list.
		/// </summary>
		public IEnumerable<IAnalysisRule> GetAnalysisRules()
		{
			GetTestStandUserOptions();
			return _testStand.AnalysisRules;
		}

		/// <summary>
		/// An iterator that yields one payload, so the server details are fetched only when the
		/// caller enumerates the result.
		/// </summary>
		public IEnumerable<LogEntryPayload> GetBuildSummary()
		{
			IEnumerable<string[]> tsServerDetails = _testStand.GetTestStandServerDetails();

			var tsBuildSummary = new LogEntryPayload()
			{
				Text = "NI applications state:",
				Details = LogDetails.CreateTable(tsServerDetails, false)
			};
			yield return tsBuildSummary;
		}

		/// <summary>
		/// The string argument is ignored; the signature exists only to fit the
		/// CommandLineParameter action.
		/// </summary>
		void DoNotUseTestStandEnvironmentForDiscovery(string unused)
		{
			_testStand.SetUseTestStandEnvironmentForDiscovery(false);
		}

		void UseTestStandEnvironmentForDiscovery(string unused)
		{
			_testStand.SetUseTestStandEnvironmentForDiscovery(true);
		}

		void DoNotUseTestStandEnvironmentForStaging(string unused)
		{
			_testStand.SetUseTestStandEnvironmentForStaging(false);
		}

		void UseTestStandEnvironmentForStaging(string unused)
		{
			_testStand.SetUseTestStandEnvironmentForStaging(true);
		}		

		void SetTestStandEnvironmentPath(string path)
		{
			_testStand.SetTestStandEnvironmentPath(path);
		}

		public IEnumerable<string> GetDefaultProtectedDirectories()
		{
			return Enumerable.Empty<string>();
		}

		public void PostDiscovery(CancellationToken token)
		{
		}

		public void PreDiscovery(CancellationToken token)
		{
		}

		/// <summary>
		/// The options pass by ref through CommandLineOverride, so TestStand can change them from
		/// command-line settings before PluginOptionsChanged sees them.
		/// </summary>
		public void SolutionConfigurationOptionsChanged(IDialogConfigurationOptionValues dialogOptionValues)
		{
			TestStandUserOptions updatedUserOptions = GetTestStandUserOptionsFromConfigurationOptionValueList(dialogOptionValues.Values);
			_testStand.CommandLineOverride(ref updatedUserOptions);
			_testStand.PluginOptionsChanged(updatedUserOptions);
		}

		/// <summary>
		/// Round trip: the list becomes options, TestStand may change them by ref, and the result
		/// is written back into the same list, so the caller sees the update in place.
		/// </summary>
		public void UpdateArchitecture(IList<IConfigurationOptionValue> optionValues, IPackage package, IEnumerable<IRequiredTargetMove> requiredMoves)
		{
			TestStandUserOptions tsUserOptions = GetTestStandUserOptionsFromConfigurationOptionValueList(optionValues);
			_testStand.UpdateArchitecture(ref tsUserOptions, package, requiredMoves);
			UpdateConfigurationOptionValueListFromTestStandUserOptions(optionValues, tsUserOptions);
		}

		/// <summary>
		/// Same round trip as UpdateArchitecture: list to options, by-ref update inside TestStand,
		/// then written back into the caller's list.
		/// </summary>
		public void UpdateDistributionName(IList<IConfigurationOptionValue> optionValues, string oldDistributionName, string newDistributionName)
		{
			TestStandUserOptions tsUserOptions = GetTestStandUserOptionsFromConfigurationOptionValueList(optionValues);
			_testStand.UpdateDistributionName(ref tsUserOptions, oldDistributionName, newDistributionName);
			UpdateConfigurationOptionValueListFromTestStandUserOptions(optionValues, tsUserOptions);
		}

		/// <summary>
		/// Standard dispose pattern; _testStand is released only when disposing is true. The
		/// null-conditional call covers disposal before Initialize. _disposed is set in both cases.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				_testStand?.Dispose();
			}

			_disposed = true;
		}
		#endregion

		#region Private Helper Methods

		/// <summary>
		/// Combines three steps: read the solution's value list, convert it by position, then let
		/// TestStand apply command-line overrides. A missing list surfaces as ArgumentException
		/// from the converter.
		/// </summary>
		TestStandUserOptions GetTestStandUserOptions()
		{
			var configurationOptions = GetConfigurationOptionValueListFromSolution();
			var tsUserOptions = GetTestStandUserOptionsFromConfigurationOptionValueList(configurationOptions);
			_testStand.CommandLineOverride(ref tsUserOptions);

			return tsUserOptions;
		}

		IList<IConfigurationOptionValue> GetConfigurationOptionValueListFromSolution()
		{
			// Takes the first plugin option whose value is an IDialogConfigurationOptionValues,
			// whichever plugin contributed it. The result is null if there is none or if its value
			// is not an IList of option values.
			return _solutionProvider.Solution.PluginConfigurationOptions.FirstOrDefault(o => o.Value is IDialogConfigurationOptionValues)?.Value.GetValue() as IList<IConfigurationOptionValue>;
		}

		/// <summary>
		/// Builds one solution-level dialog option with the 25-entry default list and the dialog
		/// callback, and one distribution-item boolean (default false) filtered by
		/// TestStand.AppliesToDistributionItem. The other two lists are empty but not null.
		/// </summary>
		void InitializeConfigurationOptions()
		{
			SolutionConfigurationOptions = new List<IConfigurationOption>()
			{
				new ConfigurationOption(new ConfigurationOptionDefinition("TestStand Options", "TestStand Support"),
					new DialogConfigurationOptionValues(GetDefaultTestStandUserOptionValueList(), ShowOptionsDialogAsync))
			};

			DistributionConfigurationOptions = new List<IConfigurationOption>();

			DistributionItemConfigurationOptions = new List<IConfigurationOption>()
			{
				new ConfigurationOption(new ConfigurationOptionDefinition("Include all files in LabVIEW project", "TestStand Support"), new BooleanConfigurationOptionValue(false), TestStand.AppliesToDistributionItem)
			};

			SourceItemConfigurationOptions = new List<IConfigurationOption>();
		}

		/// <summary>
		/// The model must be an ISolution, or the cast throws; the first distribution group, or
		/// null, goes to the dialog. Values are written back even when the dialog is not completed,
		/// but saving, reloading and the change notification happen only when it is. After
		/// ConfigureAwait(false), PluginOptionsChanged may run off the caller's context.
		/// </summary>
		private async Task ShowOptionsDialogAsync(IList<IConfigurationOptionValue> values, object model)
		{
			TestStandUserOptions tsUserOptions = GetTestStandUserOptionsFromConfigurationOptionValueList(values);
			var (options, completed) = _testStand.ShowOptionsDialog(tsUserOptions, ((ISolution)model).DistributionGroups.FirstOrDefault());
			UpdateConfigurationOptionValueListFromTestStandUserOptions(values, options);
			if (completed)
			{
				await _testStand.SaveAndReloadSolutionAsync().ConfigureAwait(false);
				_testStand.PluginOptionsChanged(options);
			}
		}

		/// <summary>
		/// The positions here must match both converters exactly. Zero-based, index 4 "SupportVIs"
		/// becomes SupportVIsRelativePath, indexes 10 and 11 (true) become the two project-library
		/// options, index 14 is the environment file path and index 17 is the first target root's
		/// logical name. First() throws InvalidOperationException when the mapper has no root
		/// directories.
		/// </summary>
		private IList<IConfigurationOptionValue> GetDefaultTestStandUserOptionValueList()
		{
			return new List<IConfigurationOptionValue>
			{
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new StringConfigurationOptionValue(string.Empty),
				new StringConfigurationOptionValue("SupportVIs"),
				new BooleanConfigurationOptionValue(false),
				new StringConfigurationOptionValue(string.Empty),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(true),
				new BooleanConfigurationOptionValue(true),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new PathConfigurationOptionValue(string.Empty, string.Empty),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new StringConfigurationOptionValue(_targetRootDirectoryMapper.RootDirectories.First().LogicalName),
				new StringConfigurationOptionValue(string.Empty),
				new StringConfigurationOptionValue(string.Empty),
				new StringConfigurationOptionValue(string.Empty),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false),
				new BooleanConfigurationOptionValue(false)
			};
		}

		/// <summary>
		/// Reads by fixed position with hard casts. A list shorter than 25 throws
		/// ArgumentOutOfRangeException, a value of the wrong type throws InvalidCastException, and
		/// entries past index 24 are ignored.
		/// </summary>
		TestStandUserOptions GetTestStandUserOptionsFromConfigurationOptionValueList(IList<IConfigurationOptionValue> valueList)
		{
			if (valueList == null)
			{
				throw new ArgumentException("TestStand user options value list is null.", "valueList");
			}

			var tsUserOptions = new TestStandUserOptions();

			// Each read advances i, so adding an option means inserting it at the same position
			// here, in the writer and in the default list.
			int i = 0;
			tsUserOptions.RemoveBlockDiagrams = (bool)valueList[i++].GetValue();
			tsUserOptions.CheckForBrokenVIs = (bool)valueList[i++].GetValue();
			tsUserOptions.ApplyNewPassword = (bool)valueList[i++].GetValue();
			tsUserOptions.NewPassword = (string)valueList[i++].GetValue();
			tsUserOptions.SupportVIsRelativePath = (string)valueList[i++].GetValue();
			tsUserOptions.PutSupportVIsInLlb = (bool)valueList[i++].GetValue();
			tsUserOptions.SupportVILibraryBaseName = (string)valueList[i++].GetValue();
			tsUserOptions.ExcludeFilesFromVILib = (bool)valueList[i++].GetValue();
			tsUserOptions.ExcludeFilesFromUserLib = (bool)valueList[i++].GetValue();
			tsUserOptions.ExcludeFilesFromInstrLib = (bool)valueList[i++].GetValue();
			tsUserOptions.RemoveUnusedMembersOfProjectLibraries = (bool)valueList[i++].GetValue();
			tsUserOptions.ModifyProjectLibraryAfterRemovingUnusedMembers = (bool)valueList[i++].GetValue();
			tsUserOptions.RemoveUnusedPolymorphicViInstances = (bool)valueList[i++].GetValue();
			tsUserOptions.UseEnvironmentFile = (bool)valueList[i++].GetValue();
			// Index 14 holds a PathContainer; only its AbsolutePath is kept, assigned after the
			// sequential reads.
			PathContainer envFilePath = (PathContainer)valueList[i++].GetValue();
			tsUserOptions.UseEnvironmentForStaging = (bool)valueList[i++].GetValue();
			tsUserOptions.UseEnvironmentForDiscovery = (bool)valueList[i++].GetValue();
			// Index 17 holds a logical name, kept here and resolved to a TargetRootDirectory
			// through _testStand once all positions have been read.
			string environmentTargetRootDirectory = (string)valueList[i++].GetValue();
			tsUserOptions.EnvironmentTargetRootSubdirectory = (string)valueList[i++].GetValue();
			tsUserOptions.LabVIEWFilesTargetDistributionName = (string)valueList[i++].GetValue();
			tsUserOptions.EnvironmentTargetDistributionName = (string)valueList[i++].GetValue();
			tsUserOptions.GenPplForVIsInLVProjects = (bool)valueList[i++].GetValue();
			tsUserOptions.GenPplEnableDebugging = (bool)valueList[i++].GetValue();
			tsUserOptions.GenPplCopyFilesFromLibsBeforeBuild = (bool)valueList[i++].GetValue();
			tsUserOptions.RebuildOverridePpls = (bool)valueList[i++].GetValue();
			tsUserOptions.EnvironmentTargetRootDirectory = _testStand.GetTargetRootDirectory(environmentTargetRootDirectory);
			tsUserOptions.EnvironmentFilePath =  envFilePath.AbsolutePath;

			return tsUserOptions;
		}

		/// <summary>
		/// Mirror of the reader; it writes in place and needs a list that already has 25 entries.
		/// Two values are translated back: the file path becomes a container through _testStand,
		/// and the target root becomes its LogicalName, which throws NullReferenceException if that
		/// root is null.
		/// </summary>
		void UpdateConfigurationOptionValueListFromTestStandUserOptions(IList<IConfigurationOptionValue> valueList, TestStandUserOptions tsUserOptions)
		{
			int i = 0;
			valueList[i++].SetValue(tsUserOptions.RemoveBlockDiagrams);
			valueList[i++].SetValue(tsUserOptions.CheckForBrokenVIs);
			valueList[i++].SetValue(tsUserOptions.ApplyNewPassword);
			valueList[i++].SetValue(tsUserOptions.NewPassword);
			valueList[i++].SetValue(tsUserOptions.SupportVIsRelativePath);
			valueList[i++].SetValue(tsUserOptions.PutSupportVIsInLlb);
			valueList[i++].SetValue(tsUserOptions.SupportVILibraryBaseName);
			valueList[i++].SetValue(tsUserOptions.ExcludeFilesFromVILib);
			valueList[i++].SetValue(tsUserOptions.ExcludeFilesFromUserLib);
			valueList[i++].SetValue(tsUserOptions.ExcludeFilesFromInstrLib);
			valueList[i++].SetValue(tsUserOptions.RemoveUnusedMembersOfProjectLibraries);
			valueList[i++].SetValue(tsUserOptions.ModifyProjectLibraryAfterRemovingUnusedMembers);
			valueList[i++].SetValue(tsUserOptions.RemoveUnusedPolymorphicViInstances);
			valueList[i++].SetValue(tsUserOptions.UseEnvironmentFile);
			valueList[i++].SetValue(_testStand.GetEnvironmentFilePathContainer(tsUserOptions.EnvironmentFilePath));
			valueList[i++].SetValue(tsUserOptions.UseEnvironmentForStaging);
			valueList[i++].SetValue(tsUserOptions.UseEnvironmentForDiscovery);
			valueList[i++].SetValue(tsUserOptions.EnvironmentTargetRootDirectory.LogicalName);
			valueList[i++].SetValue(tsUserOptions.EnvironmentTargetRootSubdirectory);
			valueList[i++].SetValue(tsUserOptions.LabVIEWFilesTargetDistributionName);
			valueList[i++].SetValue(tsUserOptions.EnvironmentTargetDistributionName);
			valueList[i++].SetValue(tsUserOptions.GenPplForVIsInLVProjects);
			valueList[i++].SetValue(tsUserOptions.GenPplEnableDebugging);
			valueList[i++].SetValue(tsUserOptions.GenPplCopyFilesFromLibsBeforeBuild);
			valueList[i++].SetValue(tsUserOptions.RebuildOverridePpls);
		}
		#endregion
	}
}
