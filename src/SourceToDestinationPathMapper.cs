/*
 * Maps the source path of a dependency used by a TestStand step to a destination logical root plus
 * a path relative to that root. The first public GetDestinationPath tries four sources in turn: a
 * LabVIEW code file, a LabVIEW project, a path transform into the stage directory, and finally the
 * distribution file items indexed in the constructor. Only the last of these records an unresolved
 * dependency, appending a log entry to either the excluded list or the not-found list. The second
 * overload resolves by the step's unique ID within its sequence file.
 */
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class SourceToDestinationPathMapper
    {
        private readonly ILabVIEWResultsMapper _labviewResultsMapper;
        /// <summary>
        /// Keyed by source absolute path, ignoring case; ToDictionary throws if two file items
        /// share a path under this comparison.
        /// </summary>
        private readonly IReadOnlyDictionary<string, IDistributionFileItem> _distributionFileItemsBySourcePath;
        private readonly ITargetRootDirectoryMapper _targetRootDirectoryMapper;
        /// <summary>
        /// Union of every file item's ExcludedDependentFiles, used only to decide which log list an
        /// unresolved path goes to.
        /// </summary>
        private readonly IReadOnlyCollection<string> _excludedFiles;

        public SourceToDestinationPathMapper(IEnumerable<IDistributionItem> distributionItems, ILabVIEWResultsMapper labviewResultsMapper, ITargetRootDirectoryMapper targetRootDirectoryMapper)
        {
            _labviewResultsMapper = labviewResultsMapper;
            _distributionFileItemsBySourcePath =
                distributionItems.OfType<IDistributionFileItem>().ToDictionary(di => di.SourceAbsolutePath, StringComparer.OrdinalIgnoreCase);
            // The HashSet drops duplicate paths and, like the dictionary, matches without regard
            // to case.
            _excludedFiles = new HashSet<string>(_distributionFileItemsBySourcePath.Values.SelectMany(di => di.SourceItem.ExcludedDependentFiles),
                StringComparer.OrdinalIgnoreCase);
            _targetRootDirectoryMapper = targetRootDirectoryMapper;
        }

        /// <summary>
        /// Returns true when a destination is resolved. On most failures both outs stay null; the
        /// stage-path branch instead leaves the relative path empty. The two log lists are mutated
        /// only when every lookup fails.
        /// </summary>
        public bool GetDestinationPath(string sourceAbsolutePath, string stageDirectory, IList<ILogDetailData> logDetailDataOfExcludedDependencies, IList<ILogDetailData> logDetailDataOfNotFoundDependencies, IDistributionFileItem sequenceFileDistributionItem, Step step, out string destinationLogicalRoot, out string destinationRelativePathFromRoot)
        {
            destinationLogicalRoot = null;
            destinationRelativePathFromRoot = null;
            bool pathWasFound;
            string rootNiPath;
            // Order decides precedence: a path known to the LabVIEW results takes its LabVIEW
            // destination even if a distribution item also lists it.
            if (_labviewResultsMapper.TryGetCodeFileBySourcePath(sourceAbsolutePath, out LVCodeFile lvSourceFile))
            {
                pathWasFound = _labviewResultsMapper.TryGetTargetRootNiPathForCodeFile(lvSourceFile, out rootNiPath);

                if (pathWasFound)
                {
                    // The target root mapper turns the NI path of the code file's root into the
                    // logical root name.
                    destinationLogicalRoot = _targetRootDirectoryMapper.GetLogicalNameFromNiPath(rootNiPath);
                    destinationRelativePathFromRoot = lvSourceFile.DestinationRelativePath;
                }
            }
            else if (_labviewResultsMapper.TryGetProjectBySourcePath(sourceAbsolutePath, out LVProject lvProject))
            {
                pathWasFound = _labviewResultsMapper.TryGetTargetRootNiPathForProject(lvProject, out rootNiPath);

                if (pathWasFound)
                {
                    destinationLogicalRoot = _targetRootDirectoryMapper.GetLogicalNameFromNiPath(rootNiPath);
                    destinationRelativePathFromRoot = lvProject.DestinationRelativePath;
                }
            }
            else if (_labviewResultsMapper.TryGetNewPathsFromPathTransforms(sourceAbsolutePath, out List<string> transformedPaths))
            {
                // Only the first transformed path is used; any others are ignored.
                var stagedPath = transformedPaths.FirstOrDefault();

                pathWasFound = GetDestinationPathFromStagePath(stagedPath, stageDirectory, out destinationLogicalRoot, out destinationRelativePathFromRoot);
            }
            else
            {
                pathWasFound = FindDistributionItemFromSourcePath(sourceAbsolutePath, out var fileDistributionItem);
                if (pathWasFound)
                {
                    // The item's destination path is split directly, so its top directory becomes
                    // the logical root without going through the target root mapper.
                    destinationLogicalRoot = fileDistributionItem.DestinationRelativePath.GetPathTopDirectory();
                    destinationRelativePathFromRoot = fileDistributionItem.DestinationRelativePath.GetRelativePathToTopDirectory();
                }
                else
                {
                    // Excluded files are checked only after no distribution item matched, so a
                    // listed item always wins over an exclusion.
                    if (WasExcluded(sourceAbsolutePath))
                    {
                        logDetailDataOfExcludedDependencies.Add(GetLogDetailDataForDependency(sourceAbsolutePath, sequenceFileDistributionItem, step));
                    }
                    else
                    {
                        logDetailDataOfNotFoundDependencies.Add(GetLogDetailDataForDependency(sourceAbsolutePath, sequenceFileDistributionItem, step));
                    }
                }
            } // End if (TryGetCodeFilebySourcePath) ...

            return pathWasFound;
        }

        /// <summary>
        /// The logical root comes from the sequence file's own destination and is set even when the
        /// step lookup fails; only the relative path then stays null.
        /// </summary>
        public bool GetDestinationPath(IDistributionFileItem sequenceFileDistributionItem, Step step, out string destinationLogicalRoot, out string destinationRelativePathFromRoot)
        {
            destinationRelativePathFromRoot = null;
            destinationLogicalRoot = sequenceFileDistributionItem.DestinationRelativePath.GetPathTopDirectory();
            var filePath = sequenceFileDistributionItem.SourceAbsolutePath;
            var stepId = step.UniqueStepId;
            bool pathWasFound = _labviewResultsMapper.TryGetCodeFileByStepUniqueId(filePath, stepId, out LVCodeFile lvSourceFile);
            if (pathWasFound)
            {
                destinationRelativePathFromRoot = lvSourceFile.DestinationRelativePath;
            }

            return pathWasFound;
        }

        /// <summary>
        /// Removes the first stageDirectory.Length characters of stagedPath, then any leading
        /// separators, without checking that the prefix actually matches. The top directory of what
        /// remains must name a known target root.
        /// </summary>
        private bool GetDestinationPathFromStagePath(string stagedPath, string stageDirectory, out string destinationLogicalRoot, out string destinationRelativePathFromRoot)
        {
            var pathWithoutStageDirectory = stagedPath.Substring(stageDirectory.Length).TrimStart(NiLongPath.DirectorySeparatorChar);
            destinationLogicalRoot = _targetRootDirectoryMapper.GetLogicalNameFromNiPath(pathWithoutStageDirectory.GetPathTopDirectory());
            // A null from GetLogicalNameFromNiPath means the top directory is not a mapped target
            // root.
            bool destinationRootFound = destinationLogicalRoot != null;
            if (destinationRootFound)
            {
                destinationRelativePathFromRoot = pathWithoutStageDirectory.GetRelativePathToTopDirectory();
                return destinationRootFound;

            }

            // On failure the relative path is set to empty rather than null.
            destinationRelativePathFromRoot = string.Empty;
            return destinationRootFound;
        }

        private bool FindDistributionItemFromSourcePath(string sourcePath,
            out IDistributionFileItem distributionFileItem)
        {
            return _distributionFileItemsBySourcePath.TryGetValue(sourcePath, out distributionFileItem);
        }

        private bool WasExcluded(string path)
        {
            return _excludedFiles.Contains(path);
        }

        /// <summary>
        /// Builds one parent log entry for the dependency path, with the sequence file, sequence,
        /// step name and step ID as its children.
        /// </summary>
        private ILogDetailData GetLogDetailDataForDependency(string sourceAbsolutePath,
            IDistributionFileItem sequenceFileDistributionItem, Step step)
        {
            var sequenceLogData = new LogDetailData(new[] { "Sequence file:", sequenceFileDistributionItem.DestinationRelativePath }, true, false, false, false);
            var sequenceNameLogData = new LogDetailData(new[] { "Sequence:", step.Sequence.Name }, true, false, false, false);
            var stepNameLogData = new LogDetailData(new[] { "File not found in step:", step.Name }, true, false, false, false);
            var stepIdLogData = new LogDetailData(new[] { "Step ID:", step.UniqueStepId }, true, false, false, false);
            // The parent differs from the child entries only in its second flag.
            var dependencyLogDetailData = new LogDetailData(new[] { "Dependency source path:", sourceAbsolutePath }, true, true, false, false);
            dependencyLogDetailData.AddChildren(new[]
            {
                sequenceLogData,
                sequenceNameLogData,
                stepNameLogData,
                stepIdLogData,
            });

            return dependencyLogDetailData;
        }
    }
}
