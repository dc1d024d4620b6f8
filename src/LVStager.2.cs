/*
 * Prepares the LabVIEW content among a TestStand build's distribution items and hands it to a
 * LabVIEW distribution interface for staging. StageDistributionItems sorts the items into projects
 * and loose code files (VIs, classes, LLBs, libraries). It then walks each sequence file's steps,
 * exports the LabVIEW modules embedded in them to temporary files, and adds each one either to a
 * matching project or to the loose list. After gathering top-level VI paths, it unloads all
 * TestStand modules, calls StageDistribution and logs the returned messages. It then records every
 * staged project and loose item in the results mapper, keyed back to the distribution item it came
 * from. The injected accessors, logger and interface factory are shared by all methods.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using NationalInstruments.PackageBuilder.Engine;
using LogLevel = NationalInstruments.PackageBuilder.Engine.LogLevel;
using System.Threading;
using COMException = System.Runtime.InteropServices.COMException;
using Step = NationalInstruments.TestStand.Interop.API.Step;
using ILogger = NationalInstruments.PackageBuilder.Engine.ILogger;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
  /// <summary>
  /// Handles all LabVIEW staging logic.
  /// </summary>
  public class LVStager
  {
    private readonly ITestStandEngineAccessor tsEngineAccessor;
    private readonly IFileSystemAccessor fileSystemAccessor;
    private readonly ILogger logger;
    /// <summary>
    /// This is a factory rather than an instance, and it is invoked again at each use: once for
    /// staging and once for each project that includes all of its files.
    /// </summary>
    private readonly Func<ILVDistributionInterface> getLVDistributionInterface;

    public LVStager(ITestStandEngineAccessor tsEngineAccessor, IFileSystemAccessor fileSystemAccessor,
      Func<ILVDistributionInterface> getLVDistributionInterface, ILogger logger)
    {
      this.fileSystemAccessor = fileSystemAccessor;
      this.tsEngineAccessor = tsEngineAccessor;
      this.getLVDistributionInterface = getLVDistributionInterface;
      this.logger = logger;
    }

    /// <summary>
    /// Stages the distribution items and adds entries to the results mapper.
    /// </summary>
    /// <param name="distributionItemsForCurrentTrd">
    /// The distribution items for current TRD.
    /// </param>
    /// <param name="distributionItemsByDestination">
    /// The distribution items grouped by destination.
    /// </param>
    /// <param name="buildOptions">
    /// The build options.
    /// </param>
    /// <param name="labviewResultsMapper">
    /// Maps LabVIEW types to their destinations.
    /// </param>
    /// <param name="token">
    /// The token.
    /// </param>
    public void StageDistributionItems(IEnumerable<ITestStandDistributionFileItem> distributionItemsForCurrentTrd,
      IGrouping<string, ITestStandDistributionFileItem>[] distributionItemsByDestination, BuildOptions buildOptions,
      ILabviewResultsMapper labviewResultsMapper, CancellationToken token)
    {
      // The items are materialized once because they are enumerated by the classification pass and
      // again when the mapper's lookup is built.
      ITestStandDistributionFileItem[] testStandDistributionFileItems = distributionItemsForCurrentTrd.ToArray();

      List<LVProject> projects;
      List<LVCodeFile> looseVIs;
      // Besides splitting the items, this exports VIs embedded in sequence files through the
      // TestStand engine. It throws if any step fails to export.
      GetLabviewProjectsAndLooseVIs(testStandDistributionFileItems, out projects, out looseVIs);

      var projectsArray = projects.ToArray();
      var looseVIsArray = looseVIs.ToArray();

      // get top level trd items for labview vis
      IEnumerable<TopLevelItemPath> topLevelItemPaths = projectsArray.SelectMany(project => project.ProjectItems).Concat(looseVIsArray)
        .Where(file => file.IsExportedVi)
        .Select(file => new TopLevelItemPath(file.SourcePath, buildOptions.TargetRootDirectory));
      // Every .vi item in each destination group is paired with that group's key as its target
      // root. Exported VIs from projects and the loose list are appended, and they use
      // buildOptions.TargetRootDirectory instead. Example: a group keyed "C:\Target" holding
      // "C:\src\a.vi" and "C:\src\b.dll" yields one path, for a.vi. The extension test ignores
      // case, so ".VI" also matches.
      TopLevelItemPath[] allTopLevelItemPaths =
        distributionItemsByDestination.Select(dest => new {dest, targetRootDirectory = dest.Key})
          .SelectMany(a => a.dest, (a, di) => new {a, di})
          .Select(a => new {a, sourceAbsolutePath = a.di.SourceAbsolutePath})
          .Select(a => new {a, extension = Path.GetExtension(a.sourceAbsolutePath)})
          .Where(a => a.extension.EqualsIgnoreCase(".vi"))
          .Select(a => new TopLevelItemPath(a.a.sourceAbsolutePath, a.a.a.a.targetRootDirectory))
          .Concat(topLevelItemPaths)
          .ToArray();

      // When nothing LabVIEW-related was found, staging and mapping are skipped and the TestStand
      // modules are left loaded.
      if (!projectsArray.Any() && !looseVIsArray.Any())
      {
        return;
      }

      // Modules are unloaded only when there is something to stage, and always before
      // StageDistribution runs.
      this.tsEngineAccessor.UnloadAllModules();

      Dictionary<string, PathTransform[]> pathTransformsByProject;
      string[] dependencyPackageNames;
      List<string> messages;
      // The path transforms it returns, keyed by project, are later passed to the results mapper.
      // Its messages are reported below.
      this.getLVDistributionInterface.Invoke().StageDistribution(projectsArray, looseVIsArray, allTopLevelItemPaths, buildOptions, token,
                             out pathTransformsByProject, out dependencyPackageNames, out messages);

      // Every message from staging is logged at Error level with the "[LabVIEW]" prefix, yet the
      // method still continues on to the mapper step.
      foreach (var message in messages)
      {
        this.AddLogEntry(LogLevel.Error, message, Operation.TestStandBuild);
      }

      this.AddToLabviewResultsMapper(labviewResultsMapper,
                                     testStandDistributionFileItems, projectsArray, looseVIsArray,
                                     pathTransformsByProject);
    }

    /// <summary>
    /// Links each project and loose item to the OriginalNiPathName of the distribution item it came
    /// from, then stores the per-project path transforms.
    /// </summary>
    private void AddToLabviewResultsMapper(ILabviewResultsMapper labviewResultsMapper,
      IEnumerable<ITestStandDistributionFileItem> distributionItems,
      LVProject[] projects,
      LVCodeFile[] looseVIs,
      Dictionary<string, PathTransform[]> pathTransformsByProject)
    {
      // Keyed by absolute source path. ToDictionary throws ArgumentException if two items share a
      // path, and the indexer below throws KeyNotFoundException when no item matches a key.
      Dictionary<string, ITestStandDistributionFileItem> distributionItemsBySourcePath =
        distributionItems.ToDictionary(di => di.SourceAbsolutePath);
      ITestStandDistributionFileItem tsDistributionFileItem = null;
      foreach (LVProject lvProject in projects)
      {
        // Projects are built straight from distribution items, so a project's SourcePath is its
        // item's SourceAbsolutePath.
        tsDistributionFileItem = distributionItemsBySourcePath[lvProject.SourcePath];
        labviewResultsMapper.Add(lvProject, tsDistributionFileItem.OriginalNiPathName);
      }
      foreach (LVCodeFile looseLVItem in looseVIs)
      {
        // Class members are looked up by their class file, not their own path. Example: a member
        // with ClassPath "C:\src\Foo.lvclass" is keyed as that class path.
        string pathToMapper = string.IsNullOrEmpty(looseLVItem.ClassPath)
          ? looseLVItem.SourcePath
          : looseLVItem.ClassPath;

        string containerPath;
        string pathInContainer;
        ContainerType type;
        // A file inside a container such as an LLB maps to the container, because the container is
        // the distribution item.
        if (TestStandUtility.IsLvFileInContainer(this.fileSystemAccessor, pathToMapper, out containerPath,
                                                  out pathInContainer, out type))
        {
          pathToMapper = containerPath;
        }
        else if (looseLVItem.IsExportedVi)
        {
          // VIs exported from steps live in temporary files, so they are mapped back to the
          // sequence file that calls them.
          pathToMapper = looseLVItem.CallingSequenceFilePath;
        }
        tsDistributionFileItem = distributionItemsBySourcePath[pathToMapper];
        labviewResultsMapper.Add(looseLVItem, tsDistributionFileItem.OriginalNiPathName);
      }

      labviewResultsMapper.AddPathTransformsByProject(pathTransformsByProject);
    }

    /// <summary>
    /// Gets the distribution items representing labview projects and labview loose VIs or Classes.
    /// </summary>
    /// <param name="distributionItems">
    /// The distribution items.
    /// </param>
    /// <param name="projects">
    /// Receives the labview projects.
    /// </param>
    /// <param name="looseVIs">
    /// Receives the labview loose VIs or Classes.
    /// </param>
    internal void GetLabviewProjectsAndLooseVIs(IEnumerable<ITestStandDistributionFileItem> distributionItems,
      out List<LVProject> projects, out List<LVCodeFile> looseVIs)
    {
      // Two passes are needed because the second pass looks up projects collected by the first.
      projects = new List<LVProject>();
      looseVIs = new List<LVCodeFile>();

      // handle projects and loose code files
      foreach (ITestStandDistributionFileItem distributionItem in distributionItems)
      {
        // The checks run in order, so a path matching several of them takes the first branch.
        // Items matching none, such as sequence files, are skipped in this pass.
        if (TestStandUtility.IsLabviewProjectFile(distributionItem.SourceAbsolutePath))
        {
          projects.Add(this.CreateLVProject(distributionItem));
        }
        else if (TestStandUtility.IsLabviewClassFile(distributionItem.SourceAbsolutePath))
        {
          // class is a loose code item
          looseVIs.AddRange(this.CreateLVCodeFilesForClass(distributionItem));
        }
        else if (TestStandUtility.IsLabviewLlb(distributionItem.SourceAbsolutePath))
        {
          // this is loose llb, which may contain vis and/or classes
          looseVIs.AddRange(this.CreateLVCodeFilesForLlb(distributionItem));
        }
        // only add library and packed library. code files can only be vis
        else if (TestStandUtility.IsLabviewVIFile(distributionItem.SourceAbsolutePath) || TestStandUtility.IsLabviewPackedLibrary(distributionItem.SourceAbsolutePath) ||
                 TestStandUtility.IsLabviewLibrary(distributionItem.SourceAbsolutePath))
        {
          looseVIs.Add(this.CreateLVCodeFile(distributionItem));
        }
      }

      // after the first loop all projects and class items should have been found.
      // handle embedded vis in sequence files
      foreach (ITestStandDistributionFileItem distributionItem in distributionItems)
      {
        if (TestStandUtility.IsSequenceFile(distributionItem.SourceAbsolutePath))
        {
          // This may append to an existing project's items or to looseVIs. It throws once every
          // step has been tried if any of them failed.
          this.ExportEmbeddedVisForSequence(distributionItem, projects, looseVIs);
        }
      }
    }

    /// <summary>
    /// Project items go in the same destination directory as the project file. Example: for a
    /// project destination of "Tests\Proj.lvproj", the items go in "Tests".
    /// </summary>
    private LVProject CreateLVProject(ITestStandDistributionFileItem lvProjectDistributionFileItem)
    {
      // The project's destination path is the same as its distribution item
      LVCodeFile projectFile = this.CreateLVCodeFile(lvProjectDistributionFileItem);
      IEnumerable<LVCodeFile> lvProjectItems = this.GetLabviewProjectItems(
        lvProjectDistributionFileItem,
        Path.GetDirectoryName(projectFile.DestinationRelativePath));
      return new LVProject(lvProjectDistributionFileItem.SourceAbsolutePath,
                           projectFile.DestinationRelativePath, lvProjectItems.ToArray());
    }

    private IEnumerable<LVCodeFile> GetLabviewProjectItems(ITestStandDistributionFileItem lvProjectDistributionFileItem,
      string destinationLabviewProjectDirectory)
    {
      List<LVCodeFile> projectItems = new List<LVCodeFile>();

      // When the option is off, only the project's transient dependencies are included. Each one
      // is placed in the project directory by its file name alone. Example: "C:\src\sub\x.vi" with
      // directory "Tests" becomes "Tests\x.vi".
      if (this.ShouldIncludeAllFilesInLVProject(lvProjectDistributionFileItem))
      {
        this.AddAllFilesInLVProject(lvProjectDistributionFileItem, projectItems);
      }
      else
      {
        foreach (ITransientDependency transientDependency in lvProjectDistributionFileItem.SourceItem.TransientDependencies)
        {
          string destinationRelativePath = Path.Combine(destinationLabviewProjectDirectory, Path.GetFileName(transientDependency.SourcePath));
          // Each class dependency becomes an LV_CLASS entry whose class path is the class file.
          // All members share the class's destination path.
          if (TestStandUtility.IsLabviewClassFile(destinationRelativePath))
          {
            foreach (ITransientDependency classDependency in transientDependency.TransientDependencies)
            {
              var classLVCodeFile = new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_LV_CLASS, classDependency.SourcePath,
                                                   transientDependency.SourcePath, destinationRelativePath);
              projectItems.Add(classLVCodeFile);
            }
          }
          else if (TestStandUtility.IsLabviewLlb(destinationRelativePath))
          {
            destinationRelativePath = Path.Combine(destinationLabviewProjectDirectory,
                                                   Path.GetFileName(transientDependency.SourcePath));

            // The LLB's contents are resolved by the container overload, which keeps each file's
            // path inside the LLB.
            IEnumerable<LVCodeFile> lvCodeFiles = this.CreateLVCodeFilesForLlb(transientDependency, destinationRelativePath);
            projectItems.AddRange(lvCodeFiles);
          }
          else
          {
            // Any other dependency is a plain VI with an empty class path.
            var lvCodeFile = new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_Normal, transientDependency.SourcePath, string.Empty,
                                              destinationRelativePath);
            projectItems.Add(lvCodeFile);
          }
          
        }
      }

      return projectItems.ToArray();
    }

    private string GetLabviewProjectItemDestinationRelativePath(string destinationLabviewProjectDirectory, string sourceItemFullPath)
    {
      return Path.Combine(destinationLabviewProjectDirectory, Path.GetFileName(sourceItemFullPath));
    }

    private bool ShouldIncludeAllFilesInLVProject(ITestStandDistributionFileItem lvProjectDistributionFileItem)
    {
      IEnumerable<IConfigurationOption> configurationOptions = lvProjectDistributionFileItem.PluginConfigurationOptions;
      // The option is matched by its exact definition name. A null option collection or a missing
      // option both give false.
      var includeAllFilesInLabVIEWProjectOption = configurationOptions?.FirstOrDefault(o => o.Definition.Name == "Include all files in LabVIEW project");
      // The option value is unboxed to bool, so a non-bool value throws InvalidCastException.
      return includeAllFilesInLabVIEWProjectOption != null && (bool)includeAllFilesInLabVIEWProjectOption.Value.GetValue();
    }

    private void AddAllFilesInLVProject(ITestStandDistributionFileItem lvProjectDistributionFileItem, List<LVCodeFile> projectItems)
    {
      List<string> messages;
      List<LVCodeFile> lvCodeFiles;
      // The LabVIEW side lists the project's VIs itself. Its messages are logged as warnings,
      // unlike staging messages, which are logged as errors.
      getLVDistributionInterface.Invoke().GetVIsInProject(lvProjectDistributionFileItem.SourceAbsolutePath, out lvCodeFiles,
                                                          out messages);

      foreach (string message in messages)
      {
        TestStandUtility.AddTestStandPluginLogEntry(this.logger, LogLevel.Warning, message, Operation.TestStandBuild);
      }
      projectItems.AddRange(lvCodeFiles);
    }

    private IEnumerable<LVCodeFile> CreateLVCodeFilesForLlb(ITestStandDistributionFileItem distributionFileItem)
    {
      // The item's destination, taken from the target root, becomes the base path for every file
      // inside the LLB.
      var pathFromTargetRootDirectory = PathExtensions.GetRelativePathToTopDirectory(distributionFileItem.DestinationRelativePath);
      ISourceItem llbSourceItem = distributionFileItem.SourceItem;
      return this.CreateLVCodeFilesForLlb(llbSourceItem, pathFromTargetRootDirectory);
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the result is enumerated; here that happens
    /// immediately in AddRange. An item with its own dependencies is treated as a class, and each
    /// dependency becomes an LV_CLASS member. The destination is the given path joined with the
    /// pathInContainer from IsLvFileInContainer.
    /// </summary>
    private IEnumerable<LVCodeFile> CreateLVCodeFilesForLlb(ITransientDependenciesContainer llbSourceItem, string pathFromTargetRootDirectory)
    {
      foreach (ITransientDependency file in llbSourceItem.TransientDependencies)
      {
        string containerPath;
        string pathInContainer;
        ContainerType type;
        // Only pathInContainer is used from this call; its return value is ignored.
        TestStandUtility.IsLvFileInContainer(this.fileSystemAccessor, file.SourcePath, out containerPath, out pathInContainer, out type);
        var pathInLlbFromTargetRootDirectory = Path.Combine(pathFromTargetRootDirectory, pathInContainer);

        // A file with dependencies of its own is expanded into its members instead of being listed
        // itself.
        if (file.TransientDependencies.Any())
        {
          foreach (var classDependency in file.TransientDependencies)
          {
            yield return new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_LV_CLASS, classDependency.SourcePath, file.SourcePath, pathInLlbFromTargetRootDirectory);
          }
        }
        else
        {
          yield return new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_Normal, file.SourcePath, string.Empty,
                                        pathInLlbFromTargetRootDirectory);
        }
      }
    }

    /// <summary>
    /// A class with dependencies yields one LV_CLASS entry per dependency. A class with none yields
    /// a single Normal entry for the class file. Like the LLB variant, this runs only when AddRange
    /// enumerates it.
    /// </summary>
    private IEnumerable<LVCodeFile> CreateLVCodeFilesForClass(ITestStandDistributionFileItem distributionFileItem)
    {
      var pathFromTargetRootDirectory = PathExtensions.GetRelativePathToTopDirectory(distributionFileItem.DestinationRelativePath);
      ISourceItem classSourceItem = distributionFileItem.SourceItem;
      if (classSourceItem.TransientDependencies.Any())
      {
        foreach (var classDependency in classSourceItem.TransientDependencies)
        {
          yield return new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_LV_CLASS, classDependency.SourcePath, classSourceItem.AbsolutePath,
                                        pathFromTargetRootDirectory);
        }
      }
      else
      { 
        yield return new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_Normal, classSourceItem.AbsolutePath, string.Empty,
                                      pathFromTargetRootDirectory);
      }
    }

    /// <summary>
    /// Used for a project's own file and for plain VIs, libraries and packed libraries. All of them
    /// get the Normal call type and no class path.
    /// </summary>
    private LVCodeFile CreateLVCodeFile(ITestStandDistributionFileItem distributionFileItem)
    {
      var pathFromTargetRootDirectory = PathExtensions.GetRelativePathToTopDirectory(distributionFileItem.DestinationRelativePath);
      return new LVCodeFile(LabVIEWCallTypes.LabVIEWCallTypes_Normal, distributionFileItem.SourceItem.AbsolutePath, string.Empty,
                            pathFromTargetRootDirectory);
    }

    /// <summary>
    /// Failures are collected per step, so every step is tried and logged before the single throw
    /// at the end.
    /// </summary>
    private void ExportEmbeddedVisForSequence(ITestStandDistributionFileItem sequenceFileDistributionFileItem,
      List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      bool encounteredError = false;

      SequenceFile sequenceFile = this.tsEngineAccessor.GetSequenceFileForInspection(sequenceFileDistributionFileItem.SourceAbsolutePath);
      // If no sequence file is returned, nothing is exported and no error is raised.
      if (sequenceFile != null)
      {
        foreach (Step step in sequenceFile.GetSteps())
        {
          try
          {
            // export all labview modules found in this step
            this.ExportVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
          }
          catch (Exception ex)
          {
            var messages = TestStandUtility.GetStepDetailsForLogMessage(step);

            // A TestStand COM failure adds a row with the engine's message. Other exceptions log
            // only the step details.
            if (ex is COMException)
            {
              messages.Add(new[] {"Error reported from the TestStand engine:", ex.Message});
            }

            var logDetails = LogDetails.CreateTable(messages, false);

            this.logger.Error("Cannot export module", Operation.TestStandBuild, Duration.Undefined, -16000, null, logDetails);
            encounteredError = true;
          }
        }
      }
      
      if (encounteredError)
      {
        // This exception carries no message because the details were already logged per step. It
        // propagates out through GetLabviewProjectsAndLooseVIs.
        throw new Exception();
      }
    }

    private void ExportVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects,
      List<LVCodeFile> looseVIs)
    {
      // Only LabVIEW adapter steps and sequence adapter steps are examined. Steps using any other
      // adapter contribute nothing.
      var stepAdapterKeyName = step.AdapterKeyName;
      if (TestStandUtility.IsLabVIEWAdapter(stepAdapterKeyName))
      {
        ExportLabviewAdapterVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
      }
      else if (TestStandUtility.IsSequenceAdapter(stepAdapterKeyName))
      {
        ExportSequenceCallAdapterVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
      }
    }

    private void ExportSequenceCallAdapterVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      // Among sequence-call steps, only Run VI Asynchronously steps hold a LabVIEW module.
      if (TestStandUtility.IsRunVIAsynchronouslyStep(step))
      {
        ExportRunVIAsynchronouslyStepVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
      }
    }

    private void ExportRunVIAsynchronouslyStepVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      // The module is read from the step's "VIModule" property. A failing cast here throws, and
      // ExportEmbeddedVisForSequence catches and logs it.
      var vimodule = (LabVIEWModule)step.AsPropertyObject().GetPropertyObject("VIModule", PropertyOptions.PropOption_NoOptions);
      ExportLabviewModuleVIs(step, vimodule, sequenceFileDistributionFileItem, projects, looseVIs);
    }

    private void ExportLabviewAdapterVIs(Step step,
      ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      var module = (LabVIEWModule)step.Module;
      ExportLabviewModuleVIs(step, module, sequenceFileDistributionFileItem, projects, looseVIs);
    }

    private void ExportLabviewModuleVIs(Step step, LabVIEWModule module, ITestStandDistributionFileItem sequenceFileDistributionFileItem,
     List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      // Only express VIs and property nodes are exported from steps; other LabVIEW modules are
      // left out here.
      if (TestStandUtility.IsLabviewModuleAnExpressVI(module) || TestStandUtility.IsLabviewModuleAPropertyNode(module))
      {
        // The class path stays empty unless the module is a property node that calls a class.
        var classPath = string.Empty;

        if (TestStandUtility.IsLabviewModuleAPropertyNode(module))
        {
          if (TestStandUtility.LabviewPropertyNodeCallsClass(module))
          {
            module.GetClassAbsolutePath(out classPath);
          }
        }

        // A module with a project is exported in that project's context. Otherwise it is exported
        // as a loose VI.
        if (TestStandUtility.HasLabviewProject(module))
        {
          this.ExportLabviewViInProject(step, module, step.UniqueStepId, classPath, sequenceFileDistributionFileItem,
                                        projects, looseVIs);
        }
        else
        {
          this.ExportLabviewVi(module, step.UniqueStepId, classPath, sequenceFileDistributionFileItem, looseVIs);
        }
      }
    }

    private void ExportLabviewVi(LabVIEWModule module, string uniqueStepId, string classPath,
      ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVCodeFile> looseVIs)
    {
      // The module is written to a temporary file, and that file's name is placed beside the
      // sequence file in the destination. Example: a sequence path of "Seq\main.seq" and a module
      // named "Step1.vi" give "Seq\Step1.vi".
      var tempModulePath = this.ExportModule(module);
      var sourceRelativePathToTls = PathExtensions.GetRelativePathToTopDirectory(sequenceFileDistributionFileItem.DestinationRelativePath);
      var moduleName = Path.GetFileName(tempModulePath);
      var directoryOfSequenceFile = Path.GetDirectoryName(sourceRelativePathToTls);
      // Only the DLL call type is kept; every other call type becomes Normal.
      LabVIEWCallTypes callType = module.CallType == LabVIEWCallTypes.LabVIEWCallTypes_DLL ? LabVIEWCallTypes.LabVIEWCallTypes_DLL : LabVIEWCallTypes.LabVIEWCallTypes_Normal;

      // Unlike the four-argument form, this records the calling sequence file's absolute path and
      // the step's unique id.
      var looseViLVCodeFile = new LVCodeFile(callType, tempModulePath, classPath,
                                               Path.Combine(directoryOfSequenceFile, moduleName), string.Empty,
                                               sequenceFileDistributionFileItem.SourceAbsolutePath,
                                               uniqueStepId, true);

      looseVIs.Add(looseViLVCodeFile);
    }

    private void ExportLabviewViInProject(Step step, LabVIEWModule module, string uniqueStepId, string classPath,
      ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
    {
      var tempModulePath = this.ExportModule(module);
      var sourceRelativePathToTls = PathExtensions.GetRelativePathToTopDirectory(sequenceFileDistributionFileItem.DestinationRelativePath);
      var moduleName = Path.GetFileName(tempModulePath);
      var directoryOfSequenceFile = Path.GetDirectoryName(sourceRelativePathToTls);
      LabVIEWCallTypes callType = module.CallType == LabVIEWCallTypes.LabVIEWCallTypes_DLL ? LabVIEWCallTypes.LabVIEWCallTypes_DLL : LabVIEWCallTypes.LabVIEWCallTypes_Normal;
      string absoluteProjectPath;
      // The project path is resolved relative to the step's own sequence file. If it cannot be
      // found, the code logs an error and throws FileNotFoundException, which
      // ExportEmbeddedVisForSequence catches.
      if (this.tsEngineAccessor.FindFile(module.ProjectPath, out absoluteProjectPath, step.Sequence.SequenceFile))
      {
        // Only projects found in the first pass, meaning projects in this distribution, can
        // receive the VI.
        LVProject project =
          projects.FirstOrDefault(
            p => p.SourcePath.PathEquals(absoluteProjectPath));

        // A missing project is only a warning; the VI falls back to the loose list below.
        if (project == null)
        {
          LogDetails logDetails = LogDetails.CreateTable(TestStandUtility.GetStepDetailsForLogMessage(step), false);
          this.logger.Warn(
            "A property node call configured to be called in the context of a project is being deployed without the project.",
            Operation.TestStandBuild, Duration.Undefined, -16000, null, logDetails);
        }
        var vi = new LVCodeFile(callType, tempModulePath, classPath, Path.Combine(directoryOfSequenceFile, moduleName),
                                    string.Empty,
                                    sequenceFileDistributionFileItem.SourceAbsolutePath, uniqueStepId, true);
        if (project != null)
        {
          // Add VI in project context to the project. Note that this module may already be included in the project by and VIPath property nodes.
          project.Add(vi);
        }
        else
        {
          // The package may not include the project (allowed and only causes error on tooling or target that does not already have the project.
          looseVIs.Add(vi);
        }

      }
      else
      {
        LogDetails logDetails = LogDetails.CreateTable(TestStandUtility.GetStepDetailsForLogMessage(step), false);
        this.logger.Error(String.Format("File was not found: '{0}'.", module.ProjectPath), Operation.TestStandBuild, Duration.Undefined, -16000, null, logDetails);
        throw new FileNotFoundException(String.Format("File was not found: '{0}'.", module.ProjectPath), module.ProjectPath);
      }
    }

    private string ExportModule(LabVIEWModule module)
    {
      // The temporary directory goes in, and ExportVI replaces it through ref with the exported
      // file's path. 1024 is passed as the size argument.
      var modulePath = Path.GetTempPath();
      var modulePathSize = 1024;
      module.ExportVI(ref modulePath, modulePathSize);
      return modulePath;
    }

    /// <summary>
    /// Every message gets a "[LabVIEW]" prefix. Info uses the AbstractedDistributions duration and
    /// code 0, while Warning and Error use -16000. Any other level logs nothing.
    /// </summary>
    private void AddLogEntry(LogLevel level, string text, Operation operation)
    {
      var message = string.Format("[LabVIEW] {0}", text);

      switch (level)
      {
        case LogLevel.Info:
          this.logger.Info(message, operation, Duration.AbstractedDistributions, 0, null, null);
          break;
        case LogLevel.Warning:
          this.logger.Warn(message, operation, Duration.Undefined, -16000, null, null);
          break;
        case LogLevel.Error:
          this.logger.Error(message, operation, Duration.Undefined, -16000, null, null);
          break;
        case LogLevel.Internal:
          this.logger.Internal(message, null);
          break;
      }
    }
  }
}
