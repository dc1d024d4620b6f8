/*
 * Rewrites the file paths stored in TestStand sequence files after they are staged, so each step
 * points at where its dependency will sit relative to the staged sequence file.
 * UpdatePathsInDistributionSequenceFiles builds one SourceToDestinationPathMapper over every file
 * item in the group. For each staged sequence file it opens the staged copy for editing and the
 * source copy for inspection. It walks the staged steps and dispatches each by adapter key to a
 * handler. Each handler resolves a stored path against the source file, maps it to a destination
 * and, when the relative path differs, writes it through ISequenceFileStepPathUpdater. One shared
 * SequenceFilePathData carries the current file and step and gathers findings, which LogResults
 * reports once at the end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Stateless between runs apart from its injected collaborators; all per-run state lives in the
    /// SequenceFilePathData created inside UpdatePathsInDistributionSequenceFiles.
    /// </summary>
    public class SequenceFilePathUpdater
    {
        private readonly ITestStandEngineAccessor tsEngineAccessor;
        private readonly IFileSystemAccessor fileSystemAccessor;
        private readonly ITargetRootDirectoryMapper targetRootDirectoryMapper;
        private readonly ILogger logger;
        /// <summary>
        /// Every path change is applied through this updater, which receives the new path and a
        /// setter lambda rather than the handlers assigning module properties directly.
        /// </summary>
        private readonly ISequenceFileStepPathUpdater sequenceFileStepPathUpdater;

        public SequenceFilePathUpdater(ITestStandEngineAccessor tsEngineAccessor, IFileSystemAccessor fileSystemAccessor,
            ITargetRootDirectoryMapper targetRootDirectoryMapper, ISequenceFileStepPathUpdater sequenceFileStepPathUpdater, ILogger logger)
        {
            this.tsEngineAccessor = tsEngineAccessor;
            this.fileSystemAccessor = fileSystemAccessor;
            this.targetRootDirectoryMapper = targetRootDirectoryMapper;
            this.logger = logger;
            this.sequenceFileStepPathUpdater = sequenceFileStepPathUpdater;
        }

        /// <summary>
        /// Entry point for a staging pass: the stage directory must already contain the staged
        /// copies, because each sequence file is opened at its target stage path and overwritten in
        /// place.
        /// </summary>
        public void UpdatePathsInDistributionSequenceFiles(IDistributionGroup distributionGroup,
            string stageDirectoryFullPath,
            ILabviewResultsMapper labviewResultsMapper)
        {
            // The mapper is built from the items of all distributions in the group, flattened into
            // one sequence, so a step can be resolved to a dependency shipped in a different
            // distribution than its sequence file.
            var pathMapper = new SourceToDestinationPathMapper(
                distributionGroup.Distributions.SelectMany(distribution => distribution.DistributionItems, (distribution, distributionItem) => distributionItem),
                labviewResultsMapper, targetRootDirectoryMapper, logger);
            // A single data object is reused for every sequence file, so findings from all files
            // accumulate into the same sets and lists and are logged together.
            var data = new SequenceFilePathData(stageDirectoryFullPath, pathMapper);

            foreach (var distribution in distributionGroup.Distributions)
            {
                foreach (var distributionItem in distribution.DistributionItems)
                {
                    // The type pattern skips non-file items; only file items flagged for staging
                    // processing whose source is a sequence file are rewritten.
                    if (distributionItem is IDistributionFileItem fileItem && ShouldUpdateSequenceFilePaths(fileItem))
                    {
                        // The current item must be set before the call, because destination
                        // lookups and log details read it to find the sequence file's own root and
                        // destination path.
                        data.SequenceFileDistributionItem = fileItem;
                        UpdatePathsInSequenceFile(data);
                    }
                }
            }
            // Runs once after every sequence file is processed, so an exception part way through
            // the loop means nothing is logged.
            LogResults(data);
        }

        private bool ShouldUpdateSequenceFilePaths(IDistributionFileItem fileItem)
        {
            // The null check also covers a null item; all three conditions must hold, so a
            // sequence file not marked ProcessDuringStaging keeps its original paths.
            return fileItem != null && fileItem.ProcessDuringStaging && TestStandUtility.IsSequenceFile(fileItem.SourceAbsolutePath);
        }

        private void UpdatePathsInSequenceFile(SequenceFilePathData data)
        {
            // Opened from the staged location under the stage directory, so every edit lands in
            // the staged copy and the source file on disk is never modified.
            var stagedSequenceFile = TestStandUtility.GetSequenceFileForEditing(
                targetRootDirectoryMapper.GetTargetStagePath(data.StageDirectory, data.SequenceFileDistributionItem.DestinationRelativePath),
                tsEngineAccessor, logger);

            try
            {
                // The source copy is the base that FindFile resolves relative step paths against,
                // so paths are interpreted from the sequence file's original folder, not the
                // staged one.
                data.SourceSequenceFile = tsEngineAccessor.GetSequenceFileForInspection(data.SequenceFileDistributionItem.SourceAbsolutePath);

                // Steps come from the staged file; each one becomes the current step in the shared
                // data before its handler runs.
                foreach (var step in TestStandUtility.GetSteps(stagedSequenceFile))
                {
                    data.Step = step;
                    UpdateStepPaths(data);

                    // Substeps are only inspected to collect custom step type names;
                    // UpdateStepPaths is not called for them.
                    foreach (var subStep in TestStandUtility.GetSubSteps(step))
                    {
                        if (TestStandUtility.IsCustomStepType(subStep))
                        {
                            data.CustomStepTypeNames.Add(subStep.StepType.Name);
                        }
                    }
                }
                // The save happens only after every step is handled, so a handler that throws
                // leaves the staged file unsaved.
                SaveSequenceFile(stagedSequenceFile);
            }
            finally
            {
                // The staged copy is released even when a step handler throws.
                TestStandUtility.ReleaseSequenceFileOpenedForEditing(stagedSequenceFile, tsEngineAccessor);
            }
        }

        private void SaveSequenceFile(SequenceFile sequenceFile)
        {
            tsEngineAccessor.SaveSequenceFile(sequenceFile);
        }

        /// <summary>
        /// The adapter checks are tried in order and the first match wins; a step whose adapter key
        /// matches none of them keeps its paths unchanged.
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
                UpdateLabviewAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsSequenceAdapter(adapterKeyName))
            {
                UpdateSequenceCallAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsDotNetAdapter(adapterKeyName))
            {
                UpdateDotNetAdapterStepPaths(data);
            }
            else if (TestStandUtility.IsHTBasicAdapter(adapterKeyName))
            {
                UpdateHTBasicAdapterStepPaths(data);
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
        /// The four C/DLL module paths are checked independently; a path that cannot be found,
        /// mapped or is in another root is left as it was while the others may still change.
        /// </summary>
        private void UpdateCviOrDllAdapterStepPaths(SequenceFilePathData data)
        {
            var module = (CommonCModule)data.Step.Module;
            string path = module.ModulePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                // The lambda captures the module, so the updater can apply the new path to this
                // step's module when it chooses.
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.ModulePath = p);
            }
            path = module.ProjectFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.ProjectFilePath = p);
            }
            path = module.SourceFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.SourceFilePath = p);
            }
            path = module.WorkspaceFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.WorkspaceFilePath = p);
            }
        }

        /// <summary>
        /// Updates only the module path; interpreter details are gathered for the log, not
        /// rewritten.
        /// </summary>
        private void UpdatePythonAdapterStepPaths(SequenceFilePathData data)
        {
            var module = (PythonModule)data.Step.Module;
            var path = module.ModulePath;

            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.ModulePath = p);
            }

            // Interpreter version and virtual environment are read only when the step overrides
            // the adapter's own session settings.
            if (!module.UseAdapterSettingsForInterpreterSession)
            {
                var pythonVirtualEnvPath = module.PythonVirtualEnvironmentPath;
                var version = module.PythonVersion;
                // The version is recorded whenever this branch runs, but the environment path only
                // when non-empty; both go into sets, so repeats across steps appear once.
                data.stepSpecificData.PythonInterpreterVersions.Add(version);
                if(!string.IsNullOrEmpty(pythonVirtualEnvPath)) 
                    data.stepSpecificData.PythonVirtualEnvironmentPaths.Add(pythonVirtualEnvPath);
            }
        }

        private void UpdateLabviewAdapterStepPaths(SequenceFilePathData data)
        {            
            var module = (LabVIEWModule)data.Step.Module;

            UpdateLabviewModulePaths(module, data);
        }        

        /// <summary>
        /// Update paths in labview modules that are call paths
        /// </summary>
        private void UpdateLabviewModulePaths(LabVIEWModule module, SequenceFilePathData data)
        {
            // Express VIs are resolved through the step's unique ID rather than a stored path, are
            // marked as exported VIs, and return early so call-type handling is skipped.
            if (TestStandUtility.IsLabviewModuleAnExpressVI(module))
            {
                UpdateLabviewExportedVIPath(module, data);
                sequenceFileStepPathUpdater.UpdateLVModuleVIType(LabVIEWVITypes.LabVIEWVITypes_ExportedVI, (t) => module.VIType = t);
                return;
            }
            UpdateLabviewCallPaths(module, data);
        }

        /// <summary>
        /// Update paths in labview modules that are exported VIs
        /// </summary>
        private void UpdateLabviewExportedVIPath(LabVIEWModule module, SequenceFilePathData data)
        {
            // Uses the overload keyed by the current sequence file and step ID, which takes the
            // logical root from the sequence file's own destination.
            string destinationLogicalRoot = null;
            string destinationRelativePathFromRoot = null;
            if (data.PathMapper.GetDestinationPath(data, out destinationLogicalRoot, out destinationRelativePathFromRoot))
            {
                
                // The starting path is empty, so any non-empty computed relative path counts as a
                // change; for example an empty path against ..\Code\Express.vi returns true and
                // sets VIPath to that value.
                string path = string.Empty;
                if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data, destinationLogicalRoot, destinationRelativePathFromRoot))
                {
                    sequenceFileStepPathUpdater.UpdatePathInStepAction(path,
                        (p) => module.VIPath = p);
                }
            }
        }

        private void UpdateLabviewCallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            // Only VI, class member and property node calls are handled; any other call type
            // leaves the module unchanged.
            switch (module.CallType)
            {
                case LabVIEWCallTypes.LabVIEWCallTypes_VI:
                    UpdateLabviewVICallPaths(module, data);
                    break;
                case LabVIEWCallTypes.LabVIEWCallTypes_ClassMember:
                    UpdateLabviewClassMemberCallPaths(module, data);
                    break;
                case LabVIEWCallTypes.LabVIEWCallTypes_PropertyNode:
                    UpdateLabviewPropertyNodeCallPaths(module, data);
                    break;
            }
        }

        /// <summary>
        /// Updates project path in a LabVIEW module if a project is specified and it has changed
        /// </summary>
        private void UpdateLabviewProjectPath(LabVIEWModule module, string path, SequenceFilePathData data)
        {
            // The path is a copy passed by value into this method, so rewriting it through ref
            // affects only the value handed to the setter.
            if (PathFromStagedSequenceFileToLVProjectHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.ProjectPath = p);
            }
        }

        private void UpdateLabviewVICallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            // When the step names a LabVIEW project, only the project path is updated and the VI
            // path is left as stored.
            if (TestStandUtility.HasLabviewProject(module))
            {
                UpdateLabviewProjectPath(module, module.ProjectPath, data);
                return;
            }
            var path = module.VIPath;
            if (PathFromStagedSequenceFileToVIHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.VIPath = p);
            }
        }

        private void UpdateLabviewClassMemberCallPaths(LabVIEWModule module, SequenceFilePathData data)
        {
            if (TestStandUtility.HasLabviewProject(module))
            {
                UpdateLabviewProjectPath(module, module.ProjectPath, data);
                return;
            }
            var classPath = module.ClassPath;
            // A class path that cannot be resolved from the source sequence file's location is
            // left unchanged and nothing is logged for it.
            if (tsEngineAccessor.FindFile(classPath, out var absClassPath, data.SourceSequenceFile))
            {
                // Classes inside a container are remapped by the container's destination, then the
                // in-container part is appended to the new container path.
                if (TestStandUtility.IsLvFileInContainer(fileSystemAccessor, absClassPath, out var absolutePathToContainer, out var pathInContainer, out _))
                {
                    if (PathFromStagedSequenceFileToContainerHasChanged(ref classPath, data, absolutePathToContainer, pathInContainer))
                    {
                        sequenceFileStepPathUpdater.UpdatePathInStepAction(classPath, (p) => module.ClassPath = p);
                    }
                }
                else
                {
                    if (PathFromStagedSequenceFileToDependencyHasChanged(ref classPath, data))
                    {
                        sequenceFileStepPathUpdater.UpdatePathInStepAction(classPath, (p) => module.ClassPath = p);
                    }
                }
            }
        }

        private void UpdateLabviewPropertyNodeClassPath(LabVIEWModule module, SequenceFilePathData data)
        {
            string classPath = module.ClassPath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref classPath, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(classPath, (p) => module.ClassPath = p);
            }
        }

        /// <summary>
        /// We clear the embedded VI from the step so that it does not take precedence over the VI's path that we have updated
        /// </summary>
        private void ClearPropertyNodeEmbeddedVI(LabVIEWModule module)
        {
            // Importing an empty VI with the Empty type and zero options removes whatever VI the
            // step had embedded.
            module.ImportVI(string.Empty, ImportVITypes.ImportVITypes_Empty, 0);
        }

        private void UpdateLabviewPropertyNodeCallPaths(LabVIEWModule module, SequenceFilePathData data)
        {                        
            // Read before the embedded VI is cleared, so the project path passed on is the one the
            // step held on entry.
            var projectPath = module.ProjectPath;

            //using deliberate steps below (i.e. no if-else conditions) because if you don't do ClearPropertyNodeEmbeddedVI before 
            //UpdateLabviewProjectPath, our path change gets overwritten by the embedded path
            //Also note that the order of other steps is important as well
            //If you call UpdateLabviewExportedVIPath before UpdateLabviewProjectPath or UpdateLabviewPropertyNodeClassPath, our path change gets overwritten by the embedded path
            
            ClearPropertyNodeEmbeddedVI(module);

            if (TestStandUtility.HasLabviewProject(module))
            {
                UpdateLabviewProjectPath(module, projectPath, data);
            }

            if (TestStandUtility.LabviewPropertyNodeCallsClass(module))
            {
                UpdateLabviewPropertyNodeClassPath(module, data);
            }

            // Runs for every property node step, after the project and class updates, whether or
            // not either of those applied.
            UpdateLabviewExportedVIPath(module, data);
        }

        private void UpdateSequenceCallAdapterStepPaths(SequenceFilePathData data)
        {
            // Run VI Asynchronously steps use the sequence adapter but carry a LabVIEW module, so
            // they are routed to LabVIEW handling instead of sequence-call handling.
            if (TestStandUtility.IsRunVIAsynchronouslyStep(data.Step))
            {
                UpdateRunVIAsynchronouslyStepPaths(data);
            }
            else
            {
                UpdateSequenceCallStepPaths(data);
            }
        }

        private void UpdateDotNetAdapterStepPaths(SequenceFilePathData data)
        {
            var module = (DotNetModule)data.Step.Module;
            // Both the location kind and the path are read; only assemblies located by file are
            // remapped, and other location kinds keep their stored value.
            module.GetAssembly(out var assemblyLocation, out var path);
            if(assemblyLocation== DotNetModuleAssemblyLocations.DotNetModuleAssemblyLocations_File
                && PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                // The setter writes back the same location kind with the new path, so only the
                // file path changes.
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.SetAssembly(assemblyLocation, p));
            }            
        }

        private void UpdateHTBasicAdapterStepPaths(SequenceFilePathData data)
        {
            var module = (HTBasicModule)data.Step.Module;
            var path = module.SubroutineFilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.SubroutineFilePath = p);
            }
        }

        private void UpdateAutomationAdapterStepPaths(SequenceFilePathData data)
        {
            var module = (ActiveXModule)data.Step.Module;
            var path = module.FilePath;
            if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.FilePath = p);
            }
        }

        private void UpdateNoneAdapterStepPaths(SequenceFilePathData data)
        {
            // Only property loader, legacy property loader, deploy library, call executable and
            // CSV steps are handled here; the first matching check wins and other steps are left
            // alone.
            if (TestStandUtility.IsPropertyLoaderStep(data.Step))
            {
                UpdatePropertyLoaderStepPaths(data);
            }
            else if (TestStandUtility.IsLegacyPropertyLoaderStep(data.Step))
            {
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.LegacyPropertyLoader);
            }
            else if (TestStandUtility.IsDeployLibraryStep(data.Step))
            {
                UpdateDeployLibraryStepPaths(data);
            }
            else if (TestStandUtility.IsCallExecutableStep(data.Step))
            {
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.Executable);
            }
            else if (TestStandUtility.IsCsvStep(data.Step))
            {
                GenericUpdateStepPath(data, data.Step.AsPropertyObject(), GenericStepUpdater.Csv);
            }
        }      

        private void UpdatePropertyLoaderStepPaths(SequenceFilePathData data)
        {
            var sources = TestStandUtility.GetPropertyLoaderSources(data.Step);
            // The element count is read once before the loop, and each source entry is updated
            // separately through the property loader strategy.
            for (int i = 0, numElements = sources.GetNumElements(); i < numElements; i++)
            {
                PropertyObject propertyObject = sources.GetPropertyObjectByOffset(i, 0);
                GenericUpdateStepPath(data, propertyObject, GenericStepUpdater.PropertyLoader);
            }
        }

        private void UpdateDeployLibraryStepPaths(SequenceFilePathData data)
        {
            var libraries = TestStandUtility.GetLibrariesPropertyObject(data.Step);
            for (int i = 0, numElements = libraries.GetNumElements(); i < numElements; i++)
            {
                PropertyObject library = libraries.GetPropertyObjectByOffset(i, 0);
                // Errors are suppressed while reading the library path; an empty result is skipped
                // so no lookup or change is attempted.
                var path = TestStandUtility.GetLibraryPath(library, data.Step, tsEngineAccessor, logger, Operation.Staging, addErrors: false);

                if (!string.IsNullOrEmpty(path) && PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
                {
                    sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => SetLibraryPath(library, p));
                }
            }
        }

        private void SetLibraryPath(PropertyObject library, string path)
        {
            // The new path is written wrapped in double quotes, so a value such as ..\lib\a.lvlib
            // is stored as "..\lib\a.lvlib".
            library.SetValString("LibraryPath", 0, $"\"{path}\"");
        }

        private void GenericUpdateStepPath(SequenceFilePathData data, PropertyObject sourcePropertyObject, GenericStepUpdater genericStepUpdater)
        {
            // The strategy object knows where its step kind stores the path; the discarded out
            // value is not needed for remapping.
            var path = genericStepUpdater.GetStepPath(data.Step, sourcePropertyObject, tsEngineAccessor, Operation.Staging, logger, addErrors: false, out _);

            if (!string.IsNullOrEmpty(path) && PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
            {
                // Writing goes back through the same strategy, which is given the shared updater
                // so the change is applied in the same way as other steps.
                genericStepUpdater.SetStepPath(sequenceFileStepPathUpdater, data.Step, sourcePropertyObject, path);
            }
        }

        private void UpdateRunVIAsynchronouslyStepPaths(SequenceFilePathData data)
        {
            var stepPropertyObject = data.Step.AsPropertyObject();
            var viModulePropertyObject = stepPropertyObject.GetPropertyObject("VIModule", 0);
            // The VIModule property of the step is cast to the LabVIEW module interface and then
            // handled exactly like a LabVIEW adapter step.
            var module = (LabVIEWModule)viModulePropertyObject;
            UpdateLabviewModulePaths(module, data);
        }

        private void UpdateSequenceCallStepPaths(SequenceFilePathData data)
        {
            var module = (SequenceCallModule)data.Step.Module;
            // Only calls that can target a discoverable file other than the current one have a
            // path worth remapping; other sequence calls keep their settings.
            if (TestStandUtility.CanSequenceCallBeToADiscoverableDifferentFile(module))
            {
                var path = module.SequenceFilePath;
                if (PathFromStagedSequenceFileToDependencyHasChanged(ref path, data))
                {
                    sequenceFileStepPathUpdater.UpdatePathInStepAction(path, (p) => module.SequenceFilePath = p);
                }
            }
        }

        /// <summary>
        /// Returns true and rewrites the ref path only when the VI resolves, maps to a destination
        /// in the sequence file's root, and its new relative path differs from the stored one.
        /// </summary>
        private bool PathFromStagedSequenceFileToVIHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            if(tsEngineAccessor.FindFile(relativePath, out var absolutePath, data.SourceSequenceFile))
            {
                if(!TestStandUtility.IsLvFileInContainer(fileSystemAccessor, absolutePath,
                    out var absolutePathToContainer, out var pathInContainer, out _))
                {
                    try
                    {
                        if (data.PathMapper.GetDestinationPath(absolutePath, data, out var destinationLogicalRoot, 
                            out var destinationRelativePathFromRoot))
                        {
                            return PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, 
                                destinationLogicalRoot, destinationRelativePathFromRoot);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception raised while mapping is rethrown with the VI's absolute
                        // path in the message and the original kept as the inner exception.
                        throw new Exception($"File not found in distribution: {absolutePath}", e);
                    }
                }
                else
                {
                    return PathFromStagedSequenceFileToContainerHasChanged(ref relativePath, data, 
                        absolutePathToContainer, pathInContainer);
                }
            }
            // Reached when the VI cannot be found from the source sequence file or the mapper has
            // no destination for it; the stored path is then kept.
            return false;
        }

        private bool PathFromStagedSequenceFileToContainerHasChanged(ref string relativePath, SequenceFilePathData data, string absolutePathToContainer, 
            string pathInContainer)
        {
            var pathHasChanged = false;
            // The container file, not the item inside it, is looked up, since the container is
            // what is shipped as a distribution item.
            if (data.PathMapper.GetDestinationPath(absolutePathToContainer, data, out var destinationLogicalRoot, 
                out var destinationRelativePathFromRoot))
            {
                pathHasChanged = PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, 
                    destinationLogicalRoot, destinationRelativePathFromRoot);
                // The in-container part is appended even when nothing changed, but callers only
                // use the joined path when true is returned; for example ..\lib\my.llb plus Sub.vi
                // gives ..\lib\my.llb\Sub.vi.
                relativePath = $"{relativePath}{Path.DirectorySeparatorChar}{pathInContainer}";
            }

            return pathHasChanged;
        }

        private bool PathFromStagedSequenceFileToLVProjectHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            if (tsEngineAccessor.FindFile(relativePath, out var absolutePath, data.SourceSequenceFile))
            {
                string destinationLogicalRoot = null;
                string destinationRelativePathFromRoot = null;
                if (data.PathMapper.GetDestinationPath(absolutePath, data, out destinationLogicalRoot,
                    out destinationRelativePathFromRoot))
                {
                    return PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, destinationLogicalRoot, destinationRelativePathFromRoot);
                }
            }

            return false;
        }

        /// <summary>
        /// Short-circuits in order: an unresolvable path returns false without a lookup, a mapper
        /// miss returns false after it may have logged the dependency, and only a mapped path
        /// reaches the comparison.
        /// </summary>
        private bool PathFromStagedSequenceFileToDependencyHasChanged(ref string relativePath, SequenceFilePathData data)
        {
            return tsEngineAccessor.FindFile(relativePath, out var absolutePath, data.SourceSequenceFile) && 
                data.PathMapper.GetDestinationPath(absolutePath, data, out var destinationLogicalRoot, 
                    out var destinationRelativePathFromRoot)
                && PathFromStagedSequenceFileToDependencyHasChanged(ref relativePath, data, 
                destinationLogicalRoot, destinationRelativePathFromRoot);
        }

        private bool PathFromStagedSequenceFileToDependencyHasChanged(ref string relativePath, SequenceFilePathData data, 
            string destinationLogicalRoot, string destinationRelativePathFromRoot)
        {
            // Relative paths are not rewritten between different logical roots; such dependencies
            // are recorded for a warning and the stored path is kept.
            if (!data.SequenceFileDistributionItem.DestinationRelativePath.GetPathTopDirectory()
                .PathEquals(destinationLogicalRoot))
            {
                AddDependenciesAcrossTRDsDetails(data, destinationLogicalRoot, destinationRelativePathFromRoot);
                return false;
            }

            // Recomputed here rather than stored, using the same mapping that
            // UpdatePathsInSequenceFile used to open the staged file.
            var stagedSequenceFilePath = targetRootDirectoryMapper.GetTargetStagePath(
                data.StageDirectory, data.SequenceFileDistributionItem.DestinationRelativePath);

            // The dependency's staged location is built from the stage directory, the folder name
            // for its logical root and its path below that root.
            var destAbsolutePath = Path.Combine(data.StageDirectory,
                targetRootDirectoryMapper.GetNiPathNameFromLogicalName(destinationLogicalRoot),
                destinationRelativePathFromRoot);
            
            // The new path is relative to the staged sequence file's folder; for example, if the
            // file stages to S\R\Seqs\main.seq and the dependency to S\R\Code\x.dll, the expected
            // path is ..\Code\x.dll.
            var destPathRelativeToStagedSequenceFile = Path.GetDirectoryName(stagedSequenceFilePath)
                .MakeRelativePathTo(destAbsolutePath);

            // Only a different path is written back, so a step that already points to the right
            // place returns false and the step is left as is.
            if (!relativePath.PathEquals(destPathRelativeToStagedSequenceFile))
            {
                relativePath = destPathRelativeToStagedSequenceFile;
                return true;
            }
            return false;
        }

        private void AddDependenciesAcrossTRDsDetails(SequenceFilePathData data, string destinationLogicalRoot, string destinationRelativePathFromRoot)
        {
            var destDependencyPath = Path.Combine(destinationLogicalRoot, destinationRelativePathFromRoot);
            // The detail pairs the sequence file's destination with the dependency's
            // root-qualified path, and the set keeps one entry per distinct pair.
            var dependenciesAcrossTRDsDetail = $"{data.SequenceFileDistributionItem.DestinationRelativePath} depends on {destDependencyPath}";
            data.DependenciesAcrossTrds.Add(dependenciesAcrossTRDsDetail);
        }

        /// <summary>
        /// Each message is emitted only when its collection is non-empty: cross-root and not-found
        /// dependencies as warnings, and custom step types, excluded dependencies and Python
        /// details as info.
        /// </summary>
        private void LogResults(SequenceFilePathData data)
        {
            /// Log dependencies across target roots as a warning
            if (data.DependenciesAcrossTrds.Any())
            {
                var messageSummary = "Unable to update sequence file paths across different target root directories";
                // Plain string sets are rendered as lists, while dependency entries, which carry
                // nested detail rows, are rendered as tables.
                var messageDetail = LogDetails.CreateList(data.DependenciesAcrossTrds);
                logger.Warn(messageSummary, Operation.Staging, Duration.Undefined, LogUri.SequenceFilePaths, null, messageDetail);
            }
            /// Log custom step types in sequence files as info
            if (data.CustomStepTypeNames.Any())
            {
                var messageSummary = "Detected the following custom TestStand step types. You must ensure the step type paths can still be resolved in the deployed machine by setting their destinations appropriately.";
                var messageDetail = LogDetails.CreateList(data.CustomStepTypeNames);
                logger.Info(messageSummary, Operation.Staging, Duration.Synchronous, LogUri.Undefined, null, messageDetail);
            }
            /// Log dependencies that were excluded on source machine during scan
            if (data.LogDetailDataOfExcludedDependencies.Any())
            {
                var messageSummary = "Could not update dependency path(s) in a sequence file during staging. The dependency was excluded during discovery.";
                var messageDetail = LogDetails.CreateTable(data.LogDetailDataOfExcludedDependencies);
                logger.Info(messageSummary, Operation.Staging, Duration.Synchronous, LogUri.SequenceFilePaths, null, messageDetail);
            }
            /// Log dependencies that are not found in the package as warnings
            if (data.LogDetailDataOfNotFoundDependencies.Any())
            {
                var messageSummary = "Could not update dependency path(s) in a sequence file during staging. The dependency was not found in a package.";
                var messageDetail = LogDetails.CreateTable(data.LogDetailDataOfNotFoundDependencies);
                logger.Warn(messageSummary, Operation.Staging, Duration.Undefined, LogUri.SequenceFilePaths, null, messageDetail);
            }
            /// Log Python interpreter versions
            if(data.stepSpecificData.PythonInterpreterVersions.Any())
            {
                var messageSummary = $"The following Python Interpreter Versions are required by Python adapter steps in the deployment. Ensure that you include these versions of the interpreter in the deployment.";
                var messageDetail = LogDetails.CreateList(data.stepSpecificData.PythonInterpreterVersions);
                logger.Info(messageSummary, Operation.Staging, Duration.Undefined, LogUri.SequenceFilePaths, null, messageDetail);
            }

            /// Log Python Virtual Env Paths
            if(data.stepSpecificData.PythonVirtualEnvironmentPaths.Any())
            {
                var messageSummary = $"The following Python Virtual Environment Directories are specified by Python adapter steps in the deployment. Ensure that you include these directories in the deployment. If the directories are specified using a relative path, ensure that you deploy the files in the directory to the same location relative to the sequence file.";
                var messageDetail = LogDetails.CreateList(data.stepSpecificData.PythonVirtualEnvironmentPaths);
                logger.Info(messageSummary, Operation.Staging, Duration.Undefined, LogUri.SequenceFilePaths, null, messageDetail);
            }
        }

        /// <summary>
        /// Holds findings that only some adapters produce, currently the Python interpreter
        /// versions and virtual environment paths.
        /// </summary>
        private class StepTypeSpecificData
        {
            public StepTypeSpecificData()
            {
                PythonInterpreterVersions = new HashSet<string>();
                PythonVirtualEnvironmentPaths = new HashSet<string>();
            }

            /// <summary>
            /// Gets a set of Python virtual environment paths
            /// As a set to accomodate multiple steps with the same virtual environment path
            /// </summary>
            public ISet<string> PythonVirtualEnvironmentPaths { get; }

            /// <summary>
            /// Gets a set of Python interpreter versions
            /// As a set to accomodate multiple steps with the same interpreter version
            /// </summary>
            public ISet<string> PythonInterpreterVersions { get; }
        }

        /// <summary>
        /// Shared context for one staging pass: the three settable properties describe the sequence
        /// file and step being handled, while the rest only accumulate results for LogResults.
        /// </summary>
        private class SequenceFilePathData
        {
            public IDistributionFileItem SequenceFileDistributionItem { get; set; }
            public SequenceFile SourceSequenceFile { get; set; }
            public Step Step { get; set; }
            public string StageDirectory { get; }
            public SourceToDestinationPathMapper PathMapper { get; }
            public IList<ILogDetailData> LogDetailDataOfExcludedDependencies { get; }
            public IList<ILogDetailData> LogDetailDataOfNotFoundDependencies { get; }
            /// <summary>
            /// Contains unique names of step types that we are unable to handle paths for
            /// As a set because there can be multiple steps of a TestStand step type in the sequence
            /// </summary>
            public ISet<string> CustomStepTypeNames { get; }
            /// <summary>
            /// Contains detail string for dependencies that are in different target root directories
            /// As a set because there can be multiple steps with the same path to a dependency
            /// </summary>
            public ISet<string> DependenciesAcrossTrds { get; }
            /// <summary>
            /// Created once in the constructor and never replaced, so Python findings gather across
            /// all sequence files.
            /// </summary>
            public StepTypeSpecificData stepSpecificData { get; }

            public SequenceFilePathData(string stageDirectory, SourceToDestinationPathMapper pathMapper)
            {
                stepSpecificData = new StepTypeSpecificData();
                StageDirectory = stageDirectory;
                PathMapper = pathMapper;
                LogDetailDataOfExcludedDependencies = new List<ILogDetailData>();
                LogDetailDataOfNotFoundDependencies = new List<ILogDetailData>();
                CustomStepTypeNames = new HashSet<string>();
                DependenciesAcrossTrds = new HashSet<string>();
            }
        }

        /// <summary>
        /// Maintains a map of source file paths to the full path in the logical root where the file will be deployed
        /// </summary>
        private class SourceToDestinationPathMapper
        {
            /// <summary>
            /// Consulted before the distribution items, so LabVIEW code files and projects take
            /// their destinations from the LabVIEW build results.
            /// </summary>
            private readonly ILabviewResultsMapper labviewResultsMapper;
            private readonly IReadOnlyDictionary<string, IDistributionFileItem> distributionFileItemsBySourcePath;
            private readonly ITargetRootDirectoryMapper targetRootDirectoryMapper;
            private readonly IReadOnlyCollection<string> excludedFiles;
            private readonly ILogger logger;

            public SourceToDestinationPathMapper(IEnumerable<IDistributionItem> distributionItems, ILabviewResultsMapper labviewResultsMapper,
                ITargetRootDirectoryMapper targetRootDirectoryMapper, ILogger logger)
            {
                this.labviewResultsMapper = labviewResultsMapper;
                // Keys ignore case, so paths differing only in letter case find the same item;
                // ToDictionary throws if two file items share a source path under that comparison.
                distributionFileItemsBySourcePath = distributionItems.OfType<IDistributionFileItem>()
                    .ToDictionary(di => di.SourceAbsolutePath, StringComparer.OrdinalIgnoreCase);
                // The excluded dependent files of every item are merged into one case-insensitive
                // set, used only to tell excluded dependencies from missing ones.
                excludedFiles = new HashSet<string>(distributionFileItemsBySourcePath.Values
                    .SelectMany(di => di.SourceItem.ExcludedDependentFiles), StringComparer.OrdinalIgnoreCase);
                this.targetRootDirectoryMapper = targetRootDirectoryMapper;
                this.logger = logger;
            }

            /// <summary>
            /// Given a source path to a dependency, gets its destination path in terms of the logical root and a relative path from the root.
            /// If the dependency is not found, returns false.
            /// </summary>
            public bool GetDestinationPath(string sourceAbsolutePath, SequenceFilePathData data, out string destinationLogicalRoot, out string destinationRelativePathFromRoot)
            {
                // Both outputs start as null, so callers see null values whenever false is
                // returned.
                destinationLogicalRoot = null;
                destinationRelativePathFromRoot = null;
                bool foundDestPath;
                // Lookups go in a fixed order: LabVIEW code file, then LabVIEW project, then
                // distribution item; only the last branch records an unresolved dependency for the
                // log.
                if (labviewResultsMapper.TryGetCodeFileBySourcePath(sourceAbsolutePath, out var labviewCodeFile))
                {
                    foundDestPath = labviewResultsMapper.TryGetTargetRootNiPathForCodeFile(labviewCodeFile, out var destinationNiRoot);
                    if (foundDestPath)
                    {
                        // The target root is converted back to its logical name, so it can be
                        // compared with the top directory of the sequence file's destination.
                        destinationLogicalRoot = targetRootDirectoryMapper.GetLogicalNameFromNiPath(destinationNiRoot);
                        destinationRelativePathFromRoot = labviewCodeFile.DestinationRelativePath;
                    }
                }
                else if (labviewResultsMapper.TryGetProjectBySourcePath(sourceAbsolutePath, out var labviewProject))
                {
                    foundDestPath = labviewResultsMapper.TryGetTargetRootNiPathForProject(labviewProject, out var destinationNiRoot);
                    if (foundDestPath)
                    {
                        destinationLogicalRoot = targetRootDirectoryMapper.GetLogicalNameFromNiPath(destinationNiRoot);
                        destinationRelativePathFromRoot = labviewProject.DestinationRelativePath;
                    }
                }
                else
                {
                    foundDestPath = FindDistributionItemFromSourcePath(sourceAbsolutePath, out var distributionItem);
                    if (foundDestPath)
                    {
                        // The distribution item's destination is split so its top directory acts
                        // as the logical root and the remainder as the path below it.
                        destinationLogicalRoot = distributionItem.DestinationRelativePath.GetPathTopDirectory();
                        destinationRelativePathFromRoot = distributionItem.DestinationRelativePath.GetRelativePathToTopDirectory();
                    }
                    else if (WasExcluded(sourceAbsolutePath))
                    {
                        data.LogDetailDataOfExcludedDependencies.Add(GetLogDetailDataForDependency(sourceAbsolutePath, data));
                    }
                    else
                    {
                        data.LogDetailDataOfNotFoundDependencies.Add(GetLogDetailDataForDependency(sourceAbsolutePath, data));
                    }
                }
                return foundDestPath;
            }

            /// <summary>
            /// Given a source path to a distribution file item, gets its destination path in terms of the logical root and a relative path from the root.
            /// Used if the source file is a LabVIEW VI
            /// If the distribution file item is not found, returns false.
            /// </summary>
            public bool GetDestinationPath(SequenceFilePathData data, out string destinationLogicalRoot, out string destinationRelativePathFromRoot)
            {
                destinationLogicalRoot = null;
                destinationRelativePathFromRoot = null;

                // The root is taken from the sequence file's own destination, so exported VI paths
                // are always compared within that same root and never recorded as cross-root.
                destinationLogicalRoot = data.SequenceFileDistributionItem.DestinationRelativePath.GetPathTopDirectory();

                var sourcePath = data.SequenceFileDistributionItem.SourceAbsolutePath;
                var stepUniqueStepId = data.Step.UniqueStepId;

                // The LabVIEW results are looked up by the sequence file's source path together
                // with the current step's unique ID.
                var foundDestination = labviewResultsMapper.TryGetCodeFileByStepUniqueId(sourcePath, stepUniqueStepId,
                    out var labviewCodeFile);

                if(foundDestination)
                    destinationRelativePathFromRoot = labviewCodeFile.DestinationRelativePath;

                return foundDestination;
            }

            /// <summary>
            /// Finds a distribution item by its source path
            /// </summary>
            private bool FindDistributionItemFromSourcePath(string sourcePath, out IDistributionFileItem distributionFileItem)
            {
                return distributionFileItemsBySourcePath.TryGetValue(sourcePath, out distributionFileItem);
            }

            private bool WasExcluded(string path)
            {
                return excludedFiles.Contains(path);
            }

            /// <summary>
            /// Gets log message details for a dependency
            /// </summary>
            private ILogDetailData GetLogDetailDataForDependency(string sourceAbsolutePath, SequenceFilePathData data)
            {
                // The four child rows identify where the dependency is used: the sequence file's
                // destination, the sequence, the step name and its unique ID.
                var subLogDetailDatas = new[]
                {
                    new LogDetailData(new[] { "Sequence file:", data.SequenceFileDistributionItem.DestinationRelativePath }, true, false, false, false),
                    new LogDetailData(new[] { "Sequence:", data.Step.Sequence.Name }, true, false, false, false),
                    new LogDetailData(new[] { "Step:", data.Step.Name }, true, false, false, false),
                    new LogDetailData(new[] { "Step ID:", data.Step.UniqueStepId }, true, false, false, false)
                };

                // The dependency's source path forms the parent row, with the location rows
                // attached as its children.
                var logDetailData = new LogDetailData(new[] { "Dependency source path:", sourceAbsolutePath }, true, true, false, false);
                logDetailData.AddChildren(subLogDetailDatas);
                return logDetailData;
            }
        }
    }
}
