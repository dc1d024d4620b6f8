/*
 * Rewrites the code module paths stored in staged TestStand sequence files so that each one
 * points, relative to its staged sequence file, at where the dependency lands in the stage
 * directory. UpdatePathsInDistributionSequenceFiles flattens the group's items, opens each
 * qualifying staged sequence file for editing, walks its steps and dispatches on adapter type to
 * per-module handlers. Each handler resolves a stored path against the source sequence file with
 * FindFile and maps it to a logical root and a relative path. It rewrites the step only when the
 * new relative path differs and stays under the sequence file's own logical root. One
 * SequenceFilePathData instance is shared by all files; its per-file and per-step fields are
 * overwritten as the walk proceeds, while its sets and lists gather findings that LogResults
 * reports once at the end. For LabVIEW steps with a project, override packed libraries are also
 * rebuilt or touched, at most once per staged project and build specification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.Restricted.FeatureToggles;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Used to modify the step paths of all code modules in a distribution group's sequence files.
    /// Sequence files are updated to point to where they are located in the stage directory.
    /// 
    /// ATTENTION! Code modules that live outside the package are not updated.
    /// 
    /// e.g. 
    /// A root of C:\Program Files\National Instruments # logical name: @INSTRLDIR
    /// A root of C:\Data \Teststand Projects # logical name: @TSPROJECTS 
    /// A root of the staging directory. # logical name: @STAGEDIR
    /// 
    /// Example LabVIEW Override VI (not updated because it's outside the package) 
    /// A VI of C:\Program Files\National Instruments\LabVIEW 2017\example\TestStand\Insert SubSequence.vi
    /// 
    /// Before staging
    /// A project at C:\Data \Teststand Projects \Power Test Plugin.ini
    /// A VI at C:\Data \Teststand Projects \UltraPowerfulSensing\RF Power Sensor Test.seq
    /// A VI at C:\Data \Teststand Projects \UltraPowerfulSensing\Subsequences\Setup RF Power Sensor.seq
    /// A VI at C:\Data \Teststand Projects \ UltraPowerfulSensing\Test VIs\Set Input Range.vi
    /// 
    /// After staging into staging directory
    /// A project at @STAGEDIR\AdditionalSootware\Power Test Plugin.ini
    /// A VI at @STAGEDIR\C:\Data \Teststand Projects\UltraPowerfulSensing\SSequences\RF Power Sensor Test.seq
    /// A VI at @STAGEDIR\C:\Data \Teststand Projects\UltraPowerfulSensing\Subsequences\Setup RF Power Sensor.seq
    /// A VI at @STAGEDIR\C:\Data \Teststand Projects\UltraPowerfulSensing\Test VIs\Set Input Range.vi
    /// 
    /// 
    /// After staging relative VI path updates:
    /// Sequence File location @STAGEDIR\C:\Data \Teststand Projects\UltraPowerfulSensing\SSequences\RF Power Sensor Test.seq
    /// Relative project step path from sequence file in Run VI step in SetupTest callback 
    ///     to the version of "Power Test Plugin.ini" from the staging directory
    ///     ..\..\..\..\AdditionalSootware\Power Test Plugin.ini
    ///
    /// Relative VI step path from sequence file in Run VI step in SetupTest callback 
    ///     to the version of "Setup RF Power Sensor.seq" from the staging directory
    ///     ..\Subsequences\Setup RF Power Sensor.seq
    /// 
    /// Relative VI step path from sequence file in Run VI step in SetupTest callback 
    ///     to the version of "Set Input Range.vi" from the staging directory
    ///     ..\Test VIs\Set Input Range.vi
    ///     
    /// </summary>
    public class SequenceFileStepUpdater
    {
        /// <summary>
        /// Engine wrapper used to unload modules, open sequence files for editing or inspection,
        /// and resolve stored paths with FindFile.
        /// </summary>
        private readonly ITestStandEngine _tsEngineAccessor;
        /// <summary>
        /// Used for container detection, for copying rebuilt override packed libraries and for
        /// setting last write times.
        /// </summary>
        private readonly IFileSystemAccessor _fileSystemAccessor;
        /// <summary>
        /// Turns the stage directory plus a destination relative path into a staged absolute path,
        /// and turns a logical root into the folder name that is combined under the stage
        /// directory.
        /// </summary>
        private readonly ITargetRootDirectoryMapper _targetRootDirectoryMapper;
        private readonly ILogger _logger;
        /// <summary>
        /// Most path writes go through UpdatePathInStepAction, which receives the new path and a
        /// setter lambda for the module property; override binaries are also built through this
        /// collaborator.
        /// </summary>
        private readonly ISequenceFileStepUpdater _sequenceFileStepUpdater;
        /// <summary>
        /// Invoked each time the LabVIEW distribution interface is needed, which in this class
        /// happens only when a build specification's output path is redirected.
        /// </summary>
        private readonly Func<ILVDistributionInterface> _getLvDistributionInterface;

        /// <summary>
        /// Stores the collaborators without checking them; no work happens until
        /// UpdatePathsInDistributionSequenceFiles is called.
        /// </summary>
        public SequenceFileStepUpdater(ITestStandEngine tsEngineAccessor, IFileSystemAccessor fileSystemAccessor,
            ITargetRootDirectoryMapper targetRootDirectoryMapper, ISequenceFileStepUpdater sequenceFileStepUpdater,
            ILogger logger, Func<ILVDistributionInterface> getLvDistributionInterface)
        {
            _tsEngineAccessor = tsEngineAccessor;
            _fileSystemAccessor = fileSystemAccessor;
            _targetRootDirectoryMapper = targetRootDirectoryMapper;
            _logger = logger;
            _sequenceFileStepUpdater = sequenceFileStepUpdater;
            _getLvDistributionInterface = getLvDistributionInterface;
        }

        /// <summary>
        /// Entry point: processes every qualifying sequence file in the group, then logs the
        /// collected findings. A failure inside one file's open, step or save phase is logged and
        /// ends work on that file only, so the remaining files are still processed. Exceptions
        /// raised outside those per-file handlers propagate to the caller.
        /// </summary>
        public void UpdatePathsInDistributionSequenceFiles(IDistributionGroup distributionGroup,
            string stageDirectoryFullPath, ILabVIEWResultsMapper labviewResultsMapper,
            TestStandUserOptions tsUserOptions)
        {
            // Flattens the items of every distribution into one sequence. This is a deferred LINQ
            // query, so each later search over data.DistributionItems enumerates the distributions
            // again.
            var distributionItems = distributionGroup.Distributions.SelectMany(distribution => distribution.DistributionItems, (distribution, distributionItem) => distributionItem);
            // Sequence file path are relative already and won't be found on disk when we call FindFileEx.
            var pathMapper = new SourceToDestinationPathMapper(distributionItems, labviewResultsMapper,
                _targetRootDirectoryMapper);
            // Created once for the whole group, so the dependency lists, custom step type names,
            // updated-PPL keys and Python findings accumulate across every sequence file.
            var data = new SequenceFilePathData(distributionItems, stageDirectoryFullPath, pathMapper,
                labviewResultsMapper, tsUserOptions);

            // Runs once, before any sequence file in the group is opened for editing.
            _tsEngineAccessor.UnloadAllModules();
            foreach (var distribution in distributionGroup.Distributions)
            {
                foreach (var distributionItem in distribution.DistributionItems)
                {
                    // The as cast yields null for items that are not file items, and
                    // ShouldUpdateSequenceFilePaths rejects those.
                    var fileItem = distributionItem as IDistributionFileItem;
                    if (ShouldUpdateSequenceFilePaths(fileItem))
                    {
                        // Only the current file is set here. Step, SourceSequenceFile and the
                        // override fields are set further down and keep their last values until
                        // they are overwritten.
                        data.SequenceFileDistributionItem = fileItem;
                        UpdatePathsInSequenceFile(data);
                    }
                }
            }
            // Called once after all files, so each warning lists findings from the whole group
            // rather than from one file.
            LogResults(data);
        }

        #region Utilities

        /// <summary>
        /// True only for non-null file items marked ProcessDuringStaging whose source path
        /// TestStandUtility recognizes as a sequence file; every other item in the group is left as
        /// staged.
        /// </summary>
        private bool ShouldUpdateSequenceFilePaths(IDistributionFileItem fileItem)
        {
            return fileItem != null && fileItem.ProcessDuringStaging &&
                   TestStandUtility.IsSequenceFile(fileItem.SourceAbsolutePath);
        }

        #endregion Utilities

        #region Private Methods

        /// <summary>
        /// Edits the staged copy of one sequence file and loads the source copy only for
        /// inspection, so stored relative paths are resolved from the source layout but written
        /// into the staged file. Each phase (open, rewrite steps, save) has its own handler that
        /// logs and returns, so a failure in one phase skips the later ones. The finally block
        /// releases the file whenever it was opened, including after those returns.
        /// </summary>
        private void UpdatePathsInSequenceFile(SequenceFilePathData data)
        {
            // Absolute path of the staged sequence file, built from the stage directory and the
            // item's DestinationRelativePath.
            var destSequenceFileFullPath =
                _targetRootDirectoryMapper.GetTargetStagePath(data.StageDirectory,
                    data.SequenceFileDistributionItem.DestinationRelativePath);

            // Stays null if opening fails; this is how the finally block knows there is nothing to
            // release.
            SequenceFile destinationSequenceFile = null;
            try
            {
                try
                {
                    destinationSequenceFile =
                        TestStandUtility.GetSequenceFileForEditing(destSequenceFileFullPath, _tsEngineAccessor);
                }
                catch (Exception ex)
                {
                    var errorDetails = TestStandUtility.GetDetailsForGetSequenceFileException(destSequenceFileFullPath, ex);
                    _logger.LogMessage(MessageMetadata.CouldNotLoadATeststandSequenceFile, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                            logDetails: LogDetails.CreateTable(errorDetails, false));
                    // Returning here still runs the finally block, which does nothing because the
                    // file was never opened.
                    return;
                }

                try
                {
                    // The source file is passed to every FindFile call as the context for
                    // resolving the steps' stored paths, which still describe the source layout.
                    data.SourceSequenceFile =
                        _tsEngineAccessor.GetSequenceFileForInspection(data.SequenceFileDistributionItem.SourceAbsolutePath);
                    // Steps come from the staged file, so the module objects the handlers modify
                    // belong to the file that is saved below.
                    var steps = TestStandUtility.GetSteps(destinationSequenceFile);
                    foreach (var step in steps)
                    {
                        data.Step = step;
                        // Any exception from a handler lands in the catch below and stops
                        // processing of this file's remaining steps. That includes the
                        // HandledException thrown after a PPL rebuild, VI lookup or timestamp
                        // failure.
                        UpdateStepPaths(data);
                        // Substeps are scanned only to collect custom step type names for the
                        // final report; their paths are not rewritten here.
                        foreach (var subStep in TestStandUtility.GetSubSteps(step))
                        {
                            if (TestStandUtility.IsCustomStepType(subStep))
                            {
                                data.CustomStepTypeNames.Add(subStep.StepType.Name);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // data.Step still holds the step that was being handled when the exception was
                    // thrown, so the logged details point at that step.
                    var errorDetails =
                        TestStandUtility.GetDetailsOfStepForLogMessage(data.Step,
                            data.SequenceFileDistributionItem.DestinationRelativePath);
                    errorDetails.Add(new[] { "Additional details: ", ex.Message });
                    _logger.LogMessage(MessageMetadata.TeststandFixLinksFailed, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                        logDetails: LogDetails.CreateTable(errorDetails));
                    // Returning here skips the save, so this method does not write the partial
                    // edits of this file; the file is still released in the finally block.
                    return;
                }

                try
                {
                    // Reached only after every step was processed without an exception.
                    TestStandUtility.SaveSequenceFile(destinationSequenceFile);
                }
                catch (Exception ex)
                {
                    var errorDetails = TestStandUtility.GetDetailsForGetSequenceFileException(destSequenceFileFullPath, ex);
                    _logger.LogMessage(MessageMetadata.TeststandSequenceFileSaveFailed, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                        logDetails: LogDetails.CreateTable(errorDetails, false));
                    return;
                }
            }
            finally
            {
                // Release failures are logged but not rethrown, so the caller moves on to the next
                // sequence file.
                if (destinationSequenceFile != null)
                {
                    try
                    {
                        TestStandUtility.ReleaseSequenceFileOpenedForEditing(destinationSequenceFile, _tsEngineAccessor);
                    }
                    catch (Exception ex)
                    {
                        var errorDetails = TestStandUtility.GetDetailsForGetSequenceFileException(destSequenceFileFullPath, ex);
                        _logger.LogMessage(MessageMetadata.TeststandSequenceFileReleaseFailed, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                            logDetails: LogDetails.CreateTable(errorDetails, false));
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the step's adapter key name. The first matching check wins, and steps of
        /// any other adapter are left untouched.
        /// </summary>
        private void UpdateStepPaths(SequenceFilePathData data)
        {
            var adapterKeyName = data.Step.AdapterKeyName;

            if (TestStandUtility.IsCviOrDllAdapter(adapterKeyName))
            {
                UpdateCviOrDllAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsLabVIEWAdapter(adapterKeyName))
            {
                UpdateLabVIEWAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsSequenceAdapter(adapterKeyName))
            {
                UpdateSequenceCallAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsDotNetAdapter(adapterKeyName))
            {
                UpdateDotNetAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsHtBasicAdapter(adapterKeyName))
            {
                UpdateHtBasicAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsAutomationAdapter(adapterKeyName))
            {
                UpdateAutomationAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsNoneAdapter(adapterKeyName))
            {
                UpdateNoneAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsPythonAdapter(adapterKeyName))
            {
                UpdatePythonAdapterStepPaths(data);
            }
        }

        /// <summary>
        /// CVI and DLL steps carry four independent path properties. Each one is resolved and
        /// rewritten on its own, so one unresolved path does not stop the others.
        /// </summary>
        private void UpdateCviOrDllAdapterStepPaths(SequenceFilePathData data)
        {
            // Direct cast: a module of another type throws InvalidCastException, which the
            // per-file step handler logs.
            var cModule = (CommonCModule)data.Step.Module;

            var existingPath = cModule.ModulePath;
            // existingPath is passed by ref and is replaced with the new relative path only when
            // the method returns true.
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => cModule.ModulePath = p);
            }

            existingPath = cModule.ProjectFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => cModule.ProjectFilePath = p);
            }

            existingPath = cModule.SourceFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => cModule.SourceFilePath = p);
            }

            existingPath = cModule.WorkspaceFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => cModule.WorkspaceFilePath = p);
            }
        }

        /// <summary>
        /// Rewrites the module path. When the step does not use adapter settings for its
        /// interpreter session, it also records the interpreter settings for the final report.
        /// </summary>
        private void UpdatePythonAdapterStepPaths(SequenceFilePathData data)
        {
            PythonModule pyModule = (PythonModule)data.Step.Module;

            var existingPath = pyModule.ModulePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => pyModule.ModulePath = p);
            }

            if (!pyModule.UseAdapterSettingsForInterpreterSession)
            {
                var virtualEnvPath = pyModule.PythonVirtualEnvironmentPath;
                // Both values are read only for reporting and are never rewritten.
                var interpreterVersion = pyModule.PythonVersion;

                // We imply we've found a python step, so track it in any case
                data.StepSpecificData.PythonInterpreterVersions.Add(interpreterVersion);

                if (!string.IsNullOrEmpty(virtualEnvPath)) // Ensure virtual environments are copied/built
                {
                    data.StepSpecificData.PythonVirtualEnvironmentPaths.Add(virtualEnvPath);
                }
            }
        }

        /// <summary>
        /// Shares UpdateLabVIEWModulePaths with Run VI Asynchronously steps, which reach it with
        /// the module taken from their VIModule property.
        /// </summary>
        private void UpdateLabVIEWAdapterStepPaths(SequenceFilePathData data)
        {
            LabVIEWModule module = (LabVIEWModule)data.Step.Module;
            UpdateLabVIEWModulePaths(module, data);
        }

        /// <summary>
        /// The Express VI check comes before the call type, so an Express VI is handled as an
        /// exported VI whatever its call type. Call types not listed here are left untouched.
        /// </summary>
        private void UpdateLabVIEWModulePaths(LabVIEWModule module, SequenceFilePathData data)
        {
            if (TestStandUtility.IsLabVIEWModuleAnExpressVI(module))
            {
                UpdateLabVIEWExportedVIPath(module, data);
            }
            else if (module.CallType == LabVIEWCallTypes.VICall)
            {
                UpdateLabVIEWVICallPaths(module, data);
            }
            else if (module.CallType == LabVIEWCallTypes.ClassMemberCall)
            {
                UpdateLabVIEWClassMemberCallPaths(module, data);
            }
            else if (module.CallType == LabVIEWCallTypes.PropertyNodeCall)
            {
                UpdateLabVIEWPropertyNodeCallPaths(module, data);
            }
        }

        /// <summary>
        /// Maps the sequence file item and the step directly through the path mapper, without first
        /// resolving a stored path with FindFile, then writes the result to VIPath.
        /// </summary>
        private void UpdateLabVIEWExportedVIPath(LabVIEWModule module, SequenceFilePathData data)
        {
            if (data.PathMapper.GetDestinationPath(data.SequenceFileDistributionItem, data.Step,
                out string destinationLogicalRoot, out string destinationRelativePathFromRoot))
            {
                // Starts empty instead of from module.VIPath, so the current VIPath plays no part
                // in the comparison that decides whether to write.
                var existingPath = string.Empty;
                if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data, destinationLogicalRoot,
                    destinationRelativePathFromRoot))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => module.VIPath = p);
                }
            }
        }

        /// <summary>
        /// path is resolved from the source sequence file. If the staged project needs a different
        /// relative path, path is replaced by it and written to ProjectPath, and the two dependent
        /// properties are restored afterwards.
        /// </summary>
        private void UpdateLabVIEWProjectPath(LabVIEWModule module, string path, SequenceFilePathData data)
        {
            if (PathFromStagedSequenceFileToLvProjectHasChanged(ref path, data))
            {
                // Captured before the write because setting ProjectPath can reset dependent
                // properties through change handlers.
                var originalBuildSpecName = module.BuildSpecificationName;
                // Need to make a copy since it will likely be cleared when the property is updated (on property changed handlers)
                var originalOverrideBinaryPath = module.OverrideBinaryProjectPath;
                _sequenceFileStepUpdater.UpdatePathInStepAction(path, p => module.ProjectPath = p);

                // Reset the property to trigger a update of the relative path.
                module.BuildSpecificationName = originalBuildSpecName;
                module.OverrideBinaryProjectPath = originalOverrideBinaryPath;
            }
        }

        /// <summary>
        /// Returns the staged absolute path of the first distribution file item whose source path
        /// equals sourceFullPath. First throws InvalidOperationException when nothing matches.
        /// </summary>
        private string GetStageFullPath(string sourceFullPath, SequenceFilePathData data)
        {
            var distributionFile =
                data.DistributionItems.OfType<IDistributionFileItem>()
                    .Where(di => di.SourceAbsolutePath.PathEquals(sourceFullPath)).First();
            return _targetRootDirectoryMapper.GetTargetStagePath(data.StageDirectory,
                distributionFile.DestinationRelativePath);
        }

        /// <summary>
        /// pplToRebuild is the staged location that is built or touched first. samePplFullPaths are
        /// the other staged locations of the same library, and each receives either a copy of the
        /// rebuilt file or the same timestamp update.
        /// </summary>
        private void UpdateStagedOverridePpls(LabVIEWModule module, SequenceFilePathData data, string pplToRebuild, IEnumerable<string> samePplFullPaths)
        {
            // origin path for tsmod's staged in Teststand/Code Modules belonging to an lvproj might end up being <...>/vi.lib/ folder in TestStand files.
            // Rebuilding ppl in the proper location; and copying it is the proper way to handle the Teststand sequences check against identical files when they're opened.
            if (data.TSUserOptions.RebuildOverridePpls)
            {
                RebuildOverridePpl(module, data, pplToRebuild);
                foreach (var samePplFullPath in samePplFullPaths)
                {
                    // Copies happen only after RebuildOverridePpl returns; a rebuild failure
                    // throws before any copy is made.
                    _fileSystemAccessor.CopyFile(pplToRebuild, samePplFullPath);
                }
            }
            else
            {
                // Instead of rebuilding the ppl; we need to update file's last write time just like we do the distribution
                // files with "Update Destination File" or "Copy Always".
                UpdateLastWriteTime(pplToRebuild);
                foreach (var samePplFullPath in samePplFullPaths)
                {
                    UpdateLastWriteTime(samePplFullPath);
                }
            }
        }

        /// <summary>
        /// The build target is the full staged path of the PPL. The build itself is delegated to
        /// the updater, with the module's BuildBinary method as the action.
        /// </summary>
        private void RebuildOverridePpl(LabVIEWModule module, SequenceFilePathData data, string newOverridePplFullPath)
        {
            // There is no target folder required to build an override PPL - LabVIEW will also build LabVIEW EXE's without specifying this - it assumes the current dir.
            // We need this to be able to call it with an absolute path mapped for the Code Modules directory with relative path kept same as override ppl.

            try
            {
                _sequenceFileStepUpdater.LvModuleBuildBinary(newOverridePplFullPath, module.BuildBinary);
            }
            catch (Exception e)
            {
                var errorDetails = TestStandUtility.GetDetailsOfStepForLogMessage(data.Step,
                    data.SequenceFileDistributionItem.DestinationRelativePath);
                errorDetails.Add(new[] { "Additional details: ", e.Message });
                _logger.LogMessage(MessageMetadata.CannotRebuildPackedProjectLibraryDefinedInTeststandOverrideModuleDialog, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                   arguments: data.OriginalOverrideBinaryPath, 
                   logDetails: LogDetails.CreateTable(errorDetails));
                // Rethrown as HandledException after logging. It reaches the per-file handler in
                // UpdatePathsInSequenceFile, which stops that file without saving it.
                throw new HandledException(MessageMetadata.CannotRebuildPackedProjectLibraryDefinedInTeststandOverrideModuleDialog.Message, e);
            }
        }

        /// <summary>
        /// Sets the file's last write time to the current local time. Exceptions accepted by
        /// ExceptionFilter.IO are logged and rethrown as HandledException; any other exception
        /// passes through unchanged.
        /// </summary>
        private void UpdateLastWriteTime(string filePath)
        {
            try
            {
                _fileSystemAccessor.SetLastWriteTime(filePath, DateTime.Now);
            }
            catch (Exception ex) when (ExceptionFilter.IO(ex))
            {
                _logger.LogMessage(MessageMetadata.CannotSetFileLastWriteTime, Operation.DistributionBuildToSourcePluginStep, Duration.Zero, arguments: filePath);
                throw new HandledException(MessageMetadata.CannotSetFileLastWriteTime.Message, ex);
            }
        }

        /// <summary>
        /// Succeeds only when three steps succeed in order. First, the recorded project path
        /// resolves against the source sequence file. Second, the override PPL is found among the
        /// project's dependencies. Third, the results mapper returns the PPL's new paths. On
        /// failure both outputs are null.
        /// </summary>
        private bool TryGetStagePaths(SequenceFilePathData data, out string stageLvProjectFullPath,
            out List<string> stageOverridePplFullPaths)
        {
            if (_tsEngineAccessor.FindFile(data.OriginalRelativeProjectPath, out string sourceLvProjectFullPath, data.SourceSequenceFile)
                && TryGetSourceOverridePplFullPath(sourceLvProjectFullPath, data, out var sourceOverridePplFullPath)
                && data.LabviewResultsMapper.TryGetNewPathsFromPathTransforms(sourceOverridePplFullPath, out var newPplPaths))
            {
                stageOverridePplFullPaths = newPplPaths;
                // A match for this path exists at this point, because
                // TryGetSourceOverridePplFullPath already found a distribution item with this
                // exact source path.
                stageLvProjectFullPath = GetStageFullPath(sourceLvProjectFullPath, data);
                return true;
            }

            stageOverridePplFullPaths = null;
            stageLvProjectFullPath = null;
            return false;
        }

        /// <summary>
        /// Locates the source file of the override PPL by searching the VI-type transient
        /// dependencies of the project's source item. Returns false with a null output when the
        /// project is not among the distribution items or when no dependency matches.
        /// </summary>
        private bool TryGetSourceOverridePplFullPath(string sourceLvProjectFullPath, SequenceFilePathData data, out string sourceOverridePplFullPath)
        {
            if (!TryGetLVProjectSourceItemFromDistributionItems(sourceLvProjectFullPath, data, out var lvProjectSourceItem))
            {
                var details = LogDetails.CreateList(
                    new[]
                    {
                        $"Source Sequence File: {data.SourceSequenceFile.Path}",
                        $"Step Name: {data.Step.Name}",
                        $"Original Project Relative Path: {data.OriginalRelativeProjectPath}",
                        $"Original Override Binary Path: {data.OriginalOverrideBinaryPath}",
                        $"Source LV Project Path: {sourceLvProjectFullPath}"
                    });
                // Logged through the internal channel only. The caller then skips the PPL update,
                // and the step's other paths are still rewritten.
                _logger.Internal("Unable to find LabVIEW project source item for override PPL.", logDetails: details);
                sourceOverridePplFullPath = null;
                return false;
            }

            var overridePplRelativePath = data.OriginalOverrideBinaryPath;
            // When overridePplRelativePath referencing other folders through "../../" and such;
            // it will be shadow-copied as overridePplDefaultPath.FullPath starting from named origin & relative path;
            // but we need to translate it into what it is on the disk right now.
            // The same translation happens for intentional relative paths from Dependencies folder going out to Teststand Projects; and needs much care. 
            if (overridePplRelativePath.Contains("..") && _tsEngineAccessor.FindFile(overridePplRelativePath, out string overridePplFullPath, data.SourceSequenceFile))
            {
                overridePplRelativePath = overridePplFullPath;
            }

            // Only VI-type dependencies are considered. They are examined in enumeration order,
            // and the first match wins.
            var viDependencies = lvProjectSourceItem.TransientDependencies
                .Where(dependency => dependency.TransientDependencyType == TransientDependencyType.Vi);
            foreach (var viDependency in viDependencies)
            {
                string relativePath;
                string relativePathToContainer;
                ContainerType containerType;
                // Re-evaluated on every iteration from the same input, which also undoes the
                // file-name reduction made in the project-file branch below.
                TestStandUtility.IsPathInContainer(overridePplRelativePath, out relativePath, out relativePathToContainer, out containerType);

                if (TestStandUtility.IsLabVIEWPackedLibrary(viDependency.SourcePath))
                {
                    // Suffix match on the packed library's source path. A packed library that does
                    // not match is skipped, and the search continues with the next dependency.
                    if (viDependency.SourcePath.PathEndsWith(relativePath))
                    {
                        sourceOverridePplFullPath = viDependency.SourcePath;
                        return true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else if (TestStandUtility.IsLabVIEWProjectFile(viDependency.SourcePath))
                {
                    // search for the file name in the tested library's container dependencies
                    relativePath = NiLongPath.GetFileName(relativePath);
                    // Inside a project dependency only the file name is compared, so the first
                    // nested dependency whose path ends with that name is returned, whatever
                    // folder it sits in.
                    var containedPackedLibrary = viDependency.TransientDependencies
                        .Where(dependency => dependency.SourcePath.PathEndsWith(relativePath));
                    foreach (var packedLibrary in containedPackedLibrary)
                    {
                        sourceOverridePplFullPath = packedLibrary.SourcePath;
                        return true;
                    }
                }
            }
            sourceOverridePplFullPath = null;
            return false;
        }

        /// <summary>
        /// Returns the source item of the first distribution file item whose source path equals the
        /// project path. Returns false when there is no such item or when its SourceItem is null.
        /// </summary>
        private static bool TryGetLVProjectSourceItemFromDistributionItems(string sourceLvProjectFullPath,
            SequenceFilePathData data, out ISourceItem lvProjectSourceItem)
        {
            var distributionFileItem = data.DistributionItems.OfType<IDistributionFileItem>()
                .FirstOrDefault(distributionItem =>
                    distributionItem.SourceAbsolutePath.PathEquals(sourceLvProjectFullPath));
            lvProjectSourceItem = distributionFileItem?.SourceItem;
            return lvProjectSourceItem != null;
        }

        /// <summary>
        /// Refreshes the override PPL first, then rewrites the module's override paths. With a
        /// calling-context project, the override project path is rewritten and the updater is
        /// handed the override binary path recorded before the project path changed. Otherwise the
        /// recorded binary path is resolved on its own, with the container check, and rewritten if
        /// it moved.
        /// </summary>
        private void UpdateLabVIEWOverridePplPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            UpdateOverridePplAndBuildSpec(module, data);
            // Update overridePPLs if they are within the project being copied
            if (TestStandUtility.HasLabVIEWOverridePplCallingContextProject(module))
            {
                string existingPath = module.OverrideBinaryProjectPath;
                if (PathFromStagedSequenceFileToLvProjectHasChanged(ref existingPath, data))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath,
                        p => module.OverrideBinaryProjectPath = p);
                    // When the staged path changes, we need to also update the ppl within the project. 
                    _sequenceFileStepUpdater.UpdatePathInStepAction(data.OriginalOverrideBinaryPath,
                        p => SetModuleOverrideBinaryPath(module, p));
                }
            }
            else
            {
                // try to access the binary
                var existingPath = data.OriginalOverrideBinaryPath;

                // An unset recorded path is skipped before any file lookup.
                if (!string.IsNullOrEmpty(existingPath) && PathFromStagedSequenceFileToVIHasChanged(ref existingPath, data))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath,
                        p => SetModuleOverrideBinaryPath(module, p));
                }
            }
        }

        /// <summary>
        /// Chooses the property by call type; for any other call type the new path is dropped.
        /// </summary>
        private void SetModuleOverrideBinaryPath(LabVIEWModule module, string newPath)
        {
            switch (module.CallType)
            {
                case LabVIEWCallTypes.VICall:
                    module.OverrideBinaryVIPath = newPath;
                    break;
                case LabVIEWCallTypes.ClassMemberCall:
                    module.OverrideBinaryClassPath = newPath;
                    break;
            }
        }

        /// <summary>
        /// Keyed by staged project path and build specification name. When several steps or files
        /// share one project and specification, the output path is redirected and the PPL is
        /// rebuilt or touched only the first time.
        /// </summary>
        private void UpdateOverridePplAndBuildSpec(LabVIEWModule module, SequenceFilePathData data)
        {
            if (TryGetStagePaths(data, out var stageLvProjectFullPath, out var stageOverridePplFullPaths))
            {
                var buildSpecName = module.BuildSpecificationName;
                if (!HasOverridePplBeenUpdated(data, stageLvProjectFullPath, buildSpecName))
                {
                    // We need to update the PPL only once so that the tests can check the PPL remains intact in 
                    // subsequent distributions that are supposed to be copied later. The PPLs located in different
                    // commands are distinct for the first built distribution, but any other command will update
                    // the same PPL.
                    try
                    {
                        // The first staged path is the build target. It is removed so that the
                        // remaining entries are exactly the extra locations that receive copies or
                        // timestamp updates.
                        var newOverridePplFullPath = stageOverridePplFullPaths[0];
                        stageOverridePplFullPaths.RemoveAt(0);

                        var stageOverridePplDirPath = NiLongPath.GetDirectoryName(newOverridePplFullPath);
                        // Points the build specification's output at the folder of the first
                        // staged PPL; for example, a target of Stage\Libs\A.lvlibp gives
                        // Stage\Libs.
                        _getLvDistributionInterface().UpdateBuildSpecificationOutputPath(stageLvProjectFullPath,
                            buildSpecName, stageOverridePplDirPath);

                        UpdateStagedOverridePpls(module, data, newOverridePplFullPath, stageOverridePplFullPaths);
                        // Recorded only after the output path change and the rebuild or touch
                        // succeed, so a failure leaves the key unset.
                        SetOverridePplHasBeenUpdated(data, stageLvProjectFullPath, buildSpecName);
                    }
                    catch (ViCallException ex)
                    {
                        // Only ViCallException is logged here, with the specification and project
                        // names, and then rethrown as HandledException. Other exception types pass
                        // through to the per-file handler.
                        _logger.LogMessage(MessageMetadata.InvalidBuildSpecificationInTeststandModuleOverrideSettings, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                            arguments: new[] { buildSpecName, stageLvProjectFullPath });
                        throw new HandledException("Failed to update PPL Override Build Specification", ex);
                    }
                }
                // if this has already been updated we don't need to do anything here
            }
        }

        /// <summary>
        /// Tuple equality compares both strings ordinally, so keys whose paths differ only in
        /// letter case count as different.
        /// </summary>
        private bool HasOverridePplBeenUpdated(SequenceFilePathData data, string stageLvProjectFullPath,
            string buildSpecName)
        {
            var updatedPpl = new Tuple<string, string>(stageLvProjectFullPath, buildSpecName);
            return data.UpdatedOverridePpls.Contains(updatedPpl);
        }

        private void SetOverridePplHasBeenUpdated(SequenceFilePathData data,
            string stageLvProjectFullPath, string buildSpecName)
        {
            var updatedPpl = new Tuple<string, string>(stageLvProjectFullPath, buildSpecName);
            data.UpdatedOverridePpls.Add(updatedPpl);
        }

        /// <summary>
        /// With a project, the override binary and project paths are recorded in the shared data
        /// before ProjectPath is rewritten, because the override-PPL logic later resolves them
        /// against the source layout. Without a project, the VI path is resolved with the container
        /// check and rewritten.
        /// </summary>
        private void UpdateLabVIEWVICallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                data.OriginalOverrideBinaryPath = module.OverrideBinaryVIPath;
                data.OriginalRelativeProjectPath = module.ProjectPath;
                UpdateLabVIEWProjectPath(module, module.ProjectPath, data);
                // The override PPL handling runs only when the feature toggle is on; the project
                // path is rewritten either way.
                if (TestStandFeatureToggles.IsOverridePplsEnabled)
                {
                    UpdateLabVIEWOverridePplPaths(module, data);
                }
            }
            else
            {
                var existingPath = module.VIPath;

                if (PathFromStagedSequenceFileToVIHasChanged(ref existingPath, data))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath,
                        p => module.VIPath = p);
                }
            }
        }

        /// <summary>
        /// Same split as the VI call handler, except that the override binary comes from
        /// OverrideBinaryClassPath and, without a project, ClassPath is the path rewritten.
        /// </summary>
        private void UpdateLabVIEWClassMemberCallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                data.OriginalOverrideBinaryPath = module.OverrideBinaryClassPath;
                data.OriginalRelativeProjectPath = module.ProjectPath;
                UpdateLabVIEWProjectPath(module, module.ProjectPath, data);
                if (TestStandFeatureToggles.IsOverridePplsEnabled)
                {
                    UpdateLabVIEWOverridePplPaths(module, data);
                }
            }
            else
            {
                var existingPath = module.ClassPath;
                // If the class path cannot be resolved against the source sequence file, the step
                // is left unchanged.
                if (_tsEngineAccessor.FindFile(existingPath, out var absPathToLvFileInQuestion, data.SourceSequenceFile))
                {
                    // A class inside a container is rewritten as the container's new relative path
                    // followed by the class's path inside the container.
                    if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, absPathToLvFileInQuestion, out string absolutePathToContainer, out string pathInContainer, out ContainerType containerType))
                    {
                        // Current file is in a container. Update based off what is in the container
                        if (PathFromStagedSequenceFileToContainerHasChanged(ref existingPath, data, absolutePathToContainer, pathInContainer))
                        {
                            _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => module.ClassPath = p);
                        }
                    }
                    else
                    {
                        if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
                        {
                            _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => module.ClassPath = p);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites ClassPath as a plain dependency, without the container check used for class
        /// member calls.
        /// </summary>
        private void UpdateLabVIEWPropertyNodeClassPath(LabVIEWModule module, SequenceFilePathData data)
        {
            var existingPath = module.ClassPath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref existingPath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(existingPath, p => module.ClassPath = p);
            }
        }

        /// <summary>
        /// Called before any path of a property node step is rewritten.
        /// </summary>
        private void ClearPropertyNodeEmbeddedVI(LabVIEWModule module)
        {
            module.ImportVI(string.Empty, ImportVITypes.PropertyNode, 0);
        }

        /// <summary>
        /// Clears the embedded VI, then updates the project, class and standalone VI links in that
        /// order. Each link is checked and rewritten independently of the others.
        /// </summary>
        private void UpdateLabVIEWPropertyNodeCallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            // ProjectPath is read before the import call, so the project update works from the
            // value the step had on entry.
            var path = module.ProjectPath;
            // The "Embbeded Class VI" will refer back to the project for an unresolved. Since we are updating the project path
            // in the step intentionally to the ini path this can cause our staged projec to look at the SSequences application directory
            // which is incorrect.
            ClearPropertyNodeEmbeddedVI(module);

            // Update project linking
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                UpdateLabVIEWProjectPath(module, path, data);
            }

            // Update class linking
            if (TestStandUtility.LabVIEWPropertyNodeCallsClass(module))
            {
                UpdateLabVIEWPropertyNodeClassPath(module, data);
            }

            // Update standalone VI linking
            UpdateLabVIEWExportedVIPath(module, data);
        }

        /// <summary>
        /// Sequence adapter steps are handled in one of two ways. Run VI Asynchronously steps have
        /// an embedded LabVIEW module that is handled like a LabVIEW step; all other steps are
        /// handled as ordinary sequence calls.
        /// </summary>
        private void UpdateSequenceCallAdapterStepPaths(SequenceFilePathData data)
        {
            if (TestStandUtility.IsRunVIAsynchronouslyStep(data.Step))
            {
                UpdateRunVIAsynchronouslyStepPaths(data);
            }
            else
            {
                UpdateSequenceCallStepPaths(data);
            }
        }

        /// <summary>
        /// Only assemblies referenced by file path are rewritten. SetAssembly receives the original
        /// location kind, so only the path changes.
        /// </summary>
        private void UpdateDotNetAdapterStepPaths(SequenceFilePathData data)
        {
            var dotNetModule = (DotNetModule)data.Step.Module;
            dotNetModule.GetAssembly(out var assemblyLocation, out var assemblyPath);
            // Only AssemblyFilePath should be evaluated as path since AssemblyName & AssemblyClass refer to the GAC.
            if (assemblyLocation == DotNetModuleAssemblyLocations.AssemblyFilePath)
            {
                if (PathFromStagedSequenceFileToDependencyHasChanged(ref assemblyPath, data))
                {
                    //After updating the assembly path, original's location (filepath, assembly) needs to be passed along.
                    _sequenceFileStepUpdater.UpdatePathInStepAction(assemblyPath,
                        p => dotNetModule.SetAssembly(assemblyLocation, p));
                }
            }
        }

        /// <summary>
        /// HTBasic steps have one rewritable path, the subroutine file.
        /// </summary>
        private void UpdateHtBasicAdapterStepPaths(SequenceFilePathData data)
        {
            var htbModule = (HTBasicModule)data.Step.Module;

            var filePath = htbModule.SubroutineFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref filePath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(filePath, p => htbModule.SubroutineFilePath = p);
            }
        }

        private void UpdateAutomationAdapterStepPaths(SequenceFilePathData data)
        {
            // Automation steps have one rewritable path, FilePath.
            var automationModule = (ActiveXModule)data.Step.Module;

            var filePath = automationModule.FilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref filePath, data))
            {
                _sequenceFileStepUpdater.UpdatePathInStepAction(filePath, p => automationModule.FilePath = p);
            }
        }

        /// <summary>
        /// Step kinds are checked in a fixed order, and the first match returns. None-adapter steps
        /// that match none of these kinds are left unchanged.
        /// </summary>
        private void UpdateNoneAdapterStepPaths(SequenceFilePathData data)
        {
            if (TestStandUtility.IsPropertyLoaderStep(data.Step))
            {
                UpdatePropertyLoaderStepPaths(data);
                return;
            }

            if (TestStandUtility.IsLegacyPropertyLoaderStep(data.Step))
            {
                // Legacy property loader, Call Executable and CSV steps share
                // GenericUpdateStepPath; they differ only in the GenericStepUpdater that reads and
                // writes their path.
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.LegacyPropertyLoader);
                return;
            }

            if (TestStandUtility.IsDeployLibraryStep(data.Step))
            {
                UpdateDeployLibraryStepPaths(data);
                return;
            }

            if (TestStandUtility.IsCallExecutableStep(data.Step))
            {
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.Executable);
                return;
            }

            if (TestStandUtility.IsCsvStep(data.Step))
            {
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.Csv);
                return;
            }
        }

        /// <summary>
        /// A property loader step can list several sources. Each source object, taken by offset
        /// from 0 up to the count minus one, is rewritten independently.
        /// </summary>
        private void UpdatePropertyLoaderStepPaths(SequenceFilePathData data)
        {
            var propertyLoaderSources = TestStandUtility.GetPropertyLoaderSources(data.Step);
            var numPropertyLoadSourceCollection = propertyLoaderSources.GetNumElements();

            for (int i = 0; i < numPropertyLoadSourceCollection; ++i)
            {
                var sourceItem = propertyLoaderSources.GetPropertyObjectByOffset(i, (int)PropertyOptions.PropOption_NoOptions);
                GenericUpdateStepPath(data, sourceItem, GenericStepUpdater.PropertyLoader);
            }
        }

        /// <summary>
        /// Rewrites every library entry of a deploy library step. Entries whose path comes back
        /// null or empty from GetLibraryPath are skipped.
        /// </summary>
        private void UpdateDeployLibraryStepPaths(SequenceFilePathData data)
        {
            var libsPropertyObject = TestStandUtility.GetLibrariesPropertyObject(data.Step);
            var numLibsCollection = libsPropertyObject.GetNumElements();
            for (var libraryIndex = 0; libraryIndex < numLibsCollection; ++libraryIndex)
            {
                var library = libsPropertyObject.GetPropertyObjectByOffset(libraryIndex, (int)PropertyOptions.PropOption_NoOptions);
                string libraryPath = TestStandUtility.GetLibraryPath(library, data.Step, _tsEngineAccessor, _logger, Operation.DistributionBuildToSourcePluginStep, false);
                if (!string.IsNullOrEmpty(libraryPath) && PathFromStagedSequenceFileToDependencyHasChanged(ref libraryPath, data))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(libraryPath, p => SetLibraryPath(library, p));
                }
            }
        }

        /// <summary>
        /// Writes the path wrapped in double quotes; for example, ..\Libs\A.lvlib is stored as
        /// "..\Libs\A.lvlib".
        /// </summary>
        private void SetLibraryPath(PropertyObject library, string path)
        {
            library.SetValString("LibraryPath", (int)PropertyOptions.PropOption_NoOptions, "\"" + path + "\"");
        }

        /// <summary>
        /// Reads the stored path through the given updater with findFile false, resolves it with
        /// the dependency check here, and writes any new path back through the same updater.
        /// </summary>
        private void GenericUpdateStepPath(SequenceFilePathData data, PropertyObject sourcePropertyObject,
            GenericStepUpdater genericStepUpdater)
        {
            var path = genericStepUpdater.GetStepPath(data.Step, sourcePropertyObject, _tsEngineAccessor,
                Operation.DistributionBuildToSourcePluginStep, _logger, findFile: false, out var _);
            // An empty path, such as one from an expression that cannot be evaluated, is skipped.
            if (!string.IsNullOrEmpty(path) && PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                genericStepUpdater.SetStepPath(_sequenceFileStepUpdater, sourcePropertyObject, path);
            }
        }

        /// <summary>
        /// The LabVIEW module of this step lives in the step's VIModule property rather than in
        /// Step.Module.
        /// </summary>
        private void UpdateRunVIAsynchronouslyStepPaths(SequenceFilePathData data)
        {
            var module =
                (LabVIEWModule)data.Step.AsPropertyObject().GetPropertyObject("VIModule", (int)PropertyOptions.PropOption_NoOptions);
            UpdateLabVIEWModulePaths(module, data);
        }

        /// <summary>
        /// Only calls that TestStandUtility reports as able to target another discoverable file are
        /// rewritten; other sequence calls are left unchanged.
        /// </summary>
        private void UpdateSequenceCallStepPaths(SequenceFilePathData data)
        {
            var module = (SequenceCallModule)data.Step.Module;

            if (TestStandUtility.CanSequenceCallBeToADiscoverableDifferentFile(module))
            {
                var path = module.SequenceFilePath;
                if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
                {
                    _sequenceFileStepUpdater.UpdatePathInStepAction(path, p => module.SequenceFilePath = p);
                }
            }
        }

        /// <summary>
        /// Retrieves the file path a sequence step work with.
        /// Used to modified paths in sequence files to the paths its associated files live in the staging directory.
        /// </summary>
        /// <param name="relativePath">Path </param>
        private bool PathFromStagedSequenceFileToVIHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            // Unresolvable paths return false. A file inside a container is handed to the
            // container variant, and any other file is mapped directly. An exception from the
            // mapper is logged as not found in the package and rethrown as HandledException.
            if (_tsEngineAccessor.FindFile(relativePath, out var absPathToLvFileInQuestion,
                data.SourceSequenceFile))
            {
                if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, absPathToLvFileInQuestion, out string pathToContainer, out string pathInContainer, out ContainerType _))
                {
                    return PathFromStagedSequenceFileToContainerHasChanged(ref relativePath, data, pathToContainer, pathInContainer);
                }

                try
                {
                    if (data.PathMapper.GetDestinationPath(absPathToLvFileInQuestion, data.StageDirectory, data.LogDetailDataOfExcludedDependencies, data.LogDetailDataOfNotFoundDependencies,
                                         data.SequenceFileDistributionItem, data.Step,
                            out string destinationLogicalRoot, out string destinationRelativePathFromRoot))
                    {
                        return PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data,
                            destinationLogicalRoot, destinationRelativePathFromRoot);
                    }
                }
                catch (Exception e)
                {
                    var errorMessage = "File not found in package: {0}".FormatUserText(absPathToLvFileInQuestion);
                    _logger.Error(errorMessage, operation: Operation.DistributionBuildToSourcePluginStep);
                    throw new HandledException(errorMessage, e);
                }
            }

            return false;
        }

        /// <summary>
        /// Maps the container instead of the file, then appends the path inside it. Example: if the
        /// container's new relative path is ..\Libs\A.llb and pathInContainer is B.vi, relativePath
        /// becomes ..\Libs\A.llb\B.vi. Callers read relativePath only when the result is true.
        /// </summary>
        private bool PathFromStagedSequenceFileToContainerHasChanged(ref string relativePath,
            SequenceFilePathData data, string absolutePathToContainer, string pathInContainer)
        {
            var pathHasChanged = false;
            // relativePath currently is a file path inside a container
            if (data.PathMapper.GetDestinationPath(absolutePathToContainer, data.StageDirectory, data.LogDetailDataOfExcludedDependencies, data.LogDetailDataOfNotFoundDependencies,
                                         data.SequenceFileDistributionItem, data.Step,
                    out string destinationLogicalRoot, out string destinationRelativePathFromRoot))
            {
                pathHasChanged = PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data,
                    destinationLogicalRoot, destinationRelativePathFromRoot);
                relativePath += (NiLongPath.DirectorySeparatorChar + pathInContainer);
            }

            return pathHasChanged;
        }

        /// <summary>
        /// Retrieves the project file path.
        /// Used to modified the project path to the project path in the staging directory.
        /// </summary>
        private bool PathFromStagedSequenceFileToLvProjectHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            // Same chain as the two-argument dependency check: resolve against the source sequence
            // file, map to a logical root and relative path, then compute the staged relative
            // path. If any step fails, the method returns false and leaves relativePath as it was.
            return _tsEngineAccessor.FindFile(relativePath, out var absPathToLvProjInQuestion, data.SourceSequenceFile) &&
                   data.PathMapper.GetDestinationPath(absPathToLvProjInQuestion, data.StageDirectory, data.LogDetailDataOfExcludedDependencies, data.LogDetailDataOfNotFoundDependencies,
                       data.SequenceFileDistributionItem, data.Step,
                       out string destinationLogicalRoot, out string destinationRelativePathFromRoot) &&
                   PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, destinationLogicalRoot,
                       destinationRelativePathFromRoot);
        }

        /// <summary>
        /// General path check used by most handlers. &amp;&amp; short-circuits, so the mapper is
        /// asked only about files that FindFile resolves. The excluded and not-found lists passed
        /// to the mapper are the ones LogResults reports at the end.
        /// </summary>
        private bool PathFromStagedSequenceFileToDependencyHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            return _tsEngineAccessor.FindFile(relativePath, out var absPathToDependencyInQuestion, data.SourceSequenceFile) &&
                   data.PathMapper.GetDestinationPath(absPathToDependencyInQuestion, data.StageDirectory, data.LogDetailDataOfExcludedDependencies, data.LogDetailDataOfNotFoundDependencies,
                       data.SequenceFileDistributionItem, data.Step,
                       out var destinationLogicalRoot, out var destinationRelativePathFromRoot) &&
                   PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, destinationLogicalRoot,
                       destinationRelativePathFromRoot);
        }

        /// <summary>
        /// Computes the dependency's staged path relative to the staged sequence file's folder and
        /// reports whether it differs from the stored path. Example: if the sequence file is staged
        /// at S\Root\Seq\T.seq and the dependency at S\Root\VIs\V.vi, the result is ..\VIs\V.vi. If
        /// the step already stores that path, nothing is written.
        /// </summary>
        private bool PathFromStagedSequenceFileToDependencyHasChanged(ref string relativePath, SequenceFilePathData data, string destinationLogicalRoot, string destinationRelativePathFromRoot)
        {
            // The first directory of the sequence file's destination relative path is compared
            // with the dependency's logical root; for example, Root\Seq\T.seq gives Root.
            var sourcePathTopLevelDir = PathExtensions.GetPathTopDirectory(data.SequenceFileDistributionItem.DestinationRelativePath);

            // Only dependencies under the same logical root as the sequence file are rewritten.
            // Others are recorded for the cross-root warning, and the stored path is kept.
            if (!sourcePathTopLevelDir.PathEquals(destinationLogicalRoot))
            {
                AddDependenciesAcrossTRDsDetails(data, destinationLogicalRoot,
                    destinationRelativePathFromRoot);
                return false;
            }

            var destinationAbsolutePath =
                _targetRootDirectoryMapper.GetTargetStagePath(data.StageDirectory,
                    data.SequenceFileDistributionItem.DestinationRelativePath);
            var newStagedPathAbsolute = NiLongPath.Combine(data.StageDirectory,
                _targetRootDirectoryMapper.GetNiPathNameFromLogicalName(destinationLogicalRoot),
                destinationRelativePathFromRoot);

            var newStagedPathRelativeSequenceFile =
                PathExtensions.MakeRelativePathTo(NiLongPath.GetDirectoryName(destinationAbsolutePath),
                    newStagedPathAbsolute);

            // If the stored path already equals the computed one, no write is needed and false is
            // returned.
            if (relativePath.PathEquals(newStagedPathRelativeSequenceFile))
            {
                return false;
            }

            // The ref parameter now carries the new relative path that the caller passes to the
            // updater.
            relativePath = newStagedPathRelativeSequenceFile;
            return true;
        }

        /// <summary>
        /// Builds one warning line naming the sequence file's destination path and the dependency's
        /// root-prefixed path. The set drops duplicates when several steps hit the same dependency.
        /// </summary>
        private void AddDependenciesAcrossTRDsDetails(SequenceFilePathData data, string destinationLogicalRoot, string destinationRelativePathFromRoot)
        {
            var filePathInDependencies = NiLongPath.Combine(destinationLogicalRoot, destinationRelativePathFromRoot);
            var details = "\"{0}\" depends on \"{1}\"".FormatUserText(data.SequenceFileDistributionItem.DestinationRelativePath, filePathInDependencies);
            data.DependenciesAcrossTrds.Add(details);
        }

        #endregion Private Methods

        #region Logging

        /// <summary>
        /// Emits one message per non-empty collection in a fixed order, and empty collections
        /// produce nothing. Only the custom step type report goes through Info; the others use
        /// message metadata.
        /// </summary>
        private void LogResults(SequenceFilePathData data)
        {
            LogDetails logDetails;

            if (data.DependenciesAcrossTrds.Any())
            {
                logDetails = LogDetails.CreateList(data.DependenciesAcrossTrds);
                _logger.LogMessage(MessageMetadata.UnableToUpdateCodeModulePathInSequenceFile, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                    logDetails: logDetails);
            }

            if (data.CustomStepTypeNames.Any())
            {
                var message = "Detected the following custom TestStand step types. " +
                              "You must ensure the step type paths can still be resolved in the deployed machine by setting their destinations appropriately.";
                logDetails = LogDetails.CreateList(data.CustomStepTypeNames);
                _logger.Info(message, Operation.DistributionBuildToSourcePluginStep, Duration.OneSecond,
                    logDetails: logDetails);
            }

            if (data.LogDetailDataOfExcludedDependencies.Any())
            {
                logDetails = LogDetails.CreateTable(data.LogDetailDataOfExcludedDependencies);
                // this won't block the build because the path is outside of the distribution
                // and the previous build process already blocks building distributions with files outside
                // the distribution working directory
                _logger.LogMessage(MessageMetadata.CodeModulePathsNotUpdatedWarning, Operation.DistributionBuildToSourcePluginStep, Duration.OneSecond,
                    logDetails: logDetails);
            }
            if (data.LogDetailDataOfNotFoundDependencies.Any())
            {
                logDetails = LogDetails.CreateTable(data.LogDetailDataOfNotFoundDependencies);
                // this doesn't block the build.
                _logger.LogMessage(MessageMetadata.FileNotFoundWhileUpdatingTeststandSequenceDependencyPaths, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                    logDetails: logDetails);
            }
            if (data.StepSpecificData.PythonInterpreterVersions.Any())
            {
                logDetails = LogDetails.CreateList(data.StepSpecificData.PythonInterpreterVersions);
                _logger.LogMessage(MessageMetadata.RequiredPythonInterpreterVersionsDetectedInTeststandSteps, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                    logDetails: logDetails);
            }

            if (data.StepSpecificData.PythonVirtualEnvironmentPaths.Any())
            {
                logDetails = LogDetails.CreateList(data.StepSpecificData.PythonVirtualEnvironmentPaths);
                _logger.LogMessage(MessageMetadata.PythonVirtualDirectoriesAreSpecifiedInTeststandSteps, Operation.DistributionBuildToSourcePluginStep, Duration.Zero,
                    logDetails: logDetails);
            }
        }

        #endregion

        /// <summary>
        /// Python findings collected across all steps and files. Sets are used so that each version
        /// or environment path is reported once.
        /// </summary>
        private class StepTypeSpecificData
        {
            public StepTypeSpecificData()
            {
                PythonInterpreterVersions = new HashSet<string>();
                PythonVirtualEnvironmentPaths = new HashSet<string>();
            }
            public ISet<string> PythonVirtualEnvironmentPaths { get; }
            public ISet<string> PythonInterpreterVersions { get; }
        }

        /// <summary>
        /// Shared state for one run over a group. Read-only properties are set once in the
        /// constructor. Settable ones describe the current file, step and LabVIEW override call,
        /// and they are overwritten as processing moves on.
        /// </summary>
        private class SequenceFilePathData
        {
            public SequenceFilePathData(IEnumerable<IDistributionItem> distributionItems, string stageDirectory,
                SourceToDestinationPathMapper pathMapper, ILabVIEWResultsMapper labviewResultsMapper, TestStandUserOptions tsUserOptions)
            {
                DistributionItems = distributionItems;
                StepSpecificData = new StepTypeSpecificData();
                StageDirectory = stageDirectory;
                PathMapper = pathMapper;
                LabviewResultsMapper = labviewResultsMapper;
                TSUserOptions = tsUserOptions;
                LogDetailDataOfExcludedDependencies = new List<ILogDetailData>();
                LogDetailDataOfNotFoundDependencies = new List<ILogDetailData>();
                CustomStepTypeNames = new HashSet<string>();
                DependenciesAcrossTrds = new HashSet<string>();
                UpdatedOverridePpls = new HashSet<Tuple<string,string>>();
            }

            public IEnumerable<IDistributionItem> DistributionItems { get; }
            /// <summary>
            /// Set per file by UpdatePathsInDistributionSequenceFiles before
            /// UpdatePathsInSequenceFile runs.
            /// </summary>
            public IDistributionFileItem SequenceFileDistributionItem { get; set; }
            /// <summary>
            /// Set per file after the staged copy opens, and used as the FindFile context for every
            /// stored path.
            /// </summary>
            public SequenceFile SourceSequenceFile { get; set; }
            /// <summary>
            /// Set per step, so it still points at the last handled step when a later error is
            /// logged.
            /// </summary>
            public Step Step { get; set; }
            public string StageDirectory { get; }
            public SourceToDestinationPathMapper PathMapper { get; }
            public ILabVIEWResultsMapper LabviewResultsMapper { get; }
            public TestStandUserOptions TSUserOptions { get; }

            /// <summary>
            /// Passed to every GetDestinationPath call that resolves a stored path, and reported at
            /// the end.
            /// </summary>
            public IList<ILogDetailData> LogDetailDataOfExcludedDependencies { get; }
            public IList<ILogDetailData> LogDetailDataOfNotFoundDependencies { get; }
            public ISet<string> CustomStepTypeNames { get; }
            /// <summary>
            /// Holds lines built by AddDependenciesAcrossTRDsDetails.
            /// </summary>
            public ISet<string> DependenciesAcrossTrds { get; }
            public StepTypeSpecificData StepSpecificData { get; }
            /// <summary>
            /// Set only by the VI call and class member call handlers for steps with a project, and
            /// read only by the override PPL logic that runs right after they are set.
            /// </summary>
            public string OriginalOverrideBinaryPath { get; set; }
            public string OriginalRelativeProjectPath { get; set; }
            /// <summary>
            /// Keys of (staged project path, build specification name) whose PPL has already been
            /// built or touched in this run.
            /// </summary>
            public HashSet<Tuple<string, string>> UpdatedOverridePpls { get; }
        }
    }
}
