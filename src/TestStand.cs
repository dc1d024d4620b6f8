/*
 * Connects a package build host to a TestStand engine. Initialize starts the engine, checks its
 * version, and creates the directory manager and requirements validator, so it must run before the
 * other instance members that use them. User options come from the host, from command-line setters
 * collected in _cliTsUserOptions, and from the options dialog; RecalculatePaths pushes them into
 * the engine's active environment and the directory manager. BuildPostCopy copies an optional
 * environment file, stages LabVIEW files through a lazily created LabVIEW distribution interface,
 * adds support files to the chosen distributions and rewrites sequence file paths. Messages from
 * that interface become host log entries, and Dispose shuts the engine down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.Restricted.FeatureToggles;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.InterProcessCommunication.Common.LogMessages;
using Action = System.Action;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Instance state is filled in two phases: the constructor stores collaborators, and Initialize
    /// derives everything that needs a running engine.
    /// </summary>
    public class TestStand : IDisposable
    {
        /// <summary>
        /// Initialized from the constant below, so the minimum is 19, reported as "2019" by
        /// GetYearBasedVersionString; ThrowIfTestStandVersionTooOld compares against this property.
        /// </summary>
        public static int MinimumTestStandMajorVersion { get; } = DefaultMinimumTestStandMajorVersion;

        private const int DefaultMinimumTestStandMajorVersion = 19;

        /// <summary>
        /// Holds values from the SetTestStand... setters together with one Override flag per
        /// setting; CommandLineOverride copies only the flagged values into the user options.
        /// </summary>
        private readonly CliTestStandUserOptions _cliTsUserOptions;

        /// <summary>
        /// Created on demand by GetLvDistributionInterface and replaced whenever its session is no
        /// longer valid; GetTestStandServerDetails reads it without creating it, and Dispose
        /// disposes it.
        /// </summary>
        private LVDistributionSupport.ILVDistributionInterface _ldi;

        private readonly IFileSystemAccessor _fileSystemAccessor;
        private readonly ISourceRootDirectoryMapper _sourceRootDirectoryMapper;
        private readonly ITargetRootDirectoryMapper _targetRootDirectoryMapper;
        private readonly ISolutionProvider _solutionProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Assigned in Initialize; UpdateArchitecture and RecalculatePaths depend on it, so both
        /// need Initialize to have run.
        /// </summary>
        private ITestStandDirectoryManager _tsDirectoryManager;
        private readonly IProtectedDirectoryInfo _protectedDirectoryInfo;

        private readonly IArchitectureSwapper _architectureSwapper;

        /// <summary>
        /// Started in InitTestStandEngine and restarted before each interface creation;
        /// LogElapsedTime stops it after each measured step.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// The three strings below are cached once in Initialize from the engine and are not
        /// refreshed afterwards.
        /// </summary>
        private string _testStandPath;
        private string _versionString;
        /// <summary>
        /// The TestStand application path plus Components, Tools and Deployment Utility; both
        /// NipbSupportLocator and the LabVIEW distribution interface are built from it.
        /// </summary>
        private string _nipbSupportBaseDirectory;

        /// <summary>
        /// Created in Initialize; checks the TestStand version there and the support package
        /// version each time a new interface is created.
        /// </summary>
        private IInstallationRequirementsValidator _installationRequirementsValidator;

        /// <summary>
        /// Stores collaborators only; no engine is started here, so TestStandEngine, both root
        /// directory lists and the validator stay null until Initialize.
        /// </summary>
        public TestStand(ISourceRootDirectoryMapper sourceRootDirectoryMapper,
            ITargetRootDirectoryMapper targetRootDirectoryMapper,
            IFileSystemAccessor fileSystemAccessor,
            ISolutionProvider solutionProvider, ILogger logger, IPluginManager pluginManager)
        {
            _sourceRootDirectoryMapper = sourceRootDirectoryMapper;
            _targetRootDirectoryMapper = targetRootDirectoryMapper;
            _solutionProvider = solutionProvider;
            _logger = logger;

            _fileSystemAccessor = fileSystemAccessor;
            
            _cliTsUserOptions = new CliTestStandUserOptions();
            _protectedDirectoryInfo = new ProtectedDirectoryInfo(fileSystemAccessor, pluginManager, logger);

            // The swapper is built with both directions of architecture strategy and is only
            // handed on to the options dialog.
            _architectureSwapper = new ArchitectureSwapper(new Swap64ToAnyStrategy(targetRootDirectoryMapper),
                new SwapAnyTo64Strategy(targetRootDirectoryMapper));
        }

        /// <summary>
        /// Set by Initialize and cleared by Dispose after ShutDown.
        /// </summary>
        public ITestStandEngine TestStandEngine { get; private set; }

        /// <summary>
        /// Both root directory lists are taken from the directory manager once, during Initialize.
        /// </summary>
        public IEnumerable<TargetRootDirectory> TargetRootDirectories { get; private set; }

        public IEnumerable<RootDirectory> SourceRootDirectories { get; private set; }

        /// <summary>
        /// Order matters: the engine is created first because the path, version string, support
        /// directory and directory manager all query it, and the support directory must be known
        /// before the validator's NipbSupportLocator is built. The version check runs last, so the
        /// properties are already assigned when it throws.
        /// </summary>
        public void Initialize()
        {
            // Any failure here surfaces as a plain Exception, since InitTestStandEngine wraps
            // everything it catches.
            TestStandEngine = InitTestStandEngine();
            _testStandPath = TestStandEngine.GetTestStandPath(TestStandPaths.TsApp);
            _versionString = TestStandEngine.VersionString;
            _nipbSupportBaseDirectory = GetNipbSupportBaseDirectory();

            _tsDirectoryManager = new TestStandDirectoryManager(TestStandEngine, _targetRootDirectoryMapper);
            TargetRootDirectories = _tsDirectoryManager.TargetRootDirectories;
            SourceRootDirectories = _tsDirectoryManager.SourceRootDirectories;
            _installationRequirementsValidator = new InstallationRequirementsValidator(new EnvironmentAccessor(), new NipbSupportLocator(_fileSystemAccessor, _logger, _nipbSupportBaseDirectory));
            _installationRequirementsValidator.ThrowIfTestStandVersionIncompatible(new Version(TestStandEngine.MajorVersion, TestStandEngine.MinorVersion, TestStandEngine.BuildVersion));
        }

        #region Public Members          

        /// <summary>
        /// Options are updated first so the environment root directory follows the package, then
        /// the manager's architecture is set from the package's architecture string, and only then
        /// are paths recalculated, so the new paths reflect both changes.
        /// </summary>
        public void UpdateArchitecture(ref TestStandUserOptions tsUserOptions, IPackage package,
            IEnumerable<IRequiredTargetMove> requiredMoves)
        {
            UpdateArchitectureInOptions(tsUserOptions, package, requiredMoves);
            _tsDirectoryManager.Architecture = ArchitectureSwapper.StringToArchitecture(package.Architecture);
            RecalculatePaths(tsUserOptions);
        }

        /// <summary>
        /// Each option is renamed independently and only when it matches the old name ignoring
        /// case; for example, an old name of "Main" also matches a stored "main". Both option names
        /// must be non-null, as Equals is called on them.
        /// </summary>
        public void UpdateDistributionName(ref TestStandUserOptions tsUserOptions, string oldDistributionName,
            string newDistributionName)
        {
            if (tsUserOptions.EnvironmentTargetDistributionName.Equals(oldDistributionName,
                    StringComparison.OrdinalIgnoreCase))
            {
                tsUserOptions.EnvironmentTargetDistributionName = newDistributionName;
            }

            if (tsUserOptions.LabVIEWFilesTargetDistributionName.Equals(oldDistributionName,
                    StringComparison.OrdinalIgnoreCase))
            {
                tsUserOptions.LabVIEWFilesTargetDistributionName = newDistributionName;
            }
        }

        /// <summary>
        /// An iterator, so every enumeration creates new rule instances; CheckTrdArchitecture
        /// receives TargetRootDirectories as it is at enumeration time, which is null before
        /// Initialize.
        /// </summary>
        public IEnumerable<IAnalysisRule<IDistributionGroup>> AnalysisRules
        {
            get
            {
                yield return new ValidateDistributionItemIncludesDependenciesInDistributionGroup();
                yield return new CheckTrdArchitecture(TargetRootDirectories);
                yield return new ValidateNotDeployingToProtectedDirectories(_protectedDirectoryInfo);
                yield return new ValidateNoMissingOverridePpls();
            }
        }

        /// <summary>
        /// Cancellation is checked once before the scope opens; afterwards only DependencyFinder
        /// observes the token, and sourceItem stays null unless FindDependencies assigns it.
        /// </summary>
        public void DiscoverDependencies(string srcFullPath, ISourceItemCreator sourceItemCreator,
            CancellationToken token,
            out ISourceItem sourceItem)
        {
            sourceItem = null;
            token.ThrowIfCancellationRequested();
            // Discovery runs inside an LdiOperationLock scope for Operation.Discover with no
            // distribution group; the scope ends when the block exits.
            using (new LdiOperationLock(Operation.Discover, null))
            {
                var dependencyFinder = new DependencyFinder(srcFullPath, sourceItemCreator, TestStandEngine, _logger, _fileSystemAccessor);
                dependencyFinder.FindDependencies(token, out sourceItem);
            }
        }

        /// <summary>
        /// The environment file is copied first because GetTestStandDistributionItem reads the
        /// staged copy while DistributeLabVIEWFiles builds its items; the LabVIEW results mapper
        /// returned from staging is then needed by the sequence file updater to rewrite VI paths.
        /// </summary>
        public void BuildPostCopy(IDistributionGroup distributionGroup, string stageDirectoryFullPath,
            TestStandUserOptions tsUserOptions, CancellationToken token)
        {

            // The whole post-copy step runs in a Stage scope that carries the group, so log
            // conversion during staging can resolve paths to this group's distribution items.
            using (new LdiOperationLock(Operation.Stage, distributionGroup))
            {
                //Copy the environment file, if necessary.
                CopyEnvironmentFileIfNecessary(distributionGroup, stageDirectoryFullPath, tsUserOptions,
                    out var environmentFileDestinationPath);

                // Holds the mapping from original LabVIEW paths to their staged paths produced by
                // LvStager.
                var finalPassVIFilePaths =
                    DistributeLabVIEWFiles(distributionGroup, stageDirectoryFullPath, environmentFileDestinationPath,
                        tsUserOptions, token);

                // Update path in distribution sequence files.
                var sequenceFileStepUpdater = new SequenceFileStepUpdater(TestStandEngine, _fileSystemAccessor, _targetRootDirectoryMapper,
                    new SequenceFileStepPathUpdater(), _logger, GetLvDistributionInterface);
                // The updater receives GetLvDistributionInterface as a delegate so the interface
                // is only obtained if the update needs it.
                sequenceFileStepUpdater.UpdatePathsInDistributionSequenceFiles(distributionGroup, stageDirectoryFullPath, finalPassVIFilePaths,
                    tsUserOptions);
            }
        }
        
        /// <summary>
        /// Both flags must be set; for example, UseEnvironmentFile true with
        /// UseEnvironmentForDiscovery false gives false.
        /// </summary>
        public static bool UseEnvironmentFileForDiscovery(TestStandUserOptions tsUserOptions)
        {
            return tsUserOptions.UseEnvironmentFile && tsUserOptions.UseEnvironmentForDiscovery;
        }

        /// <summary>
        /// Same rule as for discovery: the general flag and the staging flag must both be true.
        /// </summary>
        public static bool UseEnvironmentFileForStaging(TestStandUserOptions tsUserOptions)
        {
            return tsUserOptions.UseEnvironmentFile && tsUserOptions.UseEnvironmentForStaging;
        }

        public PathContainer GetEnvironmentFilePathContainer(string environmentFilePath)
        {
            // Each call builds a new container from the solution provider and the source root
            // directory mapper.
            return new PathContainer(_solutionProvider, _sourceRootDirectoryMapper, environmentFilePath);
        }
        
        /// <summary>
        /// Applies only the settings whose setter was called; if any was applied,
        /// UseEnvironmentFile is then recomputed from the resulting values.
        /// </summary>
        public void CommandLineOverride(ref TestStandUserOptions tsUserOptions)
        {
            var wasModified = false;
            if (_cliTsUserOptions.EnvironmentFilePathOverride)
            {
                tsUserOptions.EnvironmentFilePath = _cliTsUserOptions.EnvironmentFilePath;
                wasModified = true;
            }
            if (_cliTsUserOptions.UseEnvironmentForDiscoveryOverride)
            {
                tsUserOptions.UseEnvironmentForDiscovery = _cliTsUserOptions.UseEnvironmentForDiscovery;
                wasModified = true;
            }

            if (_cliTsUserOptions.UseEnvironmentForStagingOverride)
            {
                tsUserOptions.UseEnvironmentForStaging = _cliTsUserOptions.UseEnvironmentForStaging;
                wasModified = true;
            }

            OverrideUseEnvironmentFileIfNecessary(ref tsUserOptions, wasModified);
        }

        /// <summary>
        /// Runs only after at least one override. For example, a non-empty path with staging
        /// enabled gives true, while an empty path gives false whatever the discovery and staging
        /// flags are.
        /// </summary>
        private static void OverrideUseEnvironmentFileIfNecessary(ref TestStandUserOptions tsUserOptions, bool cliOverridesApplied)
        {
            if (cliOverridesApplied)
            {
                tsUserOptions.UseEnvironmentFile = !string.IsNullOrEmpty(tsUserOptions.EnvironmentFilePath) &&
                                                   (tsUserOptions.UseEnvironmentForDiscovery ||
                                                    tsUserOptions.UseEnvironmentForStaging);
            }
        }
        
        /// <summary>
        /// Returns false for null; for any other object the value cast to string is passed on, and
        /// the decision is left to IsLabVIEWProjectFile.
        /// </summary>
        public static bool AppliesToDistributionItem(object file)
        {
            var path = file as string;
            return file != null && TestStandUtility.IsLabVIEWProjectFile(path);
        }

        /// <summary>
        /// An unknown logical name falls back to the mapper's first root directory and logs the
        /// missing name; First throws if the mapper has no root directories.
        /// </summary>
        public TargetRootDirectory GetTargetRootDirectory(string targetRootDirectoryLogicalName)
        {
            var trd = _targetRootDirectoryMapper.GetRootDirectoryOfLogicalName(targetRootDirectoryLogicalName);
            if (trd is null)
            {
                trd = _targetRootDirectoryMapper.RootDirectories.First();
                _logger.LogMessage(MessageMetadata.CannotFindTeststandEnvironmentRootDirectory, Operation.Prepare, Duration.Medium, args: new[] { targetRootDirectoryLogicalName });                
            }

            return trd;
        }

        /// <summary>
        ///     Show the plugin's available options to the user.
        /// </summary>
        /// <param name="tsOptions">Current options from TestStandUserOptions.</param>
        /// <returns>Selected user options.</returns>
        public (TestStandUserOptions tsUserOptions, bool saveAndReload) ShowOptionsDialog(TestStandUserOptions tsOptions,
            IDistributionGroup distributionGroup)
        {
            // The dialog edits a clone and also receives the original for comparison; the clone is
            // returned only when ShowDialog reports true, so cancelling keeps the original, while
            // RequiresSaveAndReload is returned in both cases.
            var optionsPassed = tsOptions;
            var clone = optionsPassed.Clone();
            
            var optionsDialog = new UserOptionsDialog(clone, optionsPassed, _targetRootDirectoryMapper, _fileSystemAccessor, distributionGroup, _architectureSwapper);
            if (optionsDialog.ShowDialog() == true)
            {
                tsOptions = clone;
            }
            return (tsOptions, optionsDialog.RequiresSaveAndReload);
        }

        /// <summary>Saves and reloads the solution and all loaded projects with unsaved changes.</summary>
        /// <returns>True if successful.</returns>
        public async Task<bool> SaveAndReloadSolutionAsync()
        {
            // Saving first yields the solution file path that is then reloaded; a failure at
            // either step is shown in a message box, reports false and skips what follows.
            if (!_solutionProvider.TrySaveSolution(out var solutionFilePath, out var errorMessage))
            {
                MessageBox.Show(
                    StringExtensions.FormatUserText("An error occurred while saving the solution and the settings could not be applied.\n\n{0}", errorMessage),
                    "Solution Save Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Because of ConfigureAwait(false), the code after this await is not forced back onto
            // the caller's context.
            var result = await _solutionProvider.TryLoadSolutionAsync(solutionFilePath).ConfigureAwait(false);

            if (!result.ToBoolean())
            {
                MessageBox.Show(
                    StringExtensions.FormatUserText("An error occurred while reloading the solution and the settings could not be applied.\n\n{0}", result.FailureMessage),
                    "Solution Load Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recomputing paths is the whole effect of an options change.
        /// </summary>
        public void PluginOptionsChanged(TestStandUserOptions tsUserOptions)
        {
            RecalculatePaths(tsUserOptions);
        }
        
        /// <summary>
        /// Returns label and value pairs; the TestStand row is always present, while the LabVIEW
        /// row is added only when an interface already exists with a valid session, so this call
        /// never starts LabVIEW.
        /// </summary>
        public IEnumerable<string[]> GetTestStandServerDetails()
        {
            _logger.Internal("TestStand path: " + _testStandPath);

            var serverDetails = new string[] {"TestStand version:", _versionString};
            var serverDetailsCollection = new List<string[]>() {serverDetails};

            using (new LdiOperationLock(Operation.Discover, null))
            {
                if (_ldi?.ValidSession() == true)
                {
                    // The session was just found valid, so GetLvDistributionInterface hands back
                    // the existing interface without creating a new one.
                    var labVIEWDetails = new string[] {"LabVIEW version:", GetLabVIEWVersionString(GetLvDistributionInterface())};
                    serverDetailsCollection.Add(labVIEWDetails);
                }
            }

            return serverDetailsCollection;
        }

        #endregion

        #region IDisposable Support

        private bool _disposed;

        /// <summary>
        /// The flag makes later calls no-ops; managed cleanup happens only when disposing is true,
        /// and the engine is shut down and cleared before the interface is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Setting the property to null after ShutDown means anything still holding this
                // object sees no engine.
                TestStandEngine?.ShutDown();
                TestStandEngine = null;
                ((IDisposable)_ldi)?.Dispose();
            }

            // Set whether or not disposing is true, so Dispose(false) also blocks later cleanup.
            _disposed = true;
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Built from the TestStand application path, with Components, Tools and Deployment Utility
        /// appended as nested directories.
        /// </summary>
        private string GetNipbSupportBaseDirectory()
        {
            return NiLongPath.Combine(TestStandEngine.GetTestStandPath(TestStandPaths.TsApp), "Components",
                "Tools", "Deployment Utility");
        }
        
        /// <summary>
        /// The three setters only record a value and raise its Override flag; nothing changes until
        /// CommandLineOverride runs.
        /// </summary>
        public void SetUseTestStandEnvironmentForStaging(bool userSetting)
        {
            _cliTsUserOptions.UseEnvironmentForStaging = userSetting;
            _cliTsUserOptions.UseEnvironmentForStagingOverride = true;
        }

        /// <summary>
        /// The file is validated at once; an invalid file throws with the path and the validation
        /// message, and no override is recorded.
        /// </summary>
        public void SetTestStandEnvironmentPath(string path)
        {
            if (!TestStandUtility.ValidateEnvironmentFile(path, out var exceptionMessage))
            {
                throw new Exception(StringExtensions.FormatUserText("The environment file \"{0}\" is invalid.\n\n{1}",
                    path, exceptionMessage));
            }

            _cliTsUserOptions.EnvironmentFilePath = path;
            _cliTsUserOptions.EnvironmentFilePathOverride = true;
        }

        public void SetUseTestStandEnvironmentForDiscovery(bool userSetting)
        {
            _cliTsUserOptions.UseEnvironmentForDiscovery = userSetting;
            _cliTsUserOptions.UseEnvironmentForDiscoveryOverride = true;
        }

        

        /// <summary>
        /// Applies only when the environment target distribution is this package; the first
        /// required move whose source is the current environment root directory replaces it, and
        /// the change is logged with both logical names.
        /// </summary>
        private void UpdateArchitectureInOptions(TestStandUserOptions tsUserOptions, IPackage package, IEnumerable<IRequiredTargetMove> requiredMoves)
        {
            // If the TestStand distribution is built for the package, update the TRD to match the architecture.
            if (tsUserOptions.EnvironmentTargetDistributionName == package.Name)
            {
                var architectureMove = requiredMoves.FirstOrDefault(m => m.Source == tsUserOptions.EnvironmentTargetRootDirectory);
                if (architectureMove != null)
                {
                    tsUserOptions.EnvironmentTargetRootDirectory = architectureMove.Destination;
                    _logger.LogMessage(MessageMetadata.SettingsUpdatedFromPackageArchitectureChange, Operation.Prepare, Duration.Medium, args: new object[] {TestStandPluginStrings.UpdatedArchitectureCausedChangeEnvironmentTrd, architectureMove.Source.LogicalName, architectureMove.Destination.LogicalName});
                }
            }
        }

        /// <summary>
        /// Returns the cached interface while its session is valid; otherwise the old one is
        /// unsubscribed and disposed before a new one is built, so the log handler is never
        /// attached twice. The support package check runs before creation, using the year string,
        /// for example 19 giving "2019".
        /// </summary>
        private LVDistributionSupport.ILVDistributionInterface GetLvDistributionInterface()
        {
            try
            {
                if (_ldi is null || !_ldi.ValidSession())
                {
                    if (_ldi is object)
                    {
                        _ldi.MessageLogged -= ConvertLdiMessageToPackageBuilderLogMessage;
                        ((IDisposable)_ldi).Dispose();
                    }

                    _logger.Info("Initializing LabVIEW distribution interface...", Operation.Prepare);
                    // Restarted here because LogElapsedTime stopped it after engine
                    // initialization.
                    _stopwatch.Restart();
                    _installationRequirementsValidator.ThrowIfNipbSupportIncompatible(GetYearBasedVersionString(TestStandEngine.MajorVersion));
                    _ldi = new LVDistributionSupport.LVDistributionInterface(_fileSystemAccessor, _logger,
                                                _nipbSupportBaseDirectory,
                                                !TestStandFeatureToggles.IsOverridePplsEnabled);
                    _ldi.MessageLogged += ConvertLdiMessageToPackageBuilderLogMessage;
                    LogElapsedTime("LabVIEW distribution interface initialization time: ", _stopwatch, LogDetails.CreateTable(_ldi.InitializationDetails));             
                }
                return _ldi;
            }
            catch (DetailedException ex)
            {
                // Only DetailedException is logged and wrapped here; it becomes a HandledException
                // with the same message, while other exceptions pass through unchanged.
                _logger.LogDetailedException(ex, LdiOperationLock.Operation, Duration.Quick);
                _logger.LogExceptionInternally(MessageMetadata.UnableToLoadLabVIEW.Message, ex);
                throw new HandledException(MessageMetadata.UnableToLoadLabVIEW.Message, ex);
            }
        }

        /// <summary>
        /// Collects file items from every distribution in the group, keeps those marked
        /// ProcessDuringStaging, wraps each as a TestStand item whose destination may be redirected
        /// under the environment, and groups them by NI path name, so items sharing a name are
        /// staged as one group.
        /// </summary>
        private ILabVIEWResultsMapper DistributeLabVIEWFiles(IDistributionGroup distributionGroup,
            string stageDataDirectory,
            string environmentFileDestinationPath, TestStandUserOptions tsUserOptions, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // Get list of NI path names matched with their corresponding IDistributionItems.
            // NI path name example: <package-build-directory>\SomeDirectory\VIs.lvlib:Another.lvclass:SomeVi.vi
            var distributionItemsByDestination = distributionGroup.Distributions.SelectMany(distribution => 
                                                            distribution.DistributionItems.OfType<IDistributionFileItem>(), 
                                                            (distribution, fileItem) => fileItem)
                                                        .ToArray().Where(fileItem => fileItem.ProcessDuringStaging)
                                                        .Select(fileItem => (fileItem: fileItem, 
                                                            distributionItem: GetTestStandDistributionItem(fileItem, environmentFileDestinationPath, tsUserOptions))).GroupBy(a => a.distributionItem.NiPathName, a => a.distributionItem).ToArray();

            // The stager receives the interface getter as a delegate, so LabVIEW is started only
            // if staging needs it.
            var lvStager = new LvStager(TestStandEngine, _fileSystemAccessor, GetLvDistributionInterface, _logger);
            // Filled in by StageDistributionItems and then read by the support file step and by
            // the caller.
            ILabVIEWResultsMapper labviewResultsMapper = new LabVIEWResultsMapper();
            lvStager.StageDistributionItems(stageDataDirectory, distributionItemsByDestination, tsUserOptions, labviewResultsMapper, token);
            // If we took a container (.aliaslib or .lvlibp) and copied only the containee (items within),
            // we need to create the designated containers and add to the final distribution. This is because
            // NIPathnameToDistributionItem understands containers and will expect containers to exist.
            AddCreatedContainersToDistribution(distributionItemsByDestination.SelectMany(destinationLogicalGroup => destinationLogicalGroup,
                (destinationLogicalGroup, distributionItem) => distributionItem));
            // Runs after staging because it reads the path transforms and projects recorded in the
            // mapper.
            AddSupportFilesToDesignatedDistribution(labviewResultsMapper, distributionGroup, stageDataDirectory, tsUserOptions);
            return labviewResultsMapper;
        }

        /// <summary>
        /// Returns null when the message has no details. Otherwise the LDI detail tree is converted
        /// and, when every top-level entry names a single distribution item, regrouped under the
        /// distribution items that contain them; column headers are localized last.
        /// </summary>
        private ILogDetails ConvertLdiLogMessageToEngineLogMessage(LdiLogMessage message)
        {
            if (message.Details is null)
            {
                return null;
            }

            // showDetails is true only for the message code -19053 and is applied to every
            // converted node.
            var showDetails = new HashSet<int>
            {
                -19053
            }.Contains(message.Code);

            // Minimize hierarchy when all the details are to distribution items.
            var distributionDetails = ConvertLdiLogDetailsToEngineLogDetails(message.Details.Root, showDetails);
            // All returns true for an empty child list, so a message with no detail rows takes the
            // first branch and yields an empty table.
            var isSingleItemDetailCollection = distributionDetails.Children.All(d => d.Values.Count() == 1 && LdiOperationLock.ContainsDistributionItem(d.Values.First()));
            var flattenedView = new List<ILogDetailData>();
                
            if (isSingleItemDetailCollection)
            {
                // Go from listing the failures as distribution items to the parent directory that owns the files.
                var childrenToVisit = new Queue<ILogDetailData>();
                // Breadth-first regrouping: a node for each parent file item that is also a
                // distribution item is created once, keyed by absolute path, and queued so it can
                // be grouped under its own parents in turn; each child is added to a parent at
                // most once.
                foreach (var child in distributionDetails.Children)
                {
                    childrenToVisit.Enqueue(child);
                }
                var parentsOfDistributionItems = new Dictionary<string, LogDetailData>();
                while (childrenToVisit.Any())
                {
                    var child = childrenToVisit.Dequeue();
                    // For queued parent nodes the single value is the parent's absolute path,
                    // which was checked with ContainsDistributionItem before the node was created.
                    var childSourceItem = LdiOperationLock.GetDistributionItem(child.Values.First()).SourceItem;
                    var addedToParent = false;
                    foreach (var parentFileItem in childSourceItem.GetParentFileItems())
                    {
                        if (LdiOperationLock.ContainsDistributionItem(parentFileItem.AbsolutePath))
                        {
                            addedToParent = true;
                            if (!parentsOfDistributionItems.ContainsKey(parentFileItem.AbsolutePath))
                            {
                                parentsOfDistributionItems.Add(parentFileItem.AbsolutePath, new LogDetailData(new List<string> { parentFileItem.AbsolutePath }, new LogDetailData[0], showDetails, showDetails));
                                childrenToVisit.Enqueue(parentsOfDistributionItems[parentFileItem.AbsolutePath]);
                            }

                            var parent = parentsOfDistributionItems[parentFileItem.AbsolutePath];
                            if (!parent.ContainsChild(child))
                            {
                                parent.AddChild(child);
                            }
                        }
                    }

                    // Entries with no parent among the distribution items become top-level rows.
                    // For example, A.vi and B.vi inside a library that is itself a distribution
                    // item with no such parent give one library row holding both.
                    if (!addedToParent)
                    {
                        flattenedView.Add(child);
                    }
                }
            }
            else
            {
                flattenedView.AddRange(distributionDetails.Children);
            }

            return LogDetails.CreateTable(message.Details.ColumnHeaders.Select(h => LocalizeHeader(h)), flattenedView);
        }

        /// <summary>
        /// Empty or null symbols are returned unchanged; a symbol found in the
        /// DISTRIBUTION_WIZARD_LOG resources is formatted with args and its "\n" breaks replaced by
        /// Environment.NewLine, and one that is not found is returned as is.
        /// </summary>
        private string LocalizeHeader(string symbol, params string[] args)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return symbol;
            }
            var targetMessage = TestStandEngine.GetResourceString("DISTRIBUTION_WIZARD_LOG", symbol, string.Empty, out var success);
            if (success)
            {
                return StringExtensions.FormatUserText(targetMessage, args.Cast<object>()).Replace("\n", Environment.NewLine);
            }
            return symbol;
        }

        /// <summary>
        /// Recursive depth-first copy of the LDI tree; every node gets showDetails for both of its
        /// flags.
        /// </summary>
        private LogDetailData ConvertLdiLogDetailsToEngineLogDetails(LdiLogDetailData ldiRoot, bool showDetails)
        {
            var data = new LogDetailData(ldiRoot.Value, showDetails, showDetails);
            foreach (var child in ldiRoot.Children)
            {
                data.AddChild(ConvertLdiLogDetailsToEngineLogDetails(child, showDetails));
            }

            return data;
        }

        /// <summary>
        /// Drops messages with empty text; the rest go to the logger by level, with the operation
        /// read from LdiOperationLock.Operation.
        /// </summary>
        private void ConvertLdiMessageToPackageBuilderLogMessage(object sender,
            LVDistributionSupport.MessageLoggedEventArgs e)
        {
            LdiLogMessage message = e.Message;
            
            // Sometimes LDI test connection succeeds but has an empty string under the "message" key in the returned json
            // In these cases, we can ignore the log message
            if (string.IsNullOrEmpty(message.Message))
            {
                return;
            }

            // Details are converted before the level is examined, so they are built for every
            // non-empty message.
            var details = ConvertLdiLogMessageToEngineLogMessage(e.Message);

            var errorCode = message.Code;
            // Code 19400 is logged with code 0; every other code is passed through unchanged.
            if (errorCode == 19400)
            {
                errorCode = 0;
            }

            switch (message.Level)
            {
                // Trace and Verbose includes stuff it is ok for us to log.
                case LogLevel.Verbose:
                case LogLevel.Trace:
                    _logger.Internal(message.Message);
                    break;
                case LogLevel.Info:
                case LogLevel.Success:
                    _logger.Info(message.Message, LdiOperationLock.Operation, Duration.Medium, errorCode, details: details);
                    break;
                case LogLevel.Warning:
                    _logger.Warn(message.Message, LdiOperationLock.Operation, Duration.Quick, errorCode, details: details);
                    break;
                case LogLevel.Error:
                case LogLevel.Failure:
                    _logger.Error(message.Message, LdiOperationLock.Operation, Duration.Quick, errorCode, details: details);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Sets the staging path override of staged items whose destination path is in a container.
        /// </summary>
        private void AddCreatedContainersToDistribution(
            IEnumerable<ITestStandDistributionFileItem> distributionItemsStaged)
        {
            // Only the staging path override is set here; the items are not moved or added to any
            // distribution.
            foreach (var di in distributionItemsStaged)
            {
                IDistributionFileItem distributionItem = di.DistributionItem;
                // Only the container path of the destination is used; the other out values are
                // discarded.
                var fileItemIsInContainer = TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, distributionItem.SourceAbsolutePath,
                    out string containerSourceAbsolutePath, out _, out ContainerType _);
                var isContainerPath =
                    TestStandUtility.IsPathInContainer(distributionItem.DestinationRelativePath,
                        out string containerDestinationRelativePath, out _, out _);

                if (!fileItemIsInContainer && isContainerPath)
                {
                    // If the source file is not in a container, but the destination path is in a container,
                    // the container path is used as the staging path override.
                    distributionItem.DestinationRelativePathStagingOverride = containerDestinationRelativePath;
                }
            }
        }

        /// <summary>
        /// <para>Add support original file paths to the distribution with original files.</para>
        /// </summary>
        private void AddSupportFilesToDesignatedDistribution(ILabVIEWResultsMapper labviewResultsMapper,
            IDistributionGroup distributionGroup,
            string stageDirectory,
            TestStandUserOptions tsUserOptions)
        {
            // The target distribution comes from GetDesignatedDistributionForLvFiles, which throws
            // if a named distribution cannot be found.
            var designatedDistribution = GetDesignatedDistributionForLvFiles(tsUserOptions, distributionGroup);
            AddLvSupportFilesToDistribution(labviewResultsMapper, designatedDistribution, distributionGroup, stageDirectory);
        }

        private void AddLvSupportFilesToDistribution(ILabVIEWResultsMapper labviewResultsMapper,
            IDistribution distributionForSupportVis, 
            IDistributionGroup distributionGroup,
            string stageDirectory)
        {
            // Maps each source item's absolute path, compared without case, to the distribution
            // that owns it; the same path appearing twice in the group, even with different case,
            // makes ToDictionary throw.
            var sourceItemPathsToDistribution = distributionGroup.Distributions.SelectMany(dist => dist.DistributionItems, (dist, di) => (dist, di)).Where(a => a.di.SourceItem != null).Select(a => (a.di.SourceItem.AbsolutePath, a.dist)).ToDictionary(a => a.AbsolutePath, a => a.dist, StringComparer.OrdinalIgnoreCase);
            foreach (var ppl in labviewResultsMapper.PathTransformsByProject.Keys)
            {
                // An empty key means the transforms belong to no packed library and go to the
                // designated distribution; a non-empty key is a packed library source path whose
                // own distribution gets the files, and it must be in the map or the indexer
                // throws.
                var projectIsPackedLib = !string.IsNullOrEmpty(ppl);
                var distributionOfProject = distributionForSupportVis;
                if (projectIsPackedLib)
                {
                    distributionOfProject = sourceItemPathsToDistribution[ppl];
                }
                foreach (var transform in labviewResultsMapper.PathTransformsByProject[ppl])
                {
                    // If the original path is already in the distribution and we are not artificially adding it to
                    // something else (a.k.a., not a ppl project), then skip so the service does not add it a second
                    // time.
                    if (!projectIsPackedLib && sourceItemPathsToDistribution.ContainsKey(transform.OriginalPath))
                    {
                        continue;
                    }
                    var newPath = transform.NewPath;
                    
                    // IMPORTANT: If the new path is in a container (for the service just returns containee paths),
                    // we do not want our distributions to have an LV library as a distribution item. NI
                    // pathname to distribution item understands that a .lvlib or .lvlibp is convertible into a
                    // distribution item, but for prototype selection, files are added to distributions without
                    // conversion. We do not want .lvlib or .lvlibp to be in this list. Therefore, we check and convert to
                    // the container-less representation.
                    if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, newPath,
                            out var libraryPath, out _, out _))
                    {
                        newPath = libraryPath;
                    }
                    // Added as a plugin-added file, not as a converted distribution item.
                    distributionOfProject.AddPluginAddedFile(newPath);
                }
            }

            // Runs after all transforms so the calling context projects are added as a separate
            // pass.
            AddPplOverrideCallingContextProjects(labviewResultsMapper, distributionGroup, sourceItemPathsToDistribution, stageDirectory);
        }

        /// <summary>
        /// For each recorded project whose source path is not itself a distribution item, finds the
        /// file item it is a transient dependency of, places the project under that item's top
        /// destination directory within the stage, and adds the stage path to that item's
        /// distribution.
        /// </summary>
        private void AddPplOverrideCallingContextProjects(ILabVIEWResultsMapper labviewResultsMapper, IDistributionGroup distributionGroup, IDictionary<string, IDistribution> sourceItemPathsToDistribution, string stageDirectory)
        {
            // Left as a lazy query, so it is evaluated again for each project that needs a lookup.
            var distributionItems = distributionGroup.Distributions.SelectMany(dist => dist.DistributionItems.OfType<IDistributionFileItem>(), (dist, di) => di);

            foreach (var project in labviewResultsMapper.ProjectsBySourcePath.Values)
            {
                if (!sourceItemPathsToDistribution.ContainsKey(project.SourcePath))
                {
                    var distributionOfDemigratedPpls = TestStandUtility.GetDistributionFileItemContainingTransientDependency(project.SourcePath, distributionItems);
                    var prepackDestinationDir = PathExtensions.GetPathTopDirectory(distributionOfDemigratedPpls.DestinationRelativePath);
                    var prepackDestinationPath = _targetRootDirectoryMapper.GetTargetStagePath(stageDirectory,
                        NiLongPath.Combine(prepackDestinationDir, project.DestinationRelativePath));
                    distributionOfDemigratedPpls.OwnerDistribution.AddPluginAddedFile(prepackDestinationPath);
                }
            }
        }

        /// <summary>
        /// An empty name selects the first distribution; otherwise exactly one distribution must
        /// match the name exactly, with case, because SingleOrDefault throws on duplicates and a
        /// missing match is logged and thrown as HandledException.
        /// </summary>
        private IDistribution GetDesignatedDistributionForLvFiles(TestStandUserOptions tsUserOptions, IDistributionGroup distributionGroup)
        {
            if (string.IsNullOrEmpty(tsUserOptions.LabVIEWFilesTargetDistributionName))
            {
                return distributionGroup.Distributions.First();
            }

            var chosenDistribution = distributionGroup.Distributions.SingleOrDefault(d =>
                d.Name.Equals(tsUserOptions.LabVIEWFilesTargetDistributionName, StringComparison.Ordinal));

            if (chosenDistribution is null)
            {
                const string errorMessage = "The package specified for support VIs is not valid. Package specified: {0}.";
                var message = StringExtensions.FormatUserText(errorMessage, tsUserOptions.LabVIEWFilesTargetDistributionName);
                _logger.Error(message, Operation.Stage);
                throw new HandledException(message);
            }
            return chosenDistribution;
        }

        /// <summary>
        /// Unlike the LabVIEW file target, a missing name is only logged and the first distribution
        /// is used; duplicate names resolve to the first match.
        /// </summary>
        private IDistribution GetDesignatedDistributionForEnvironmentFile(
            IDistributionGroup distributionGroup,
            TestStandUserOptions tsUserOptions)
        {
            var distributionName = tsUserOptions.EnvironmentTargetDistributionName;
            if (!string.IsNullOrEmpty(distributionName))
            {
                var chosenDistribution = distributionGroup.Distributions.FirstOrDefault(d =>
                    d.Name.Equals(distributionName, StringComparison.Ordinal));
                if (chosenDistribution != null)
                {
                    return chosenDistribution;
                }

                _logger.LogMessage(MessageMetadata.CannotFindTeststandEnvironmentPackage, Operation.Build, Duration.Quick, args: new object[] { distributionName });
            }
            return distributionGroup.Distributions.First();
        }

        private void AddEnvironmentFileToDesignatedDistribution(IDistributionGroup distributionGroup,
            string environmentFileDestinationPath, TestStandUserOptions tsUserOptions)
        {
            var designatedDistribution =
                GetDesignatedDistributionForEnvironmentFile(distributionGroup, tsUserOptions);
            // The staged environment file path is registered directly as a plugin-added file.
            designatedDistribution.AddPluginAddedFile(environmentFileDestinationPath);
        }

        /// <summary>
        /// Files under the TestStand public or application data roots are redirected under the
        /// environment target root when staging uses the environment; every other item keeps its
        /// destination, and its NI path name serves as both root and staging path.
        /// </summary>
        private ITestStandDistributionFileItem GetTestStandDistributionItem(IDistributionFileItem fileItem,
            string environmentFileDestinationPath, TestStandUserOptions tsUserOptions)
        {
            var rootDirectory =
                _targetRootDirectoryMapper.GetRootDirectoryOfLogicalName(fileItem
                    .DestinationRelativePath);
            // Only alter staging paths for files in Public and for this instance's application data.
            // Do not move files that are in user account application data.
            if (UseEnvironmentFileForStaging(tsUserOptions) &&
                    (rootDirectory.LogicalName == TestStandDirectoryManager.TestStandPublicLogicalName ||
                    rootDirectory.LogicalName ==
                    TestStandDirectoryManager.TestStandApplicationDataLogicalName)
                )
            {
                // The cast assumes these two logical names always map to
                // TestStandTargetRootDirectory; any other type would throw InvalidCastException.
                var testStandRootDirectory = (TestStandTargetRootDirectory) rootDirectory;
                var engineConfigInTargetRootDir = new EngineEnvironmentClass();
                // Reads the copy staged earlier by CopyEnvironmentFileIfNecessary, not the source
                // file.
                engineConfigInTargetRootDir.ReadFile(environmentFileDestinationPath);
                var engineConfigInTargetRootDirTestStandPath =
                    engineConfigInTargetRootDir.GetTestStandPath(testStandRootDirectory.TestStandPath,
                        false);

                // Remove target root directory logical name from the distribution destination
                // to get the TestStand relative path
                var tsRelativePath = fileItem.DestinationRelativePath.Substring(rootDirectory.LogicalName.Length + 1);

                // First subdirectory under root directory should be TestStand.
                var destinationPath = NiLongPath.Combine(tsUserOptions.EnvironmentTargetRootDirectory.LogicalName,
                    tsUserOptions.EnvironmentTargetRootSubdirectory, engineConfigInTargetRootDirTestStandPath,
                    tsRelativePath);

                // The item's NI root becomes the environment target root, while the staging path
                // still comes from the item's original destination.
                var niTargetRootDirectory = tsUserOptions.EnvironmentTargetRootDirectory.NiPathName;

                var stagingDirRelPath = _targetRootDirectoryMapper.GetNiPathNameFromLogicalName(fileItem.DestinationRelativePath);

                return new TestStandDistributionFileItem(fileItem, destinationPath, niTargetRootDirectory,
                    stagingDirRelPath);
            }
            var dirRelPath = _targetRootDirectoryMapper.GetNiPathNameFromLogicalName(fileItem.DestinationRelativePath);
            return new TestStandDistributionFileItem(fileItem, fileItem.DestinationRelativePath, dirRelPath, dirRelPath);
        }

        /// <summary>
        /// Copies the environment file to the stage directory under the environment root NI path
        /// and subdirectory, creating the folder first, then registers it with a distribution; when
        /// skipped, the output path is null.
        /// </summary>
        private void CopyEnvironmentFileIfNecessary(IDistributionGroup distributionGroup, string stageDataDirectory,
            TestStandUserOptions tsUserOptions,
            out string environmentFileDestinationPath)
        {
            if (UseEnvironmentFileForStaging(tsUserOptions) && !string.IsNullOrEmpty(tsUserOptions.EnvironmentFilePath))
            {
                var environmentFileName = NiLongPath.GetFileName(tsUserOptions.EnvironmentFilePath);
                environmentFileDestinationPath = NiLongPath.Combine(stageDataDirectory,
                    tsUserOptions.EnvironmentTargetRootDirectory.NiPathName,
                    tsUserOptions.EnvironmentTargetRootSubdirectory, environmentFileName);
                _fileSystemAccessor.CreateDirectoryForFilePath(environmentFileDestinationPath);
                _fileSystemAccessor.CopyFile(tsUserOptions.EnvironmentFilePath, environmentFileDestinationPath);
                AddEnvironmentFileToDesignatedDistribution(distributionGroup, environmentFileDestinationPath, tsUserOptions);
            }
            else
            {
                environmentFileDestinationPath = null;
            }
        }

        /// <summary>
        /// The engine's active environment is the file only when discovery uses it and an empty
        /// string otherwise; the staging subdirectory is non-empty only when staging uses the
        /// environment, and the manager receives the file path and both flags in every case.
        /// </summary>
        private void RecalculatePaths(TestStandUserOptions tsUserOptions)
        {
            var activeEnvironmentFilePath = tsUserOptions.EnvironmentFilePath;
            var useDiscoveryPaths = UseEnvironmentFileForDiscovery(tsUserOptions);
            if (useDiscoveryPaths)
            {
                TestStandEngine.SetActiveEnvironment(activeEnvironmentFilePath);
            }
            else
            {
                TestStandEngine.SetActiveEnvironment(string.Empty);
            }

            var environmentTargetRootSubdirectory = string.Empty;
            var useStagingPaths = UseEnvironmentFileForStaging(tsUserOptions);
            if (useStagingPaths)
            {
                environmentTargetRootSubdirectory =
                    NiLongPath.Combine(tsUserOptions.EnvironmentTargetRootDirectory.NiPathName,
                        tsUserOptions.EnvironmentTargetRootSubdirectory);
            }

            _tsDirectoryManager.RecalculatePaths(activeEnvironmentFilePath, environmentTargetRootSubdirectory,
                useDiscoveryPaths, useStagingPaths);
        }

        /// <summary>
        /// Null means no version was found; a value below the minimum is reported by year, for
        /// example 17 giving "The active version found was 2017." Either case throws
        /// PluginFailedException with advice about the TestStand Version Selector.
        /// </summary>
        internal static void ThrowIfTestStandVersionTooOld(int? majorVersionFound)
        {
            string failureReason = null;
            if (!majorVersionFound.HasValue)
            {
                failureReason = "The minimum supported version was not found.";
            }
            else if (majorVersionFound < MinimumTestStandMajorVersion)
            {
                failureReason = StringExtensions.FormatUserText("The active version found was {0}.",
                    GetYearBasedVersionString(majorVersionFound.Value));
            }

            if (failureReason != null)
            {
                throw new PluginFailedException(StringExtensions.FormatUserText(
                    "The minimum supported version of TestStand is {0}. {1} {2}",
                    GetYearBasedVersionString(MinimumTestStandMajorVersion),
                    failureReason, "If a supported version of TestStand is installed but not active, use the TestStand Version Selector to activate it and relaunch Package Builder."));
            }
        }

        /// <summary>
        /// Prefixes "20" to the major version, so 19 becomes "2019" and 23 becomes "2023".
        /// </summary>
        public static string GetYearBasedVersionString(int majorVersion)
        {
            return $"20{majorVersion}";
        }

        /// <summary>
        /// Creates the engine, logs its version, checks the minimum version, logs initialization
        /// time, then reports on LabVIEW adapter configuration; any exception, including the
        /// version failure, is wrapped in one Exception that mentions installation and bitness.
        /// </summary>
        private ITestStandEngine InitTestStandEngine()
        {
            ITestStandEngine engine;
            try
            {
                if (_logger.LogToScreen)
                {
                    _logger.Info("Initializing TestStand engine...", Operation.Prepare);
                }

                // Started before the accessor is created so the logged time includes engine
                // construction.
                _stopwatch = Stopwatch.StartNew();
                engine = new TestStandEngineAccessor();

                LogVersion(engine.VersionString);

                ThrowIfTestStandVersionTooOld(engine.MajorVersion);

                LogElapsedTime("TestStand engine initialization total time: ", _stopwatch, LogDetails.CreateTable(engine.InitializationDetails));

                // Both messages are logged only when the engine reports the adapter server flag;
                // the outcome of configuration decides which one, with any recorded exception
                // attached at warning level.
                if (engine.ConfiguredLabVIEWAdapterServer)
                {
                    if (engine.ConfigureLabVIEWAdapterServerException != null)
                    {
                        _logger.Info(
                            "During the TestStand Engine initialization, the LabVIEW Adapter could not be configured to use the LabVIEW development system server. You will not be able to deploy any TestStand files that have LabVIEW dependencies.",
                            Operation.Prepare, exceptionWithWarningLevel: engine.ConfigureLabVIEWAdapterServerException);
                    }
                    else
                    {
                        _logger.Info(
                            "The LabVIEW adapter in TestStand is not configured to use the LabVIEW development system server. Consider changing it to use the development system server in order to improve initialization time.",
                            Operation.Prepare);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Unable to load TestStand engine. Make sure a supported version of TestStand is installed and the bitness matches that of Package Builder.",
                    ex);
            }

            return engine;
        }

        private void LogElapsedTime(string message, Stopwatch stopwatch, LogDetails details = null)
        {
            // Stopping here means the stopwatch must be restarted before it can time another step.
            stopwatch.Stop();
            // Elapsed time is formatted as total seconds with two decimals in the invariant
            // culture. For example, 3.456 s is shown as "3.46" and 75 s as "75.00".
            var elapsedString = stopwatch.Elapsed.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var fullMsg = message + StringExtensions.FormatUserText("{0} s", elapsedString);
            _logger.Info(fullMsg, Operation.Prepare, details: details);
        }

        /// <summary>
        /// Log the version of TestStand as seen by this plugin.
        /// </summary>
        /// <param name="versionString">TestStand version, formatted as {major}.{minor}.{patch}.{build}.</param>
        private void LogVersion(string versionString)
        {
            _logger.Info("   TestStand version  " + versionString, Operation.Prepare);
        }

        private static string GetLabVIEWVersionString(ILVDistributionInterface lvDistributionInterface)
        {
            // Only Bits32 gives "32-bit"; any other value is reported as "64-bit", and the result
            // reads year, then version string in parentheses, then bitness.
            var archStr = lvDistributionInterface.Bitness == LVAppBitness.Bits32 ? "32-bit" : "64-bit";
            return $"{lvDistributionInterface.LabVIEWVersionYear} ({lvDistributionInterface.LabVIEWVersionString}) {archStr}";
        }
    }
}
