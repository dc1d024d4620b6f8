/*
 * Walks a TestStand workspace, sequence file or project file and builds a tree of source items for
 * the files it depends on. FindDependencies picks the entry point by file type. Workspace objects
 * are visited recursively. Sequence files are opened and each step is passed, by adapter, to a
 * handler that resolves its code module paths through the engine. Every dependency goes through
 * GetOrCreateDependentSourceItem or GetOrCreateTransientDependency, which reuse an existing entry
 * with the same path, so a shared file appears once per parent. Paths the engine cannot resolve
 * are gathered in _filesNotFound and logged together at the end, after which all modules are
 * unloaded from the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.Restricted.FeatureToggles;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using IStep = NationalInstruments.TestStand.Interop.API.Step;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Determines which files a sequence file or workspace depends on.
    /// A dependency finder must only be used once.
    /// </summary>
    public class DependencyFinder
    {
        /// <summary>
        /// Serialises FindDependencies calls on one instance. The traversal and the missing-file
        /// dictionary are only touched while this lock is held.
        /// </summary>
        private readonly object _dependencyFindingLock = new object();

        /// <summary>
        /// The entry file the whole traversal starts from; the constructor refuses a path that is
        /// not rooted.
        /// </summary>
        private readonly string _sourceAbsolutePath;
        private readonly ISourceItemCreator _sourceItemCreator;
        private readonly ITestStandEngine _tsEngineAccessor;
        private readonly ILogger _logger;
        private readonly IFileSystemAccessor _fileSystemAccessor;

        /// <summary>
        /// Missing files, keyed by the path exactly as the step referred to it, each with one
        /// detail entry per step that referred to it. The default ordinal, case-sensitive comparer
        /// is used, so "a.dll" and "A.dll" form separate entries. The dictionary is never cleared,
        /// so entries from one FindDependencies call are still present in any later call.
        /// </summary>
        private readonly IDictionary<string, IList<ILogDetailData>> _filesNotFound =
            new Dictionary<string, IList<ILogDetailData>>();

        /// <summary>
        /// Create a DependencyFinder, which will parse the given sequence file or workspace
        /// and provide a list of dependencies. No parsing occurs until the FindDependencies
        /// method is called. There must also exist a valid TestStand engine which can be
        /// accessed through tsEngine.
        /// </summary>
        /// <param name="sourceAbsolutePath">The path to the sequence file or workspace being deployed</param>
        /// <param name="tsEngineAccessor">The TestStand engine used to deploy the dependencies</param>
        public DependencyFinder(string sourceAbsolutePath, ISourceItemCreator sourceItemCreator,
            ITestStandEngine tsEngineAccessor, ILogger logger, IFileSystemAccessor fileSystemAccessor)
        {
            // Only the engine and the path are validated; the creator, logger and file system
            // accessor are stored exactly as given.
            if (tsEngineAccessor == null)
            {
                throw new ArgumentException("The TestStand engine is not available.");
            }

            if (!NiLongPath.IsPathRooted(sourceAbsolutePath))
            {
                throw new ArgumentException("The file path must be rooted.");
            }

            _sourceAbsolutePath = sourceAbsolutePath;
            _sourceItemCreator = sourceItemCreator;
            _tsEngineAccessor = tsEngineAccessor;
            _logger = logger;
            _fileSystemAccessor = fileSystemAccessor;
        }

        /// <summary>
        /// Finds the dependent source items of the given sequence file, workspace or project file.
        /// </summary>
        /// <param name="dependencies">The source item of the given file with its dependencies, or null if the file type is not supported</param>
        public void FindDependencies(CancellationToken token, out ISourceItem dependencies)
        {
            lock (_dependencyFindingLock)
            {
                try
                {
                    // TestStand sequence file dependencies
                    _logger.Internal("Getting dependencies for: " + _sourceAbsolutePath);
                    // Workspace is tested before sequence file, so a path both helpers accept is
                    // treated as a workspace. An unsupported type yields null, but missing files
                    // are still logged and modules still unloaded.
                    if (TestStandUtility.IsWorkspaceFile(_sourceAbsolutePath))
                    {
                        dependencies = GetWorkspaceDependencies(token);
                    }
                    else if (TestStandUtility.IsSequenceFile(_sourceAbsolutePath))
                    {
                        // A null parent makes the sequence file the root item rather than a child
                        // of anything.
                        dependencies = GetSequenceFileDependencies(_sourceAbsolutePath, null, token);
                    }
                    else if (TestStandUtility.IsProjectFile(_sourceAbsolutePath))
                    {
                        dependencies = AddProjectFileDependency(token);
                    }
                    else
                    {
                        dependencies = null;
                    }
                    // Runs only when traversal completed without throwing; on cancellation or
                    // another exception the collected missing files are not logged.
                    LogResults();
                }
                finally
                {
                    // Unloading runs after the results are logged, and also when traversal throws,
                    // such as on cancellation, so no module stays loaded in the engine.
                    _tsEngineAccessor.UnloadAllModules();
                }
            }
        }

        /// <summary>
        /// Contents of a project file are not inspected: the user is told its dependencies were not
        /// found, and the file alone becomes the root item.
        /// </summary>
        private ISourceItem AddProjectFileDependency(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _logger.LogMessage(MessageMetadata.TeststandProjectDependenciesNotFound, args: new object[] { _sourceAbsolutePath });

            // With a null parent the item is created but attached to nothing, and it is returned
            // as the result.
            return GetOrCreateDependentSourceItem(null, _sourceAbsolutePath);
        }

        private ISourceItem GetWorkspaceDependencies(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ISourceItem result = null;
            NationalInstruments.TestStand.Interop.API.WorkspaceFile workspaceFile;

            try
            {
                // Calling this method causes TestStand to parse the workspace file whenever it is
                // called. This is a significant operation for large workspace files. This is only
                // necessary for the parent due to TestStand being aggressive about caching
                // dependencies for child files.
                workspaceFile = OpenWorkspaceFile();
                // Null when opening threw a COMException, which OpenWorkspaceFile has already
                // logged; result then stays null and FindDependencies reports no dependencies.
                if (workspaceFile != null)
                {
                    // The workspace is made current for the engine only while its objects are
                    // walked; the finally block clears it again even when the walk is cancelled or
                    // throws.
                    _tsEngineAccessor.CurrentWorkspaceFile = workspaceFile;

                    var rootObject = workspaceFile.RootWorkspaceObject;
                    result = GetWorkspaceObjectDependencies(rootObject, null, null, token);

                    // Picks up a file next to the workspace with the same name, e.g.
                    // C:\Tests\Suite.tsw leads to C:\Tests\Suite.tso, but only if that file
                    // exists.
                    AddDependencyWithDifferentExtension(result, ".tso");
                }
            }
            finally
            {
                _tsEngineAccessor.CurrentWorkspaceFile = null;
                // ReSharper disable once ReassignedVariable
                // ReSharper disable once RedundantAssignment
                workspaceFile = null;
            }

            return result;
        }

        /// <summary>
        /// Converts a COMException from the engine into a logged message and a null return. Any
        /// other exception type propagates to FindDependencies.
        /// </summary>
        private NationalInstruments.TestStand.Interop.API.WorkspaceFile OpenWorkspaceFile()
        {
            NationalInstruments.TestStand.Interop.API.WorkspaceFile workspaceFile = null;
            try
            {
                workspaceFile = _tsEngineAccessor.OpenWorkspaceFile(_sourceAbsolutePath);
            }
            catch (COMException e)
            {
                LogWorkspaceException(_sourceAbsolutePath, e);
            }

            return workspaceFile;
        }

        /// <summary>
        /// Adds a sibling file that shares the item's name but has another extension, and only when
        /// it exists on disk; the sibling becomes a dependent of sourceItem. For example,
        /// C:\Proj\Main.lvproj with ".lvlps" checks C:\Proj\Main.lvlps.
        /// </summary>
        private void AddDependencyWithDifferentExtension(ISourceItem sourceItem, string extension)
        {
            var filePath = NiLongPath.ChangeExtension(sourceItem.AbsolutePath, extension);
            if (_fileSystemAccessor.FileExists(filePath))
            {
                GetOrCreateDependentSourceItem(sourceItem, filePath);
            }
        }

        /// <summary>
        /// Builds the item for one workspace object and then visits its children, passing down this
        /// object's path and the item that children should hang under. The return value is the item
        /// for this object, or null for an object type the switch does not handle.
        /// </summary>
        private ISourceItem GetWorkspaceObjectDependencies(NationalInstruments.TestStand.Interop.API.WorkspaceObject obj,
            string parentPath, ISourceItem parent, CancellationToken token)
        {
            // Let's get our dependencies
            var path = GetWorkspaceObjectPath(obj, parentPath);
            var workspaceDependencyType = obj.ObjectType;
            var shouldRecurse = true;
            ISourceItem newDependency = null;
            // Any object type not listed leaves newDependency null and parent unchanged, so that
            // object's children attach to the nearest enclosing item instead.
            switch (workspaceDependencyType)
            {
                case NationalInstruments.TestStand.Interop.API.WorkspaceObjectTypes.WorkspaceObjectType_File:
                case NationalInstruments.TestStand.Interop.API.WorkspaceObjectTypes.WorkspaceObjectType_CodeModule:
                    // Plain files and code modules become ordinary items and also the parent for
                    // anything they contain.
                    newDependency = GetOrCreateDependentSourceItem(parent, path);
                    parent = newDependency;
                    break;
                case NationalInstruments.TestStand.Interop.API.WorkspaceObjectTypes.WorkspaceObjectType_SequenceFile:
                    // Sequence files are opened and their steps inspected, unless the file is
                    // already known to the source item creator.
                    newDependency = GetSequenceFileDependencies(path, parent, token);
                    parent = newDependency;
                    break;
                case NationalInstruments.TestStand.Interop.API.WorkspaceObjectTypes.WorkspaceObjectType_ProjectFile:
                    // A nested workspace is only warned about. Every project-type object, nested
                    // workspace or not, is added as a single item and its children are not
                    // visited.
                    if (TestStandUtility.IsWorkspaceFile(path))
                    {
                        _logger.LogMessage(
                            MessageMetadata.NestedTeststandWorkspacesNotSupported);
                    }
                    newDependency = GetOrCreateDependentSourceItem(parent, path);
                    shouldRecurse = false;
                    break;
                case NationalInstruments.TestStand.Interop.API.WorkspaceObjectTypes.WorkspaceObjectType_Folder:
                {
                    // Folders have no file on disk, so a virtual item is named by joining the
                    // incoming parentPath with the folder's display name, e.g. C:\Tests with
                    // "Drivers" gives C:\Tests\Drivers.
                    var pathWithName = NiLongPath.Combine(parentPath, obj.DisplayName);
                    newDependency = GetOrCreateDependentSourceItem(parent, pathWithName, true);
                    parent = newDependency;
                    break;
                }
            }

            if (shouldRecurse)
            {
                // Get list of dependencies for the sub-objects of object.
                var numChildren = obj.NumContainedObjects;
                for (var i = 0; i < numChildren; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var child = obj.GetContainedObject(i);
                    try
                    {
                        GetWorkspaceObjectDependencies(child, path, parent, token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure in one child is logged against this object and the
                        // loop moves on, so one broken entry does not hide its siblings.
                        LogWorkspaceObjectException(obj, child, e);
                    }
                }
            }

            return newDependency;
        }

        /// <summary>
        /// Uses the object's own absolute path when it has one; otherwise derives a path from the
        /// parent's path and the display name.
        /// </summary>
        private string GetWorkspaceObjectPath(NationalInstruments.TestStand.Interop.API.WorkspaceObject obj, string parentPath)
        {
            var path = obj.GetAbsolutePath();
            if (string.IsNullOrEmpty(path))
            {
                var name = obj.DisplayName;
                // If parentPath has an extension it is treated as a file and replaced by its
                // directory: C:\Tests\Main.seq becomes C:\Tests, while C:\Tests\Drivers stays as
                // is.
                var fixedPath = NiLongPath.HasExtension(parentPath) ? NiLongPath.GetDirectoryName(parentPath) ?? parentPath : parentPath;
                // A folder named "CodeModules", compared case-insensitively, adds no path segment;
                // it takes the directory itself, so C:\Tests\Main.seq maps it to C:\Tests.
                if (name.OrdinalEquals("CodeModules", true))
                {
                    path = fixedPath;
                }
                else
                {
                    path = NiLongPath.Combine(fixedPath, name);
                }
            }
            return path;
        }

        private ISourceItem GetSequenceFileDependencies(string absolutePath, ISourceItem parent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Checked before GetOrCreateDependentSourceItem creates the item. A sequence file that
            // is already known is linked but not opened again, which also stops endless recursion
            // when two sequence files call each other.
            var sequenceFileAlreadyInSourceItemList = _sourceItemCreator.SourceItemExists(absolutePath);
            // The item is attached to parent even when it already existed, so every caller of a
            // shared sequence file still lists it as a dependency.
            var sequenceFileSourceItem = GetOrCreateDependentSourceItem(parent, absolutePath);

            if (!sequenceFileAlreadyInSourceItemList)
            {
                // this is kind of a heavy-handed way of opening sequence files. Would be best to
                // only have one TestStand API call to open the sequence file. Once that happens,
                // we should use the same TestStand API call for all AddAllSequenceDependencies
                var sequenceFile = TestStandUtility.GetSequenceFileForInspection(absolutePath, _tsEngineAccessor, _logger);

                // Null when the file could not be opened for inspection; the item is then returned
                // with no children.
                if (sequenceFile != null)
                {
                    // recurse through the step list for each entry point
                    var allSteps = TestStandUtility.GetSteps(sequenceFile);
                    foreach (var step in allSteps)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each step is handled separately, so a failure in one step is logged and
                        // the next step is still processed.
                        try
                        {
                            AddStepDependencies(step, absolutePath, sequenceFileSourceItem, token);

                            // Step types are custom-written code modules which make use
                            // of built-in sequences which appear as 'steps' in the Edit
                            // UI, but for my purposes I need to be sure to include their
                            // dependencies, since they can not be called independently
                            // of these step-type custom-written code steps.
                            if (TestStandUtility.IsCustomStepType(step))
                            {
                                AddCustomStepTypeDependencies(step, absolutePath, sequenceFileSourceItem, token);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown before the general catch so that
                            // FindDependencies stops and unloads modules.
                            throw;
                        }
                        catch (Exception e)
                        {
                            LogStepException(step, e);
                        }
                    }
                }
            }

            return sequenceFileSourceItem;
        }
        /// <summary>
        /// Chooses a handler by the step's adapter key. Steps whose adapter matches none of the
        /// tests add nothing. The sequence adapter branch can recurse into other sequence files.
        /// </summary>
        private void AddStepDependencies(IStep step, string sequenceFilePath, ISourceItem sequenceFileSourceItem,
            CancellationToken token)
        {
            var adapterKeyName = step.AdapterKeyName;
            if (TestStandUtility.IsCviOrDllAdapter(adapterKeyName))
            {
                AddCviOrDllAdapterDependencies(step, sequenceFileSourceItem);
            }
            else if (TestStandUtility.IsLabVIEWAdapter(adapterKeyName))
            {
                AddLabVIEWAdapterDependencies(step, sequenceFileSourceItem);
            }
            else if (TestStandUtility.IsSequenceAdapter(adapterKeyName))
            {
                AddSequenceCallAdapterDependencies(step, sequenceFilePath, sequenceFileSourceItem, token);
            }
            else if (TestStandUtility.IsDotNetAdapter(adapterKeyName))
            {
                AddDotNetAdapterDependencies(step, sequenceFileSourceItem);
            }
            else if (TestStandUtility.IsHtBasicAdapter(adapterKeyName))
            {
                AddHtBasicAdapterDependencies(step, sequenceFileSourceItem);
            }
            else if (TestStandUtility.IsAutomationAdapter(adapterKeyName))
            {
                AddAutomationAdapterDependencies(step, sequenceFileSourceItem);
            }
            else if (TestStandUtility.IsNoneAdapter(adapterKeyName))
            {
                AddNoneAdapterDependencies(step, sequenceFileSourceItem, token);
            }
            else if (TestStandUtility.IsPythonAdapter(adapterKeyName))
            {
                AddPythonAdapterDependencies(step, sequenceFileSourceItem);
            }
        }

        /// <summary>
        /// Only ModulePath is required; AddDependency throws when it is empty, and that exception
        /// is logged by the step loop. The source, project and workspace paths are added only when
        /// set.
        /// </summary>
        private void AddCviOrDllAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            var module = (CommonCModule)step.Module;
            AddDependency(module.ModulePath, step, sourceItem);
            AddDependencyIfSpecified(module.SourceFilePath, step, sourceItem);
            AddDependencyIfSpecified(module.ProjectFilePath, step, sourceItem);
            AddDependencyIfSpecified(module.WorkspaceFilePath, step, sourceItem);
        }

        /// <summary>
        /// The Python module file is required like other code module paths.
        /// </summary>
        private void AddPythonAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            var module = (PythonModule)step.Module;
            AddDependency(module.ModulePath, step, sourceItem);

            var virtualEnvironmentPath = module.PythonVirtualEnvironmentPath;
            // A virtual environment path is not added as a dependency; it only raises a
            // user-facing message that names the step and the path.
            if (!string.IsNullOrEmpty(virtualEnvironmentPath))
            {
                var messageDetails = new List<string[]>
                {
                    TestStandUtility.GetStepNameDetailForLogMessage( step ),
                    new [] { "Python Virtual Environment:", virtualEnvironmentPath }
                };
                _logger.LogMessage(MessageMetadata.PythonVirtualDirectoriesAreSpecifiedInTeststandSteps,
                    pathOrVariable: null, args: null, details: LogDetails.CreateTable(messageDetails));
            }
        }

        private void AddLabVIEWAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            // The step's module is cast directly, so a step whose module is not a LabVIEWModule
            // throws and is logged as a step failure.
            var module = (LabVIEWModule)step.Module;
            AddLabVIEWModuleDependencies(step, module, sourceItem);
        }

        private void AddLabVIEWModuleDependencies(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            // Express VIs add nothing; every other module is handled by call type.
            if (!TestStandUtility.IsLabVIEWModuleAnExpressVI(module))
            {
                AddLabVIEWCallDependencies(step, module, sourceItem);
            }
        }

        /// <summary>
        /// Marks an item so that the plugin, not the generic packaging, stages it.
        /// </summary>
        private void SetSourceItemPluginWillStage(ISourceItem sourceItem)
        {
            sourceItem.PluginWillStage = true;
        }

        private void AddLabVIEWCallDependencies(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            // Call types other than VI, class member and property node add no dependencies.
            switch (module.CallType)
            {
                case LabVIEWCallTypes.LabVIEWCallType_VI:
                    AddLabVIEWVICallDependencies(step, module, sourceItem);
                    break;
                case LabVIEWCallTypes.LabVIEWCallType_ClassMember:
                    AddLabVIEWClassMemberCallDependencies(step, module, sourceItem);
                    break;
                case LabVIEWCallTypes.LabVIEWCallType_PropertyNode:
                    AddLabVIEWPropertyNodeCallDependencies(step, module, sourceItem);
                    break;
            }
        }

        /// <summary>
        /// A VI call with a LabVIEW project depends on the project, with the VI recorded under it;
        /// otherwise the VI file, or its container, becomes the item.
        /// </summary>
        private void AddLabVIEWVICallDependencies(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                AddLabVIEWProjectDependencies(step, module, sourceItem);
                return;
            }

            ISourceItem item;
            string absoluteVIPath;
            if (module.GetVIAbsolutePath(out absoluteVIPath))
            {
                string container, pathInContainer;
                ContainerType type;
                // For a VI inside a container, e.g. C:\Lib\Tools.llb\Read.vi, the container
                // C:\Lib\Tools.llb becomes the staged item and the VI is recorded beneath it as a
                // MainVI transient dependency.
                if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, absoluteVIPath, out container, out pathInContainer, out type))
                {
                    item = GetOrCreateDependentSourceItem(sourceItem, container);
                    SetSourceItemPluginWillStage(item);
                    // This is a VI in a LLB (or other container), so the VI is added as a transient dependency
                    // of the container with its absolute path
                    GetOrCreateTransientDependency(item, absoluteVIPath,
                        TransientDependencyType.MainVI);
                }
                else
                {
                    item = GetOrCreateDependentSourceItem(sourceItem, absoluteVIPath);
                    SetSourceItemPluginWillStage(item);
                }
            }
            else
            {
                // If the VI Path points to a single VI, the call to GetVIAbsolutePath() above should return True.
                // If we get here it means the call type is VI, but the path points to a container
                item = AddDependency(module.VIPath, step, sourceItem);
                // AddDependency throws if VIPath is empty; the step loop then logs the step as
                // failed.
                SetSourceItemPluginWillStage(item);
            }
        }

        private void AddLabVIEWClassMemberCallDependencies(IStep step, LabVIEWModule module,
            ISourceItem sourceItem)
        {
            // As with VI calls, a project takes precedence over the class itself.
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                AddLabVIEWProjectDependencies(step, module, sourceItem);
                return;
            }

            AddLabVIEWModuleClassDependency(step, module, sourceItem);
        }

        /// <summary>
        /// True when the module names a project path at all; GetLogDetailDataForStep uses it to
        /// decide whether to ask the engine if the project is valid.
        /// </summary>
        private bool HasLabVIEWProject(LabVIEWModule module)
        {
            return !string.IsNullOrEmpty(module.ProjectPath);
        }

        /// <summary>
        /// Resolves the project file and, if it is found, adds it as a staged item carrying the
        /// called VI or class as transient dependencies, plus optional PPL overrides and the
        /// .aliases and .lvlps siblings.
        /// </summary>
        private void AddLabVIEWProjectDependencies(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            string absoluteProjectPath;
            // When the project is not found, FindFile records it as missing and nothing at all is
            // added for this step, not even the sibling files.
            if (FindFile(module.ProjectPath, step, out absoluteProjectPath))
            {
                var sourceProjectSourceItem = AddDependency(absoluteProjectPath, step, sourceItem);
                if (sourceProjectSourceItem != null)
                {
                    SetSourceItemPluginWillStage(sourceProjectSourceItem);

                    // Property node calls stop at the project item; only VI and class member calls
                    // record what is called inside the project.
                    if (module.CallType != LabVIEWCallTypes.LabVIEWCallType_PropertyNode)
                    {
                        if (module.CallType == LabVIEWCallTypes.LabVIEWCallType_ClassMember)
                        {
                            AddLabVIEWProjectClassTransientDependency(step, module, sourceProjectSourceItem);
                        }
                        else
                        {
                            AddLabVIEWProjectVITransientDependency(step, module, sourceProjectSourceItem);
                        }

                        // Override files are added only when the feature toggle is on and the step
                        // itself is configured for a PPL override.
                        if (TestStandFeatureToggles.IsOverridePplsEnabled && TestStandUtility.IsStepConfiguredForPplOverride(module))
                        {
                            AddPplOverrideFiles(step, module, sourceProjectSourceItem);
                        }
                    }
                }

                // In IP development, it's occassionally necessary to always project include these
                // resources. Such an example would be a lvclass which must explicitly reference an
                // accessor (we have no API to DETERMINE if this is the case, so the safe bet is to
                // always include this). Similarly, may clusters which are used externally are
                // misaligned by default - including the .lvlps prevents this
                AddDependencyWithDifferentExtension(sourceProjectSourceItem, ".aliases");
                AddDependencyWithDifferentExtension(sourceProjectSourceItem, ".lvlps");
            }
        }

        /// <summary>
        /// Builds a chain of Alternative transient dependencies under the project: an optional
        /// override project, then the override PPL file under that, or directly under the project
        /// when no override project is set.
        /// </summary>
        private void AddPplOverrideFiles(IStep step, LabVIEWModule module, ISourceItem sourceProjectSourceItem)
        {
            ITransientDependenciesContainer baseTransientDependencyContainer = sourceProjectSourceItem;
            if (!string.IsNullOrEmpty(module.OverrideBinaryProjectPath))
            {
                var overrideProjectFile = string.Empty;

                string absolutePath;
                // Resolved relative to the step's sequence file. When the engine cannot find it,
                // the configured path is kept as written and recorded as missing, instead of
                // building a synthetic path as FindFile does.
                if (!_tsEngineAccessor.FindFile(module.OverrideBinaryProjectPath, out absolutePath, step.Sequence.SequenceFile))
                {
                    overrideProjectFile = module.OverrideBinaryProjectPath;
                    AddFileNotFound(overrideProjectFile, module.AsModule().Step, module);
                }
                else
                {
                    overrideProjectFile = absolutePath;
                }
                baseTransientDependencyContainer = GetOrCreateTransientDependency(sourceProjectSourceItem,
                    overrideProjectFile, TransientDependencyType.Alternative);
            }

            var overridePplFile = string.Empty;
            string overridePplAbsoluteFilePath;
            if (TryGetOverrideAbsolutePath(module, out overridePplAbsoluteFilePath))
            {
                string container, pathInContainer;
                ContainerType type;

                // When the override binary lives inside a container, the container file is what is
                // recorded, not the path inside it.
                if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, overridePplAbsoluteFilePath, out container, out pathInContainer, out type))
                {
                    overridePplFile = container;
                }
                else
                {
                    overridePplFile = overridePplAbsoluteFilePath;
                }
            }
            else
            {
                // The override file could not be located
                overridePplFile = GetOverrideModulePath(module);
                // The unresolved override is still added below, under its configured path, so the
                // chain is complete even though the file is missing.
                AddFileNotFound(overridePplFile, module.AsModule().Step, module);
            }
            GetOrCreateTransientDependency(baseTransientDependencyContainer, overridePplFile, TransientDependencyType.Alternative);
        }

        /// <summary>
        /// Class member calls override a class; every other call type overrides a VI.
        /// </summary>
        private string GetOverrideModulePath(LabVIEWModule module)
        {
            if (module.CallType == LabVIEWCallTypes.LabVIEWCallType_ClassMember)
            {
                return module.OverrideBinaryClassPath;
            }
            return module.OverrideBinaryVIPath;
        }

        /// <summary>
        /// Writes to whichever override field GetOverrideModulePath would read, chosen by the same
        /// call type test.
        /// </summary>
        private void SetOverrideModulePath(LabVIEWModule module, string path)
        {
            if (module.CallType == LabVIEWCallTypes.LabVIEWCallType_ClassMember)
            {
                module.OverrideBinaryClassPath = path;
            }
            else
            {
                module.OverrideBinaryVIPath = path;
            }
        }

        /// <summary>
        /// Returns the engine's answer for the binary override of the class or VI;
        /// absolutePathIfFound is whatever the engine writes.
        /// </summary>
        public bool TryGetOverrideAbsolutePath(LabVIEWModule module, out string absolutePathIfFound)
        {
            if (module.CallType == LabVIEWCallTypes.LabVIEWCallType_ClassMember)
            {
                return module.GetClassAbsolutePathEx(LabVIEWModuleOverrideTypes.LabVIEWModuleOverrideType_Binary, out absolutePathIfFound);
            }
            return module.GetVIAbsolutePathEx(LabVIEWModuleOverrideTypes.LabVIEWModuleOverrideType_Binary, out absolutePathIfFound);
        }

        private void AddLabVIEWPropertyNodeCallDependencies(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            // Checked first, so a property node with a project depends on the project even if it
            // also calls a class.
            if (TestStandUtility.HasLabVIEWProject(module))
            {
                AddLabVIEWProjectDependencies(step, module, sourceItem);
            }
            else if (TestStandUtility.LabVIEWPropertyNodeCallsClass(module))
            {
                AddLabVIEWModuleClassDependency(step, module, sourceItem);
            }
        }

        /// <summary>
        /// Records the called VI under a transient container. A VI inside a container is nested
        /// twice: the container first, then the VI beneath it, e.g. Tools.llb and then
        /// Tools.llb\Read.vi.
        /// </summary>
        private void AddLabVIEWProjectVITransientDependency(IStep step, LabVIEWModule module,
            ITransientDependenciesContainer sourceItem)
        {
            string viPath;
            if (module.GetVIAbsolutePath(out viPath))
            {
                // Handle the case where this VI is in a container such as llb
                string container, pathInContainer;
                ContainerType type;
                if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, viPath, out container, out pathInContainer, out type))
                {
                    var llbTransientDependency = GetOrCreateTransientDependency(sourceItem, container,
                        TransientDependencyType.MainVI);
                    // This is a VI in a LLB (or other container), so the VI is added with its absolute path
                    // below the container.
                    var viTranDep = GetOrCreateTransientDependency(llbTransientDependency, viPath,
                        TransientDependencyType.MainVI);
                }
                else
                {
                    GetOrCreateTransientDependency(sourceItem, viPath, TransientDependencyType.MainVI);
                }
            }
            else
            {
                // The VI path is recorded as written by the step, since no absolute path could be
                // resolved.
                AddFileNotFound(module.VIPath, step, module);
            }
        }

        /// <summary>
        /// Records the class and its called VI under the project, nesting the class beneath its
        /// container when it lives in one.
        /// </summary>
        private void AddLabVIEWProjectClassTransientDependency(IStep step, LabVIEWModule module,
            ITransientDependenciesContainer sourceItem)
        {
            string classPath;
            if (module.GetClassAbsolutePath(out classPath))
            {
                ITransientDependency classTranDep;
                string container, pathInContainer;
                ContainerType type;

                // Handle the case where this Class is in a container such as llb
                var classIsInContainer = TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, classPath, out container, out pathInContainer, out type);
                if (classIsInContainer)
                {
                    var llbTranDep = GetOrCreateTransientDependency(sourceItem, container,
                        TransientDependencyType.MainVI);
                    // This is a class in a LLB (or other container), so the class is added with its absolute path
                    // below the container.
                    classTranDep = GetOrCreateTransientDependency(llbTranDep, classPath,
                        TransientDependencyType.MainVI);
                }
                else
                {
                    // Outside a container the class is recorded directly, and the helper call
                    // below also nests the VI under it or reports it missing.
                    classTranDep = GetOrCreateTransientDependency(sourceItem, classPath,
                        TransientDependencyType.MainVI);
                    // This is not a container (LLB), so we proceed as normal
                    // Just specify the folder/class with absolute path
                    AddLabVIEWProjectVITransientDependency(step, module, classTranDep);
                }

                string viPath;
                // In the non-container case the helper has already added this VI;
                // GetOrCreateTransientDependency finds it by path and adds no duplicate.
                if (module.GetVIAbsolutePath(out viPath))
                {
                    // Just specify the folder/class/vi with absolute path
                    GetOrCreateTransientDependency(classTranDep, viPath,
                        TransientDependencyType.MainVI);
                }
                else if (classIsInContainer)
                {
                    // Outside a container, AddLabVIEWProjectVITransientDependency has already
                    // reported the missing VI.
                    AddFileNotFound(module.VIPath, step, module);
                }
            }
            else
            {
                // Nothing is recorded under the project for this step when the class cannot be
                // resolved.
                AddFileNotFound(module.ClassPath, step, module);
            }
        }

        /// <summary>
        /// Without a project, the class file, or the container holding it, becomes a staged source
        /// item, and the called VI is recorded beneath it.
        /// </summary>
        private void AddLabVIEWModuleClassDependency(IStep step, LabVIEWModule module, ISourceItem sourceItem)
        {
            string absoluteClassPath;
            if (module.GetClassAbsolutePath(out absoluteClassPath))
            {
                string container, pathInContainer;
                ContainerType type;
                if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, absoluteClassPath, out container, out pathInContainer, out type))
                {
                    // sourceItem is replaced by the container item, so the class transient
                    // dependency hangs under the container and not under the sequence file.
                    sourceItem = AddDependency(container, step, sourceItem);
                    SetSourceItemPluginWillStage(sourceItem);

                    var folderDependency = GetOrCreateTransientDependency(sourceItem, absoluteClassPath,
                        TransientDependencyType.MainVI);
                    AddClassModuleTransientDependencies(step, module, folderDependency);
                }
                else
                {
                    sourceItem = AddDependency(absoluteClassPath, step, sourceItem);
                    SetSourceItemPluginWillStage(sourceItem);
                    AddClassModuleTransientDependencies(step, module, sourceItem);
                }
            }
            else
            {
                AddFileNotFound(module.ClassPath, step, module);
            }
        }

        private void AddClassModuleTransientDependencies(IStep step, LabVIEWModule module,
            ITransientDependenciesContainer sourceItem)
        {
            // Property node calls reference the class only, so no VI is recorded.
            if (module.CallType == LabVIEWCallTypes.LabVIEWCallType_PropertyNode)
            {
                return;
            }

            ITransientDependency transientDependency;
            string absoluteVIPath;
            if (module.GetVIAbsolutePath(out absoluteVIPath))
            {
                transientDependency = GetOrCreateTransientDependency(sourceItem, absoluteVIPath,
                    TransientDependencyType.MainVI);
            }
            else
            {
                // The missing VI is recorded under the call name rather than a file path.
                AddFileNotFound(module.CallName, step, module);
            }
        }

        /// <summary>
        /// Used when opening the workspace itself failed; the exception message becomes a detail
        /// row.
        /// </summary>
        private void LogWorkspaceException(string path, Exception exception)
        {
            var details = new List<string[]>
            {
                new[] {"Workspace file:", path},
                new[] {"Additional details: ", exception.Message}
            };
            _logger.LogMessage(MessageMetadata.CouldNotDiscoverDependencies, args: new object[] { path },
                details: LogDetails.CreateTable(details));
        }

        /// <summary>
        /// parent is the object whose child failed; the user message names the child by display
        /// name.
        /// </summary>
        private void LogWorkspaceObjectException(NationalInstruments.TestStand.Interop.API.WorkspaceObject parent,
            NationalInstruments.TestStand.Interop.API.WorkspaceObject obj, Exception exception)
        {
            var details = new List<string[]>()
            {
                new[] { "Workspace file:", parent.Path },
                new[] { "Workspace dependency:", obj.DisplayName },
                new[] { "Additional details: ", exception.Message }
            };
            _logger.LogMessage(MessageMetadata.CouldNotDiscoverDependencies, args: new object[] { obj.DisplayName },
                details: LogDetails.CreateTable(details));
        }

        /// <summary>
        /// Writes only to the internal log, not as a user-facing message. With a null exception no
        /// "Additional details" row is added.
        /// </summary>
        private void LogStepExceptionInternal(IStep step, Exception exception)
        {
            var stepDetails = TestStandUtility.GetStepDetailsForLogMessage(step);
            if (exception != null)
            {
                stepDetails.Add(new[] { "Additional details: ", exception.Message });
            }

            var messageDetails = LogDetails.CreateTable(stepDetails);

            _logger.Internal("Could not determine the dependencies of " + step.Name + ".", messageDetails);
        }

        /// <summary>
        /// User-facing counterpart of LogStepExceptionInternal; the exception must be non-null
        /// because its message is always read.
        /// </summary>
        private void LogStepException(IStep step, Exception exception)
        {
            var stepDetails = TestStandUtility.GetStepDetailsForLogMessage(step);
            stepDetails.Add(new[] { "Additional details: ", exception.Message });
            var messageDetails = LogDetails.CreateTable(stepDetails);

            _logger.LogMessage(MessageMetadata.CouldNotDiscoverDependencies, args: new object[] { step.Name },
                details: messageDetails);
        }

        /// <summary>
        /// Optional paths are skipped when empty; a non-empty path is resolved, and if not found it
        /// is recorded as missing and added under a synthetic path.
        /// </summary>
        private void AddDependencyIfSpecified(string dependencyFilePath, IStep step, ISourceItem sourceItem)
        {
            // If the file path hasn't been set, return immediately.
            if (string.IsNullOrEmpty(dependencyFilePath))
            {
                return;
            }

            var absoluteFilePath = GetAbsoluteFilePath(dependencyFilePath, step);
            GetOrCreateDependentSourceItem(sourceItem, absoluteFilePath);
        }

        /// <summary>
        /// Adds the given file as a dependency of the source item. Throws an exception if no path is specified.
        /// </summary>
        private ISourceItem AddDependency(string dependencyFilePath, IStep step, ISourceItem sourceItem)
        {
            if (string.IsNullOrEmpty(dependencyFilePath))
            {
                throw new ArgumentException("The code module path was not specified.");
            }

            // A path the engine cannot find still yields an item, using the path FindFile builds
            // from the sequence file.
            var absoluteFilePath = GetAbsoluteFilePath(dependencyFilePath, step);
            return GetOrCreateDependentSourceItem(sourceItem, absoluteFilePath);
        }

        private void AddSequenceCallAdapterDependencies(IStep step, string sequenceFilePath, ISourceItem sequenceFileItem,
            CancellationToken token)
        {
            // The Run VI Asynchronously step uses the sequence adapter but calls a VI, so it is
            // handled as a LabVIEW module.
            if (TestStandUtility.IsRunVIAsynchronouslyStep(step))
            {
                AddRunVIAsynchronouslyStepDependencies(step, sequenceFileItem);
            }
            else
            {
                var module = (SequenceCallModule)step.Module;
                AddSequenceCallModuleDependencies(step, sequenceFilePath, sequenceFileItem, module, token);
            }
        }

        private void AddRunVIAsynchronouslyStepDependencies(IStep step, ISourceItem sequenceFileItem)
        {
            // The LabVIEW module is read from the step's "VIModule" property instead of
            // step.Module.
            var module = (LabVIEWModule)step.AsPropertyObject().GetPropertyObject("VIModule", (int)NationalInstruments.TestStand.Interop.API.PropertyOptions.PropOption_NoOptions);
            AddLabVIEWModuleDependencies(step, module, sequenceFileItem);
        }

        private void AddSequenceCallModuleDependencies(IStep step, string sequenceFilePath,
            ISourceItem sequenceFileItem, SequenceCallModule module, CancellationToken token)
        {
            // Calls into the same file need nothing: its steps are already being walked.
            if (module.UseCurrentFile)
            {
                return;
            }

            var specifyByExpression = module.SpecifyByExpression;

            string path;
            bool found;

            if (specifyByExpression)
            {
                // Under the Build operation a failed expression is logged by the evaluation and
                // gives null. That, like an expression that evaluates to empty, is then skipped.
                path = TestStandUtility.EvaluatePathExpression(step, module.SequenceFilePath, _tsEngineAccessor, _logger,
                    Operation.Build, findFile: true);
                // The expression is evaluated with file search on, so a non-empty result counts as
                // found.
                found = !string.IsNullOrEmpty(path);
            }
            else
            {
                // For a literal path, a missing file is recorded and path receives the synthetic
                // path, so path is never empty afterwards.
                found = FindFile(module.SequenceFilePath, step, out path);
            }

            // A literal path always continues; an expression continues only when it produced a
            // path.
            if (!specifyByExpression || !string.IsNullOrEmpty(path))
            {
                // We don't need to get the dependencies of the current file because we've already done that in GetSequenceFileDependencies.
                if (!path.PathEquals(sequenceFilePath))
                {
                    // A found file is opened and walked; a missing one becomes a plain item under
                    // its synthetic path, with no steps to inspect.
                    if (found)
                    {
                        GetSequenceFileDependencies(path, sequenceFileItem, token);
                    }
                    else
                    {
                        GetOrCreateDependentSourceItem(sequenceFileItem, path);
                    }
                }
            }
        }

        private void AddDotNetAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            var dotNetModule = (DotNetModule)step.Module;
            DotNetModuleAssemblyLocations assemblyLocation;
            string assemblyFilePath;
            // The engine reports where the assembly comes from and, for a file, its path.
            dotNetModule.GetAssembly(out assemblyLocation, out assemblyFilePath);

            // Only assemblies loaded from a file add a dependency; any other location adds
            // nothing.
            if (assemblyLocation == DotNetModuleAssemblyLocations.DotNetModuleAssemblyLocation_File)
            {
                AddDependency(assemblyFilePath, step, sourceItem);
            }
        }

        private void AddHtBasicAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            // The subroutine file is required; an empty path throws in AddDependency and the step
            // is logged as failed.
            var module = (HTBasicModule)step.Module;
            AddDependency(module.SubroutineFilePath, step, sourceItem);
        }

        private void AddAutomationAdapterDependencies(IStep step, ISourceItem sourceItem)
        {
            var module = (ActiveXModule)step.Module;
            var filePath = module.FilePath;
            // An empty file path is not an error here; it is noted in the internal log with no
            // exception details.
            if (!string.IsNullOrEmpty(filePath))
            {
                AddDependency(filePath, step, sourceItem);
            }
            else
            {
                // if there's no file path to add, pass empty exception to log step
                LogStepExceptionInternal(step, null);
            }
        }

        /// <summary>
        /// Steps without a code module are recognised by step type; types other than the five below
        /// add nothing.
        /// </summary>
        private void AddNoneAdapterDependencies(IStep step, ISourceItem sequenceFileSourceItem, CancellationToken token)
        {
            if (TestStandUtility.IsPropertyLoaderStep(step))
            {
                AddPropertyLoaderStepDependencies(step, sequenceFileSourceItem, token);
            }
            else if (TestStandUtility.IsLegacyPropertyLoaderStep(step))
            {
                AddGenericStepDependencies(step, step.AsPropertyObject(), sequenceFileSourceItem, GenericStepUpdater.LegacyPropertyLoader);
            }
            else if (TestStandUtility.IsDeployLibraryStep(step))
            {
                AddDeployLibraryStepDependencies(step, sequenceFileSourceItem, token);
            }
            else if (TestStandUtility.IsCallExecutableStep(step))
            {
                AddGenericStepDependencies(step, step.AsPropertyObject(), sequenceFileSourceItem, GenericStepUpdater.Executable);
            }
            else if (TestStandUtility.IsCsvStep(step))
            {
                AddGenericStepDependencies(step, step.AsPropertyObject(), sequenceFileSourceItem, GenericStepUpdater.Csv);
            }
        }

        private void AddPropertyLoaderStepDependencies(IStep step, ISourceItem sequenceFileSourceItem, CancellationToken token)
        {
            // A property loader step can list several sources; each is resolved as its own generic
            // dependency.
            var sources = TestStandUtility.GetPropertyLoaderSources(step);
            var numSources = sources.GetNumElements();

            for (var i = 0; i < numSources; ++i)
            {
                token.ThrowIfCancellationRequested();

                var source = sources.GetPropertyObjectByOffset(i, (int)NationalInstruments.TestStand.Interop.API.PropertyOptions.PropOption_NoOptions);
                AddGenericStepDependencies(step, source, sequenceFileSourceItem, GenericStepUpdater.PropertyLoader);
            }
        }

        /// <summary>
        /// The updater works out the file path for one property object of the step and reports
        /// whether it came from an expression.
        /// </summary>
        private void AddGenericStepDependencies(IStep step, NationalInstruments.TestStand.Interop.API.PropertyObject sourcePropertyObject, ISourceItem sequenceFileSourceItem, GenericStepUpdater genericStepUpdater)
        {
            var absoluteFilePath = genericStepUpdater.GetStepPath(step, sourcePropertyObject, _tsEngineAccessor,
                default(Operation), _logger, true, out bool specifyByExpression);

            // As with sequence calls, an expression that gave no path is skipped, while a literal
            // path always continues.
            if (!specifyByExpression || !string.IsNullOrEmpty(absoluteFilePath))
            {
                // These files are not staged by the plugin, unlike LabVIEW items. An empty literal
                // path makes AddDependency throw, and the step loop logs it.
                AddDependency(absoluteFilePath, step, sequenceFileSourceItem).PluginWillStage = false;
            }
        }

        private void AddDeployLibraryStepDependencies(IStep step, ISourceItem sourceItem, CancellationToken token)
        {
            var libraries = TestStandUtility.GetLibrariesPropertyObject(step);
            var numLibraries = libraries.GetNumElements();

            for (var i = 0; i < numLibraries; ++i)
            {
                token.ThrowIfCancellationRequested();

                var library = libraries.GetPropertyObjectByOffset(i, (int)NationalInstruments.TestStand.Interop.API.PropertyOptions.PropOption_NoOptions);
                // File search is off here, so the returned path may be relative;
                // AddDependencyIfSpecified resolves it through FindFile and skips it if empty.
                var relativeLibraryPath = TestStandUtility.GetLibraryPath(
                    library,
                    step,
                    _tsEngineAccessor,
                    logger: _logger,
                    Operation.Build,
                    findFile: false);

                AddDependencyIfSpecified(relativeLibraryPath, step, sourceItem);
            }
        }

        private void AddCustomStepTypeDependencies(IStep step, string sequenceFilePath,
            ISourceItem sequenceFileSourceItem, CancellationToken token)
        {
            // Sub-steps go through the same adapter dispatch and attach to the same sequence file
            // item. An exception in one sub-step ends this loop and is logged against the outer
            // step.
            foreach (var subStep in TestStandUtility.GetSubSteps(step))
            {
                token.ThrowIfCancellationRequested();
                AddStepDependencies(subStep, sequenceFilePath, sequenceFileSourceItem, token);
            }
        }

        /// <summary>
        /// The found flag is ignored: a missing file is already recorded by FindFile, and the
        /// synthetic path is returned instead.
        /// </summary>
        private string GetAbsoluteFilePath(string filePath, IStep step)
        {
            string absoluteCodeModulePath; // the path on disk
            FindFile(filePath, step, out absoluteCodeModulePath);
            return absoluteCodeModulePath;
        }

        /// <summary>
        /// Reuses a dependent of parent with the same path when there is one. Otherwise it asks the
        /// creator for the item and attaches it to parent. With a null parent the item is returned
        /// unattached.
        /// </summary>
        private ISourceItem GetOrCreateDependentSourceItem(ISourceItem parent, string path, bool isVirtual = false)
        {
            var item = GetDependencyIfAlreadyExists(parent, path);
            if (item != null)
            {
                return item;
            }

            item = _sourceItemCreator.GetOrCreateItemReference(path, isVirtual);
            _logger.Internal("Identified dependency: " + item.Name);

            // Membership is still checked, so the parent never lists the same item twice even if
            // the path comparison above missed it.
            if (parent != null && !parent.DependentItems.Contains(item))
            {
                parent.AddDependentItem(item);
            }

            return item;
        }

        /// <summary>
        /// Deduplicates transient dependencies by path within one container. Whether the file
        /// exists is captured once, when the entry is created.
        /// </summary>
        private ITransientDependency GetOrCreateTransientDependency(ITransientDependenciesContainer sourceItem,
            string path, TransientDependencyType transientDependencyType)
        {
            var transientDependency = sourceItem.TransientDependencies.FirstOrDefault(
                td => td.SourcePath.PathEquals(path));
            if (transientDependency == null)
            {
                transientDependency = new TransientDependency(path, transientDependencyType,
                    _fileSystemAccessor.FileExists(path));
                _logger.Internal("Identified transient dependency: " + path);
                sourceItem.TransientDependencies.Add(transientDependency);
            }
            return transientDependency;
        }

        /// <summary>
        /// A null parent or a null DependentItems list gives null, which sends the caller to the
        /// creator.
        /// </summary>
        private static ISourceItem GetDependencyIfAlreadyExists(ISourceItem parentItem, string path)
        {
            return parentItem?.DependentItems?.FirstOrDefault(item =>
                item.AbsolutePath.PathEquals(path));
        }

        /// <summary>
        /// Return the absolute path of the given relative path. The step and sequence file are used to assist in determining the absolute path.
        /// </summary>
        /// <returns>
        ///  True if the file was found; the absolute path is returned.
        ///  False if the file was not found; the file is recorded as missing and a path based on the sequence file path is returned.
        /// </returns>
        private bool FindFile(string fileName, IStep step, out string absoluteFilePath)
        {
            var sequenceFile = step.Sequence?.SequenceFile;
            // The engine searches relative to the step's sequence file when one is available.
            var found = _tsEngineAccessor.FindFile(fileName, out absoluteFilePath, sequenceFile);
            if (!found)
            {
                AddFileNotFound(fileName, step, null);
                // The missing file gets a path under the sequence file, so the same name
                // referenced from different sequence files yields different items.
                absoluteFilePath = CreateUniquePathForMissingFile(fileName, sequenceFile);
            }
            return found;
        }

        /// <summary>
        /// Joins the sequence file's own path with the reference, e.g. C:\Tests\Main.seq and
        /// Missing.dll give C:\Tests\Main.seq\Missing.dll.
        /// </summary>
        private static string CreateUniquePathForMissingFile(string referencePath, NationalInstruments.TestStand.Interop.API.SequenceFile sequenceFile)
        {
            return NiLongPath.Combine(sequenceFile.Path, referencePath);
        }

        /// <summary>
        /// Builds one log row naming the step and path, with child rows for the step's details, the
        /// missing path and, where relevant, the engine's project error.
        /// </summary>
        private LogDetailData GetLogDetailDataForStep(string relativePath, IStep step, LabVIEWModule module)
        {
            var mainLogDetails = new LogDetailData(TestStandUtility.GetStepNameDetailForLogMessage(step, relativePath), true, true, false, false);

            var childLogDetails = TestStandUtility.GetDetailsOfStepForLogMessage(step);
            if (!string.IsNullOrEmpty(relativePath))
            {
                childLogDetails.Add(new[] { "Missing File Path:", relativePath });
            }
            string projectErrorMessage;
            // Only LabVIEW modules with a project path are checked, and the engine's message is
            // added only when it reports the project as invalid.
            if (module != null && HasLabVIEWProject(module) && !module.IsProjectValid(out projectErrorMessage))
            {
                childLogDetails.Add(new[] { "Error reported from the TestStand engine:", projectErrorMessage });
            }

            var childDetailsEnumerable = from d in childLogDetails
                                         select new LogDetailData(d, true, false, false, false);
            mainLogDetails.AddChildren(childDetailsEnumerable);
            return mainLogDetails;
        }

        /// <summary>
        /// Groups reports by path: two steps missing Drivers.dll give one key with two detail
        /// entries, logged later as one message.
        /// </summary>
        private void AddFileNotFound(string relativePath, IStep step, LabVIEWModule module)
        {
            if (!_filesNotFound.ContainsKey(relativePath))
            {
                _filesNotFound[relativePath] = new List<ILogDetailData>();
            }
            _filesNotFound[relativePath].Add(GetLogDetailDataForStep(relativePath, step, module));
        }

        /// <summary>
        /// One user-facing message per distinct missing path, with a table holding every step that
        /// referred to it.
        /// </summary>
        private void LogFilesNotFound()
        {
            foreach (var fileNotFound in _filesNotFound)
            {
                var details = LogDetails.CreateTable(fileNotFound.Value);
                _logger.LogMessage(MessageMetadata.DependentFileNotFoundWhileDiscoveringDependencies, args: new object[] { fileNotFound.Key },
                    details: details);
            }
        }

        /// <summary>
        /// Only missing files are reported here; step and workspace failures were logged as they
        /// happened.
        /// </summary>
        private void LogResults()
        {
            if (_filesNotFound.Any())
            {
                LogFilesNotFound();
            }
        }
    }
}
