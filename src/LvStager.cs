/*
 * Stages the LabVIEW parts of a TestStand distribution, one target root directory at a time.
 * StageDistributionItems first collects the .vi items of every destination as top-level paths. For
 * each destination group it then sorts the items into LabVIEW projects and loose code files,
 * exports the VIs embedded in sequence file steps, unloads TestStand modules and passes everything
 * to the LabVIEW distribution interface's StageDistribution. When packed-library generation is on,
 * loose files go in one call and each project gets its own call with packed-library build options;
 * otherwise one call stages everything. After each call, warnings are logged and the staged items
 * and returned path transforms are recorded in the results mapper under the original path of their
 * owning distribution item.
 */
using Autofac;
using IpcHelpers.Common;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.PackageBuilder.Plugins;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SequenceFile = NationalInstruments.TestStand.Interop.API.SequenceFile;
using Step = NationalInstruments.TestStand.Interop.API.Step;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Keeps no state between calls apart from its injected dependencies; all project and
    /// loose-file lists are built fresh for each destination.
    /// </summary>
    public class LvStager
    {
        /// <summary>
        /// TestStand engine used to unload modules before staging, to open sequence files for
        /// inspection and to resolve a module's project path relative to its sequence file.
        /// </summary>
        private readonly ITestStandEngine _tsEngineAccessor;
        private readonly IFileSystemAccessor _fileSystemAccessor;
        private readonly ILogger _logger;
        /// <summary>
        /// Factory called each time the LabVIEW interface is needed: once per staging call and once
        /// per project whose 'include all files' option is on.
        /// </summary>
        private readonly Func<ILVDistributionInterface> _getLvDistributionInterface;
        /// <summary>
        /// Format string for override folders; {0} becomes a dependency's file name without
        /// extension, so "C:\libs\Drv.lvlibp" gives "Override files for Drv".
        /// </summary>
        private const string OverrideFilesDirectoryName = "Override files for {0}";
        /// <summary>
        /// Folder name placed beside a project's destination to receive the source of its generated
        /// packed library, used for PplSourceTargetRoot.
        /// </summary>
        internal const string GeneratedPplSourceDirectoryName = "Packed Library Source";

        public LvStager(ITestStandEngine tsEngineAccessor, IFileSystemAccessor fileSystemAccessor, Func<ILVDistributionInterface> getLvDistributionInterface, ILogger logger)
        {
            _fileSystemAccessor = fileSystemAccessor;
            _tsEngineAccessor = tsEngineAccessor;
            _getLvDistributionInterface = getLvDistributionInterface;
            _logger = logger;
        }

        /// <summary>
        /// distributionItemsByDestination is grouped by target root directory, and each group is
        /// staged separately in array order. The cancellation token is only passed down and is not
        /// checked here.
        /// </summary>
        public void StageDistributionItems(string stageDataDirectory,
            IGrouping<string, ITestStandDistributionFileItem>[] distributionItemsByDestination,
            TestStandUserOptions tsUserOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            CancellationToken token)
        {
            // Built across all groups before the loop, so each destination's staging sees the .vi
            // items of every destination, not only its own. For example, group A holding x.vi and
            // group B holding y.vi give (x.vi, A) and (y.vi, B), and both entries reach both
            // staging calls.
            var topLevelItemPaths = (from dest in distributionItemsByDestination
                                     let trd = dest.Key
                                     from di in dest
                                     let sourceAbsolutePath = di.SourceAbsolutePath
                                     let extension = NiLongPath.GetExtension(sourceAbsolutePath)
                                     where extension.OrdinalEquals(".vi", true)
                                     select new TopLevelItemPath(sourceAbsolutePath, trd)
                                     ).ToArray();

            foreach (var trdDistributionItems in distributionItemsByDestination)
            {
                var targetRootDirectory = trdDistributionItems.Key;
                StageTrdDistributionItems(targetRootDirectory, stageDataDirectory, trdDistributionItems, topLevelItemPaths, tsUserOptions, labviewResultsMapper, token);
            }
        }

        /// <summary>
        /// Stages one destination. Sequence step exports happen inside the project and loose-file
        /// collection, so they run before the engine unloads modules and before StageDistribution.
        /// </summary>
        private void StageTrdDistributionItems(string targetRootDirectory,
            string stageDataDirectory,
            IEnumerable<ITestStandDistributionFileItem> trdDistributionItems,
            TopLevelItemPath[] visInDistribution,
            TestStandUserOptions tsUserOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            CancellationToken token)
        {
            // Reuses the sequence when it is already an array; otherwise it copies it once, so the
            // repeated lookups that follow do not re-enumerate the grouping.
            var distributionItemsForCurrentTrdArray = trdDistributionItems as ITestStandDistributionFileItem[] ?? trdDistributionItems.ToArray();
            // Besides classifying files, this opens sequence files and exports embedded VIs to
            // temporary paths. It can throw HandledException when a step fails to export.
            GetLabVIEWProjectsAndLooseVIs(distributionItemsForCurrentTrdArray, out var projects, out var looseVIs);
            // A destination with no LabVIEW content returns early, skipping the module unload and
            // every staging call.
            if (projects.Any() == false && looseVIs.Any() == false)
            {
                return;
            }
            var projectsArray = projects.ToArray();
            var looseVIsArray = looseVIs.ToArray();
            // Adds this destination's exported VIs, whether inside projects or loose, to the
            // cross-destination .vi list, tagged with this destination. The sequence is lazy and
            // is materialised once in the call below.
            var allTopLevelItemPaths = visInDistribution.Concat(projectsArray.SelectMany(project => project.ProjectItems)
                                                                    .Concat(looseVIsArray)
                                                                    .Where(file => file.IsExportedVi)
                                                                    .Select(file => new TopLevelItemPath(file.SourcePath, targetRootDirectory)));
            // Runs only after the sequence file inspection above has finished, and before any
            // StageDistribution call for this destination.
            _tsEngineAccessor.UnloadAllModules();
            LdiStage(projectsArray, looseVIsArray, targetRootDirectory, stageDataDirectory, allTopLevelItemPaths.ToArray(), tsUserOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
        }

        /// <summary>
        /// Chooses between the packed-library path and the single combined staging call, based only
        /// on the generate-packed-libraries user option.
        /// </summary>
        private void LdiStage(LVProject[] projects,
            LVCodeFile[] looseVIs,
            string targetRootDirectory,
            string stageDataDirectory,
            TopLevelItemPath[] allTopLevelItemPaths,
            TestStandUserOptions tsUserOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray,
            CancellationToken token)
        {
            if (GeneratePplsEnabled(tsUserOptions))
            {
                LdiStageWithGeneratedPpls(projects, looseVIs, targetRootDirectory, stageDataDirectory, allTopLevelItemPaths,
                    tsUserOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
            }
            else
            {
                // Without packed libraries, one BuildOptions instance serves projects and loose
                // files together in a single StageDistribution call.
                var buildOptions = new BuildOptions(stageDataDirectory, targetRootDirectory);
                SetBuildOptionsToNotGeneratePpl(buildOptions, tsUserOptions);
                LdiStageCall(projects, looseVIs, allTopLevelItemPaths, buildOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
            }
        }

        /// <summary>
        /// Makes one StageDistribution call and records its results. Every staging path goes
        /// through here, so warning logging and results mapping happen once for each call.
        /// </summary>
        private void LdiStageCall(LVProject[] projects,
            LVCodeFile[] looseVIs,
            TopLevelItemPath[] allTopLevelItemPaths,
            BuildOptions buildOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray,
            CancellationToken token)
        {
            // The packed-library path always stages loose VIs, even when there are none, so this
            // guard keeps an empty call from reaching LabVIEW or the mapper.
            if (projects.Any() == false && looseVIs.Any() == false)
            {
                return;
            }
            // The path transforms feed the results mapper. The second out value is discarded, and
            // the warnings are handled just below.
            _getLvDistributionInterface().StageDistribution(projects, looseVIs, allTopLevelItemPaths, buildOptions, token, out var pathTransformDictionary, out var _,
                out var warningMessages);

            // Each warning is logged at error level with a "[LabVIEW]" prefix, but none of them
            // stops the build.
            foreach (var message in warningMessages)
            {
                _logger.Error($"[LabVIEW] {message}", Operation.NonSpecificOperation);
            }

            // The mapper receives exactly the projects and loose files staged in this call. All of
            // the destination's distribution items serve as the lookup for their original paths.
            AddToLabVIEWResultsMapper(labviewResultsMapper, distributionItemsForCurrentTrdArray, projects, looseVIs, pathTransformDictionary);
        }

        /// <summary>
        /// With PutSupportVIsInLlb set, relative path "SupportVIs" and base name "Support" give
        /// "SupportVIs" combined with "Support.LLB". Without it, the result is just "SupportVIs".
        /// </summary>
        private static string GetViDirectoryName(TestStandUserOptions tsUserOptions)
        {
            if (tsUserOptions.PutSupportVIsInLlb)
            {
                return NiLongPath.Combine(tsUserOptions.SupportVIsRelativePath, tsUserOptions.SupportVILibraryBaseName + ".LLB");
            }
            else
            {
                return tsUserOptions.SupportVIsRelativePath;
            }
        }

        /// <summary>
        /// Starts from the shared non-packed-library settings, then turns OutputPpls on and fills
        /// in packed-library fields for this one project.
        /// </summary>
        private static void SetBuildOptionsToGenerateLvProjectPpl(BuildOptions buildOptions, LVProject lvProject,
            TestStandUserOptions tsUserOptions, ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray)
        {
            SetBuildOptionsToNotGeneratePpl(buildOptions, tsUserOptions);
            buildOptions.OutputPpls = true;
            buildOptions.PplOptions.MakeDebuggablePpl = tsUserOptions.GenPplEnableDebugging;
            // One user option drives all three library-inclusion flags together.
            buildOptions.PplOptions.PplDist_IncludeUserLib = buildOptions.PplOptions.PplDist_IncludeViLib = buildOptions.PplOptions.PplDist_IncludeInstrLib = tsUserOptions.GenPplCopyFilesFromLibsBeforeBuild;
            buildOptions.PplOptions.PplLegalCopyright = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
            var destinationPackage = GetDestinationPackage(lvProject, distributionItemsForCurrentTrdArray);
            // The company name is the maintainer of the package that owns this project's
            // distribution item. It is empty when no item matches or when the owner is not an
            // IPackage.
            buildOptions.PplOptions.PplCompanyName = destinationPackage?.MaintainerName ?? string.Empty;
            buildOptions.PplOptions.SetPplVersionIndependent = true;
            buildOptions.PplOptions.PplIncludeSource = true;
            // A project destined for "Tests\Proj\My.lvproj" gets "Tests\Proj" combined with
            // "Packed Library Source" as the source target root.
            buildOptions.PplOptions.PplSourceTargetRoot = NiLongPath.Combine(NiLongPath.GetDirectoryName(lvProject.DestinationRelativePath), GeneratedPplSourceDirectoryName);
        }

        /// <summary>
        /// Sets OutputPpls to false explicitly, so a BuildOptions that this method fills never
        /// outputs packed libraries unless a caller later turns that on.
        /// </summary>
        private static void SetBuildOptionsToNotGeneratePpl(BuildOptions buildOptions, TestStandUserOptions tsUserOptions)
        {
            buildOptions.OutputPpls = false;
            buildOptions.RemoveBlockDiagrams = tsUserOptions.RemoveBlockDiagrams;
            buildOptions.CheckForBrokenVis = tsUserOptions.CheckForBrokenVIs;
            buildOptions.ApplyNewPassword = tsUserOptions.ApplyNewPassword;
            buildOptions.NewPassword = tsUserOptions.NewPassword;
            buildOptions.ViDirectory = GetViDirectoryName(tsUserOptions);
            buildOptions.LVOptions.ExcludeViLib = tsUserOptions.ExcludeFilesFromVILib;
            buildOptions.LVOptions.ExcludeUserLib = tsUserOptions.ExcludeFilesFromUserLib;
            buildOptions.LVOptions.ExcludeInstrLib = tsUserOptions.ExcludeFilesFromInstrLib;
            buildOptions.LVOptions.RemoveUnusedMembersOfProjectLibraries = tsUserOptions.RemoveUnusedMembersOfProjectLibraries;
            buildOptions.LVOptions.ModifyProjectAfterRemovingMembers = tsUserOptions.ModifyProjectLibraryAfterRemovingUnusedMembers;
            buildOptions.LVOptimizations.RemoveUnusedComponents = tsUserOptions.RemoveUnusedPolymorphicViInstances;
        }

        /// <summary>
        /// Only LabVIEW projects are affected by this option; loose VIs are always staged without
        /// generating packed libraries.
        /// </summary>
        private static bool GeneratePplsEnabled(TestStandUserOptions tsUserOptions)
        {
            return tsUserOptions.GenPplForVIsInLVProjects;
        }

        /// <summary>
        /// Takes the first distribution item whose source path matches the project's source path by
        /// PathEquals, and returns null when none matches.
        /// </summary>
        private static IPackage GetDestinationPackage(LVProject lvProject, ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray)
        {
            return distributionItemsForCurrentTrdArray.FirstOrDefault(di => di.SourceAbsolutePath.PathEquals(lvProject.SourcePath))?.DistributionItem.OwnerDistribution as IPackage;
        }

        /// <summary>
        /// Loose VIs are staged first in one call, then each project in its own call and in array
        /// order. Each call logs warnings and updates the mapper on its own.
        /// </summary>
        private void LdiStageWithGeneratedPpls(LVProject[] projects,
            LVCodeFile[] looseVIs,
            string targetRootDirectory,
            string stageDataDirectory,
            TopLevelItemPath[] allTopLevelItemPaths,
            TestStandUserOptions tsUserOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray,
            CancellationToken token)
        {
            LdiStageLooseVIs(looseVIs, targetRootDirectory, stageDataDirectory, allTopLevelItemPaths, tsUserOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
            foreach (var lvProject in projects)
            {
                LdiStageLvProjectWithGeneratePpl(lvProject, targetRootDirectory, stageDataDirectory, allTopLevelItemPaths, tsUserOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
            }
        }

        /// <summary>
        /// A fresh BuildOptions is needed for each project because the company name and the
        /// packed-library source folder depend on that project.
        /// </summary>
        private void LdiStageLvProjectWithGeneratePpl(LVProject lvProject, string targetRootDirectory, string stageDataDirectory,
            TopLevelItemPath[] allTopLevelItemPaths, TestStandUserOptions tsUserOptions, ILabVIEWResultsMapper labviewResultsMapper,
            ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray,
            CancellationToken token)
        {
            var buildOptions = new BuildOptions(stageDataDirectory, targetRootDirectory);
            SetBuildOptionsToGenerateLvProjectPpl(buildOptions, lvProject, tsUserOptions, distributionItemsForCurrentTrdArray);
            LdiStageCall(new[] { lvProject }, Array.Empty<LVCodeFile>(), allTopLevelItemPaths, buildOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
        }

        /// <summary>
        /// Loose VIs are staged with the non-packed-library settings, with no projects in the same
        /// call.
        /// </summary>
        private void LdiStageLooseVIs(LVCodeFile[] looseVIs,
            string targetRootDirectory,
            string stageDataDirectory,
            TopLevelItemPath[] allTopLevelItemPaths,
            TestStandUserOptions tsUserOptions,
            ILabVIEWResultsMapper labviewResultsMapper,
            ITestStandDistributionFileItem[] distributionItemsForCurrentTrdArray,
            CancellationToken token)
        {
            var buildOptions = new BuildOptions(stageDataDirectory, targetRootDirectory);
            SetBuildOptionsToNotGeneratePpl(buildOptions, tsUserOptions);
            LdiStageCall(Array.Empty<LVProject>(), looseVIs, allTopLevelItemPaths, buildOptions, labviewResultsMapper, distributionItemsForCurrentTrdArray, token);
        }

        /// <summary>
        /// Registers each staged project and loose file with its owning distribution item's
        /// original path, then registers the path transforms once for this staging call.
        /// </summary>
        private void AddToLabVIEWResultsMapper(
            ILabVIEWResultsMapper labviewResultsMapper,
            IEnumerable<ITestStandDistributionFileItem> distributionItems,
            LVProject[] projects,
            LVCodeFile[] looseVIs,
            Dictionary<string, PathTransform[]> pathTransformsByProject)
        {
            // Keys are compared ignoring case. ToDictionary throws ArgumentException if two items
            // share a source path that differs only in case.
            var distributionItemsBySourcePath = distributionItems.ToDictionary(di => di.SourceAbsolutePath, StringComparer.OrdinalIgnoreCase);
            foreach (var lvProject in projects)
            {
                AddLvProjectToLabVIEWResultsMapper(lvProject, labviewResultsMapper, distributionItemsBySourcePath);
            }
            foreach (var looseVi in looseVIs)
            {
                AddLooseViToLabVIEWResultsMapper(looseVi, labviewResultsMapper, distributionItemsBySourcePath);
            }
            labviewResultsMapper.AddPathTransformsByProject(pathTransformsByProject);
        }

        private static void AddLvProjectToLabVIEWResultsMapper(LVProject lvProject, ILabVIEWResultsMapper labVIEWResultsMapper, Dictionary<string, ITestStandDistributionFileItem> distributionItemsBySourcePath)
        {
            // Override calling-context projects are not distribution items themselves, so they
            // resolve through the transient-dependency search in GetDistributionItemForSourcePath.
            var di = GetDistributionItemForSourcePath(lvProject.SourcePath, distributionItemsBySourcePath);
            labVIEWResultsMapper.Add(lvProject, di.OriginalNiPathName);
        }

        private void AddLooseViToLabVIEWResultsMapper(LVCodeFile looseVi, ILabVIEWResultsMapper labVIEWResultsMapper, Dictionary<string, ITestStandDistributionFileItem> distributionItemsBySourcePath)
        {
            // A class member is looked up by its class path. Any other file is looked up by its
            // own source path.
            var absolutePath = string.IsNullOrEmpty(looseVi.ClassPath) ? looseVi.SourcePath : looseVi.ClassPath;
            // A file inside a container, such as an LLB, is looked up by its container's path
            // instead.
            if (TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, absolutePath, out var containerPath, out _, out _))
            {
                absolutePath = containerPath;
            }
            else if (looseVi.IsExportedVi)
            {
                // An exported VI's own path is a temporary export location, so the sequence file
                // that calls it is looked up instead.
                absolutePath = looseVi.CallingSequenceFilePath;
            }

            var di = GetDistributionItemForSourcePath(absolutePath, distributionItemsBySourcePath);
            labVIEWResultsMapper.Add(looseVi, di.OriginalNiPathName);
        }

        /// <summary>
        /// Tries a direct, case-insensitive key match first. Otherwise it asks TestStandUtility
        /// which distribution item holds the path as a transient dependency, then returns that item
        /// by its source path. If that path is not a key, the indexer throws KeyNotFoundException.
        /// </summary>
        private static ITestStandDistributionFileItem GetDistributionItemForSourcePath(string sourcePath,
            Dictionary<string, ITestStandDistributionFileItem> distributionItemsBySourcePath)
        {
            if (distributionItemsBySourcePath.ContainsKey(sourcePath))
            {
                return distributionItemsBySourcePath[sourcePath];
            }
            var distributionFileItems = distributionItemsBySourcePath.Values.Select(item => item.DistributionItem);
            var dependentDistributionFileItem = TestStandUtility.GetDistributionFileItemContainingTransientDependency(sourcePath, distributionFileItems);
            return distributionItemsBySourcePath[dependentDistributionFileItem.SourceAbsolutePath];
        }

        /// <summary>
        /// Makes two passes. The first classifies items by file type: project first, then class,
        /// LLB, and finally VI, packed library or library; other types are ignored. The second pass
        /// inspects sequence files, and it must come second because VIs exported from project-based
        /// steps are attached to projects that the first pass created.
        /// </summary>
        internal void GetLabVIEWProjectsAndLooseVIs(IEnumerable<ITestStandDistributionFileItem> distributionItems, out List<LVProject> projects, out List<LVCodeFile> looseVIs)
        {
            projects = new List<LVProject>();
            looseVIs = new List<LVCodeFile>();

            foreach (var distributionFileItem in distributionItems)
            {
                if (TestStandUtility.IsLabVIEWProjectFile(distributionFileItem.SourceAbsolutePath))
                {
                    projects.Add(CreateLvProject(distributionFileItem));
                    // Override packed libraries and their calling-context projects are added right
                    // after the project that declares them.
                    AddLdiParamsFromOverridePpls(distributionFileItem, distributionItems, projects, looseVIs);
                }
                else if (TestStandUtility.IsLabVIEWClassFile(distributionFileItem.SourceAbsolutePath))
                {
                    looseVIs.AddRange(CreateLvCodeFilesForClass(distributionFileItem));
                }
                else if (TestStandUtility.IsLabVIEWLlb(distributionFileItem.SourceAbsolutePath))
                {
                    looseVIs.AddRange(CreateLvCodeFilesForLlb(distributionFileItem));
                }
                else if (TestStandUtility.IsLabVIEWVIFile(distributionFileItem.SourceAbsolutePath) || TestStandUtility.IsLabVIEWPackedLibrary(distributionFileItem.SourceAbsolutePath) || TestStandUtility.IsLabVIEWLibrary(distributionFileItem.SourceAbsolutePath))
                {
                    looseVIs.Add(CreateLvCodeFile(distributionFileItem));
                }
            }

            foreach (var distributionFileItem in distributionItems)
            {
                if (TestStandUtility.IsSequenceFile(distributionFileItem.SourceAbsolutePath))
                {
                    var seq = TestStandUtility.GetSequenceFileForInspection(distributionFileItem.SourceAbsolutePath, _tsEngineAccessor, _logger);
                    // A sequence file that could not be opened for inspection is skipped without
                    // failing the build here.
                    if (seq == null)
                    {
                        continue;
                    }

                    ExportEmbeddedVisForSequence(distributionFileItem, seq, projects, looseVIs);
                }
            }
        }

        /// <summary>
        /// Filters the item's source transient dependencies by type. The result is lazy and is
        /// re-evaluated each time it is enumerated.
        /// </summary>
        private IEnumerable<ITransientDependency> GetTransientDependenciesOfType(ITestStandDistributionFileItem lvProjectDistributionFileItem, TransientDependencyType tdType)
        {
            return lvProjectDistributionFileItem.SourceItem.TransientDependencies.Where(item => item.TransientDependencyType == tdType);
        }

        /// <summary>
        /// Turns the OverridePpl dependencies of a project into extra staged entries: a packed
        /// library becomes a loose file, and a project becomes a calling-context project.
        /// Dependencies of any other file type add nothing.
        /// </summary>
        private void AddLdiParamsFromOverridePpls(ITestStandDistributionFileItem lvProjectDistributionFileItem,
            IEnumerable<ITestStandDistributionFileItem> distributionItems,
            List<LVProject> projects,
            List<LVCodeFile> looseVIs)
        {
            var transientDependenciesOfType = GetTransientDependenciesOfType(lvProjectDistributionFileItem, TransientDependencyType.OverridePpl);
            if (!transientDependenciesOfType.Any())
            {
                return;
            }

            foreach (var transientDependency in transientDependenciesOfType)
            {
                // A dependency that is already a distribution item of this destination is skipped,
                // since it is staged as an item of its own.
                var matchingDistributionFileItemByPath = distributionItems.FirstOrDefault(di => di.SourceAbsolutePath.PathEquals(transientDependency.SourcePath));
                if (matchingDistributionFileItemByPath != null)
                {
                    continue;
                }

                if (TestStandUtility.IsLabVIEWPackedLibrary(transientDependency.SourcePath))
                {
                    AddOverridePplAsLooseVi(lvProjectDistributionFileItem, transientDependency, looseVIs);
                }
                else if (TestStandUtility.IsLabVIEWProjectFile(transientDependency.SourcePath))
                {
                    AddOverridePplAsLvProject(lvProjectDistributionFileItem, distributionItems, transientDependency, projects);
                }
            }
        }

        private void AddOverridePplAsLooseVi(ITestStandDistributionFileItem lvProjectDistributionFileItem,
            ITransientDependency pplTransientDependency,
            List<LVCodeFile> looseVIs)
        {
            // Example: with project destination "Tests\Main.lvproj" and dependency
            // "C:\libs\Drv.lvlibp", the destination is "Tests\Override files for Drv\Drv.lvlibp".
            var looseVi = new LVCodeFile(LabVIEWCallTypes.kNormal, pplTransientDependency.SourcePath, string.Empty, GetOverridePplDestinationRelativePath(lvProjectDistributionFileItem, pplTransientDependency));
            looseVIs.Add(looseVi);
        }

        private void AddOverridePplAsLvProject(ITestStandDistributionFileItem lvProjectDistributionFileItem,
            IEnumerable<ITestStandDistributionFileItem> distributionItems,
            ITransientDependency callingContextLvprojTransientDependency,
            List<LVProject> projects)
        {
            var projectItems = GetOverridePplProjectItems(lvProjectDistributionFileItem, callingContextLvprojTransientDependency);
            var lvProject = new LVProject(callingContextLvprojTransientDependency.SourcePath,
                GetOverridePplCallingContextLvProjectDestinationRelativePath(
                    lvProjectDistributionFileItem,
                    callingContextLvprojTransientDependency),
                projectItems);
            // Looks for an existing project by exact string equality of source paths, not by
            // PathEquals. When one exists, only items whose source path is not already in it are
            // added, so two overrides that share a calling-context project do not duplicate its
            // items.
            var existingProject = projects.Where(project => project.SourcePath == lvProject.SourcePath).FirstOrDefault();
            if (existingProject == null)
            {
                projects.Add(lvProject);
            }
            else
            {
                var itemsToAdd = projectItems.Where(lvCodeFile => existingProject.ProjectItems.FirstOrDefault(pi => pi.SourcePath == lvCodeFile.SourcePath) == null);
                existingProject.AddProjectItems(itemsToAdd);
            }
        }

        private LVCodeFile[] GetOverridePplProjectItems(ITestStandDistributionFileItem lvProjectDistributionFileItem, ITransientDependency callingContextLvProjectTransientDependency)
        {
            // Sized to the dependency count, so the loop below fills each slot exactly once.
            var projectItems = new LVCodeFile[callingContextLvProjectTransientDependency.TransientDependencies.Count];
            var index = 0;
            foreach (var pplTransientDependency in callingContextLvProjectTransientDependency.TransientDependencies)
            {
                // Each library goes to the calling-context project's override folder, beside the project.
                projectItems[index++] = new LVCodeFile(LabVIEWCallTypes.kNormal, pplTransientDependency.SourcePath, string.Empty,
                    NiLongPath.Combine(GetOverridePplDirectory(lvProjectDistributionFileItem, callingContextLvProjectTransientDependency), NiLongPath.GetFileName(pplTransientDependency.SourcePath)));
            }

            // The folder is named after the calling-context project, not the library. For main
            // project "Tests\Main.lvproj", context "C:\ctx\Ctx.lvproj" and child
            // "C:\ctx\A.lvlibp", the result is "Tests\Override files for Ctx\A.lvlibp".
            return projectItems;
        }

        /// <summary>
        /// The folder is named after the packed library itself, and the file keeps its original
        /// name inside it.
        /// </summary>
        private string GetOverridePplDestinationRelativePath(
            ITestStandDistributionFileItem lvProjectDistributionFileItem,
            ITransientDependency pplTransientDependency)
        {
            var pplFileName = NiLongPath.GetFileName(pplTransientDependency.SourcePath);
            return NiLongPath.Combine(GetOverridePplDirectory(lvProjectDistributionFileItem, pplTransientDependency), pplFileName);
        }

        private string GetOverridePplDirectory(ITestStandDistributionFileItem lvProjectDistributionFileItem, ITransientDependency transientDependency)
        {
            // Uses the directory part of the declaring project's destination, as returned by
            // GetRelativePathToTopDirectory, so override folders sit beside that project.
            var lvProjectContainingDirectoryPath = NiLongPath.GetDirectoryName(lvProjectDistributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory());
            var overridePplDirectory = string.Format(CultureInfo.InvariantCulture, OverrideFilesDirectoryName, NiLongPath.GetFileNameWithoutExtension(transientDependency.SourcePath));
            return NiLongPath.Combine(lvProjectContainingDirectoryPath, overridePplDirectory);
        }

        /// <summary>
        /// Puts the calling-context project in the same folder as its libraries, for example
        /// "Tests\Override files for Ctx\Ctx.lvproj".
        /// </summary>
        private string GetOverridePplCallingContextLvProjectDestinationRelativePath(ITestStandDistributionFileItem lvProjectDistributionFileItem, ITransientDependency callingContextLvProjectTransientDependency)
        {
            return NiLongPath.Combine(GetOverridePplDirectory(lvProjectDistributionFileItem, callingContextLvProjectTransientDependency), NiLongPath.GetFileName(callingContextLvProjectTransientDependency.SourcePath));
        }

        private LVProject CreateLvProject(ITestStandDistributionFileItem lvProjectDistributionFileItem)
        {
            // Project items are placed relative to the directory of the project's own destination.
            var rootLvProjectFile = CreateLvCodeFile(lvProjectDistributionFileItem);
            var lvProjectItems = GetLabVIEWProjectItems(lvProjectDistributionFileItem, NiLongPath.GetDirectoryName(rootLvProjectFile.DestinationRelativePath));
            return new LVProject(lvProjectDistributionFileItem.SourceAbsolutePath, rootLvProjectFile.DestinationRelativePath, lvProjectItems.ToArray());
        }

        /// <summary>
        /// With the 'include all files' option on, LabVIEW enumerates the project's contents.
        /// Otherwise the project's Normal-type transient dependencies are placed flat in the
        /// project's destination directory, keeping their file names.
        /// </summary>
        private IEnumerable<LVCodeFile> GetLabVIEWProjectItems(ITestStandDistributionFileItem lvProjectDistributionFileItem,
            string destinationLabVIEWProjectDirectory)
        {
            var lvprojectDependencies = new List<LVCodeFile>();
            if (ShouldIncludeAllFilesInLvProject(lvProjectDistributionFileItem))
            {
                AddAllFilesInLvProject(lvProjectDistributionFileItem, lvprojectDependencies);
            }
            else
            {
                foreach (var curTransientDependency in GetTransientDependenciesOfType(lvProjectDistributionFileItem, TransientDependencyType.Normal))
                {
                    var destinationRelativePath = NiLongPath.Combine(destinationLabVIEWProjectDirectory, NiLongPath.GetFileName(curTransientDependency.SourcePath));
                    // A class dependency yields one class-call entry per member VI. Each entry
                    // uses the class's source path as its container and the class's destination
                    // path.
                    if (TestStandUtility.IsLabVIEWClassFile(destinationRelativePath))
                    {
                        foreach (var viTransientDependency in curTransientDependency.TransientDependencies)
                        {
                            var projectItem = new LVCodeFile(LabVIEWCallTypes.kClass, viTransientDependency.SourcePath, curTransientDependency.SourcePath, destinationRelativePath);
                            lvprojectDependencies.Add(projectItem);
                        }
                    }
                    else if (TestStandUtility.IsLabVIEWLlb(destinationRelativePath))
                    {
                        destinationRelativePath = NiLongPath.Combine(destinationLabVIEWProjectDirectory, NiLongPath.GetFileName(curTransientDependency.SourcePath));
                        // LLB dependencies are expanded into their members at the LLB's
                        // destination.
                        lvprojectDependencies.AddRange(CreateLvCodeFilesForLlb(curTransientDependency, destinationRelativePath));
                    }
                    else
                    {
                        // Any other dependency becomes one normal-call entry, copied by file name
                        // into the project's directory.
                        var projectItem = new LVCodeFile(LabVIEWCallTypes.kNormal, curTransientDependency.SourcePath, string.Empty, destinationRelativePath);
                        lvprojectDependencies.Add(projectItem);
                    }
                }
            }
            return lvprojectDependencies.ToArray();
        }

        private bool ShouldIncludeAllFilesInLvProject(ITestStandDistributionFileItem lvProjectDistributionFileItem)
        {
            // The option must match both name and source exactly. A null option list or a missing
            // option means false, and the cast requires the stored value to be a boolean.
            var includeAllFilesOption = lvProjectDistributionFileItem.PluginConfigurationOptions?.FirstOrDefault(o =>
                ((o.Definition.Name == "Include all files in LabVIEW project") && (o.Definition.Source == "TestStand Support")));
            return (includeAllFilesOption != null) && (bool)includeAllFilesOption.Value.GetValue();
        }

        private void AddAllFilesInLvProject(ITestStandDistributionFileItem lvProjectDistributionFileItem, List<LVCodeFile> projectItems)
        {
            // The project's files are enumerated through the LabVIEW interface rather than through
            // its transient dependencies.
            _getLvDistributionInterface().GetVIsInProject(lvProjectDistributionFileItem.SourceAbsolutePath, out var lvCodeFiles, out var notIncludedFiles);
            // Files that LabVIEW could not include are logged together in one message, and staging
            // continues with the files it did return.
            if (notIncludedFiles.Count > 0)
            {
                _logger.LogMessage(MessageMetadata.TeststandIncludeAllFilesInLabVIEWProjectFailed, Operation.NonSpecificOperation, Duration.None, null,
                    new object[] { lvProjectDistributionFileItem.DestinationRelativePath }, LogDetails.CreateList(notIncludedFiles, addExtraSpacePaddingForNestedListsWithoutBullets: false));
            }

            projectItems.AddRange(lvCodeFiles);
        }

        /// <summary>
        /// Places LLB members relative to the LLB item's own destination.
        /// </summary>
        private IEnumerable<LVCodeFile> CreateLvCodeFilesForLlb(ITestStandDistributionFileItem distributionFileItem)
        {
            var pathFromTargetRootDirectory = distributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory();
            var llbSourceItem = distributionFileItem.SourceItem;
            return CreateLvCodeFilesForLlb(llbSourceItem, pathFromTargetRootDirectory);
        }

        /// <summary>
        /// A lazy iterator, so it only runs when a caller enumerates it, here through AddRange.
        /// </summary>
        private IEnumerable<LVCodeFile> CreateLvCodeFilesForLlb(ITransientDependenciesContainer llbSourceItem, string pathFromTargetRootDirectory)
        {
            foreach (var file in llbSourceItem.TransientDependencies)
            {
                // Only the member's root path inside the LLB is used. It is appended to the LLB's
                // destination path, and the method's return value is ignored.
                TestStandUtility.IsLvFileInContainer(_fileSystemAccessor, file.SourcePath, out _, out var rootPathInLlb, out _);
                var pathInLlbFromTargetRootDirectory = NiLongPath.Combine(pathFromTargetRootDirectory, rootPathInLlb);
                // A member with dependencies of its own yields one class-call entry per
                // dependency, with the member as container. A member without any is staged as a
                // normal file.
                if (file.TransientDependencies.Any())
                {
                    foreach (var viTransientDependency in file.TransientDependencies)
                    {
                        yield return new LVCodeFile(LabVIEWCallTypes.kClass,
                            viTransientDependency.SourcePath,
                            file.SourcePath,
                            pathInLlbFromTargetRootDirectory);
                    }
                }
                else
                {
                    yield return new LVCodeFile(LabVIEWCallTypes.kNormal,
                        file.SourcePath,
                        string.Empty,
                        pathInLlbFromTargetRootDirectory);
                }
            }
        }

        /// <summary>
        /// A class with members yields one class-call entry per member VI, all sharing the class's
        /// destination path. A class with no members is staged as a single normal file.
        /// </summary>
        private IEnumerable<LVCodeFile> CreateLvCodeFilesForClass(ITestStandDistributionFileItem distributionFileItem)
        {
            var pathFromTargetRootDirectory = distributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory();
            var classSourceItem = distributionFileItem.SourceItem;
            if (classSourceItem.TransientDependencies.Any())
            {
                foreach (var viTransientDependency in classSourceItem.TransientDependencies)
                {
                    yield return new LVCodeFile(LabVIEWCallTypes.kClass,
                        viTransientDependency.SourcePath,
                        classSourceItem.AbsolutePath,
                        pathFromTargetRootDirectory);
                }
            }
            else
            {
                yield return new LVCodeFile(LabVIEWCallTypes.kNormal,
                                    classSourceItem.AbsolutePath,
                                    string.Empty,
                                    pathFromTargetRootDirectory);
            }
        }

        private LVCodeFile CreateLvCodeFile(ITestStandDistributionFileItem distributionFileItem)
        {
            // One normal-call entry that keeps the item's source path and destination.
            var pathFromTargetRootDirectory = distributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory();
            return new LVCodeFile(LabVIEWCallTypes.kNormal,
                                    distributionFileItem.SourceItem.AbsolutePath,
                                    string.Empty,
                                    pathFromTargetRootDirectory);
        }

        /// <summary>
        /// Exports every LabVIEW step of the sequence. A failing step is recorded and the loop
        /// continues, so all failures are reported together before one HandledException stops the
        /// build. Nothing in this class catches that exception, so it also leaves
        /// StageDistributionItems, and later destinations are not staged.
        /// </summary>
        private void ExportEmbeddedVisForSequence(ITestStandDistributionFileItem sequenceFileDistributionFileItem,
            SequenceFile sequenceFile,
            List<LVProject> projects,
            List<LVCodeFile> looseVIs)
        {
            var failedSteps = new List<ILogDetailData>();
            foreach (var curStep in TestStandUtility.GetSteps(sequenceFile))
            {
                try
                {
                    ExportVIs(curStep, sequenceFileDistributionFileItem, projects, looseVIs);
                }
                catch (Exception ex)
                {
                    failedSteps.Add(GetLogDetailDataForStep(curStep, ex));
                }
            }

            if (failedSteps.Any())
            {
                _logger.LogMessage(MessageMetadata.CannotExportModuleInTeststandSequenceFile, Operation.NonSpecificOperation,
                    Duration.None, null, null, LogDetails.CreateTable(failedSteps));
                throw new HandledException("Break build: LV staging fatal error");
            }
        }

        /// <summary>
        /// Builds a log entry headed by the step name with the step's details as children. A
        /// COMException adds one extra row with the TestStand engine's message.
        /// </summary>
        private ILogDetailData GetLogDetailDataForStep(Step step, Exception ex)
        {
            var stepProperty = new LogDetailData(TestStandUtility.GetStepNameDetailForLogMessage(step), true, true);
            var stepDetails = TestStandUtility.GetDetailsOfStepForLogMessage(step);
            if (ex is System.Runtime.InteropServices.COMException)
            {
                stepDetails.Add(new[] { "Error reported from the TestStand engine:", ex.Message });
            }

            var stepPropertyDetailsItem = stepDetails.Select(d => new LogDetailData(d, hasHeader: true));
            stepProperty.AddChildren(stepPropertyDetailsItem);
            return stepProperty;
        }

        /// <summary>
        /// Steps using adapters other than LabVIEW or sequence call are ignored.
        /// </summary>
        private void ExportVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            var adapterKeyName = step.AdapterKeyName;
            if (TestStandUtility.IsLabVIEWAdapter(adapterKeyName))
            {
                ExportLabVIEWAdapterVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
            }
            else if (TestStandUtility.IsSequenceAdapter(adapterKeyName))
            {
                ExportSequenceCallAdapterVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
            }
        }

        /// <summary>
        /// Among sequence-call steps, only Run VI Asynchronously steps carry a LabVIEW module to
        /// export.
        /// </summary>
        private void ExportSequenceCallAdapterVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            if (TestStandUtility.IsRunVIAsynchronouslyStep(step))
            {
                ExportRunVIAsynchronouslyStepVIs(step, sequenceFileDistributionFileItem, projects, looseVIs);
            }
        }

        private void ExportRunVIAsynchronouslyStepVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            // The module sits in the step's VIModule property. If the cast fails, the exception
            // reaches the per-step catch and the step is reported as failed.
            var labviewModule = (LabVIEWModule)step.AsPropertyObject().GetPropertyObject("VIModule", (int)PropertyOptions.PropOption_NoOptions);
            ExportLabVIEWModuleVIs(step, labviewModule, sequenceFileDistributionFileItem, projects, looseVIs);
        }

        private void ExportLabVIEWAdapterVIs(Step step, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            // The cast throws when the module is not a LabVIEWModule, and the failure is recorded
            // for this step.
            var labviewModule = (LabVIEWModule)step.Module;
            ExportLabVIEWModuleVIs(step, labviewModule, sequenceFileDistributionFileItem, projects, looseVIs);
        }

        /// <summary>
        /// Only express VIs and property nodes are exported; other LabVIEW modules add nothing
        /// here.
        /// </summary>
        private void ExportLabVIEWModuleVIs(Step step, LabVIEWModule module, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            if (TestStandUtility.IsLabVIEWModuleAnExpressVI(module) || TestStandUtility.IsLabVIEWModuleAPropertyNode(module))
            {
                var classPath = string.Empty;
                // classPath stays empty unless the property node calls a class. If the class
                // lookup fails, that is only logged internally, and export continues with the
                // value the lookup left in classPath.
                if (TestStandUtility.IsLabVIEWModuleAPropertyNode(module) && TestStandUtility.LabVIEWPropertyNodeCallsClass(module) && !module.GetClassAbsolutePath(out classPath))
                {
                    _logger.Internal("LabVIEWModule.GetClassAbsolutePath() failed to find " + module.ClassPath);
                }

                // Modules tied to a LabVIEW project are attached to that project when it is
                // staged; all others become loose VIs.
                if (TestStandUtility.HasLabVIEWProject(module))
                {
                    ExportLabVIEWViInProject(step, module, step.UniqueStepId, classPath, sequenceFileDistributionFileItem, projects, looseVIs);
                }
                else
                {
                    ExportLabVIEWVi(module, step.UniqueStepId, classPath, sequenceFileDistributionFileItem, looseVIs);
                }
            }
        }

        /// <summary>
        /// Weak calls stay weak and every other call type becomes normal. The exported file goes
        /// into the sequence file's destination directory, so "Seqs\Main.seq" with export "Foo.vi"
        /// gives "Seqs\Foo.vi". The entry is flagged as exported and records the calling sequence
        /// file and step id, which the top-level path list and the mapper both use.
        /// </summary>
        private void ExportLabVIEWVi(LabVIEWModule module, string uniqueStepId, string classPath, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVCodeFile> looseVIs)
        {
            var exportedFilePath = ExportModule(module);
            var teststandExecutableRelativePath = sequenceFileDistributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory();
            var exportedVIFilename = NiLongPath.GetFileName(exportedFilePath);
            var teststandExecutableContainingDirectoryPath = NiLongPath.GetDirectoryName(teststandExecutableRelativePath);
            var looseVi = new LVCodeFile(
                    module.CallType == LabVIEWCallTypes.kWeak ? LabVIEWCallTypes.kWeak : LabVIEWCallTypes.kNormal,
                    exportedFilePath,
                    classPath,
                    NiLongPath.Combine(teststandExecutableContainingDirectoryPath, exportedVIFilename),
                    destinationBinaryPath: string.Empty,
                    callingSequenceFilePath: sequenceFileDistributionFileItem.SourceAbsolutePath,
                    callingStepId: uniqueStepId,
                    isExportedVi: true);
            looseVIs.Add(looseVi);
        }

        private void ExportLabVIEWViInProject(Step step, LabVIEWModule module, string uniqueStepId, string classPath, ITestStandDistributionFileItem sequenceFileDistributionFileItem, List<LVProject> projects, List<LVCodeFile> looseVIs)
        {
            // Exports before resolving the project, so the temporary file is written even when the
            // project lookup then fails.
            var exportedFilePath = ExportModule(module);
            var teststandExecutableRelativePath = sequenceFileDistributionFileItem.DestinationRelativePath.GetRelativePathToTopDirectory();
            var exportedVIFilename = NiLongPath.GetFileName(exportedFilePath);
            var teststandExecutableContainingDirectoryPath = NiLongPath.GetDirectoryName(teststandExecutableRelativePath);
            // Resolves the module's project path in the context of the step's sequence file.
            if (_tsEngineAccessor.FindFile(module.ProjectPath, out var absoluteProjectPath, step.Sequence.SequenceFile))
            {
                var lvProject = projects.FirstOrDefault(p => p.SourcePath.PathEquals(absoluteProjectPath));
                // A project that is not staged for this destination only triggers a logged
                // message, and the VI is then staged as a loose file.
                if (lvProject == null)
                {
                    var logData = LogDetails.CreateTable(TestStandUtility.GetStepDetailsForLogMessage(step));
                    _logger.LogMessage(MessageMetadata.TeststandPropertyNodeStepDeployedWithoutALabVIEWProject, Operation.NonSpecificOperation, Duration.None, null, logDetails: logData);
                }

                var lvFile = new LVCodeFile(
                    module.CallType == LabVIEWCallTypes.kWeak ? LabVIEWCallTypes.kWeak : LabVIEWCallTypes.kNormal,
                    exportedFilePath,
                    classPath,
                    NiLongPath.Combine(
                        teststandExecutableContainingDirectoryPath,
                        exportedVIFilename),
                    string.Empty,
                    sequenceFileDistributionFileItem.SourceAbsolutePath,
                    uniqueStepId,
                    true);
                if (lvProject != null)
                {
                    lvProject.AddProjectItem(lvFile);
                }
                else
                {
                    looseVIs.Add(lvFile);
                }
            }
            else
            {
                // An unresolved project path is logged with the step's details and then breaks the
                // build. The HandledException is caught and reported by the per-step loop in
                // ExportEmbeddedVisForSequence.
                var logData = LogDetails.CreateTable(TestStandUtility.GetStepDetailsForLogMessage(step));
                _logger.LogMessage(MessageMetadata.FileNotFound, Operation.NonSpecificOperation, Duration.None, null, new[] { module.ProjectPath }, logData);
                throw new HandledException("Break build: " + MessageMetadata.FileNotFound.Message);
            }
        }

        private string ExportModule(LabVIEWModule module)
        {
            // exportPath goes in as the temp directory and comes back from ExportVI, by reference,
            // as the exported file's path, which callers then split into name and directory.
            var exportPath = NiLongPath.GetTempPath();

            // This fixed value is passed unchanged as ExportVI's second argument.
            const int overrideVersion = 1024;
            module.ExportVI(ref exportPath, overrideVersion);
            return exportPath;
        }
    }
}
