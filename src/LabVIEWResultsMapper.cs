using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Keeps what LabVIEW staging produced: the projects and code files staged, the target root
    /// each was staged for, and the path transforms reported per staging call. Source paths are
    /// compared case-insensitively, and the first registration of a path wins.
    /// </summary>
    public class LabVIEWResultsMapper : ILabVIEWResultsMapper
    {
        private readonly Dictionary<string, LVProject> _projectsBySourcePath = new Dictionary<string, LVProject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LVCodeFile> _codeFilesBySourcePath = new Dictionary<string, LVCodeFile>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LVCodeFile> _codeFilesByStep = new Dictionary<string, LVCodeFile>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the project or code file object itself.
        private readonly Dictionary<object, string> _targetRootNiPaths = new Dictionary<object, string>();
        // Keys in the order they were first reported; "" holds plain staging, other keys generated PPLs.
        private readonly Dictionary<string, IEnumerable<PathTransform>> _pathTransformsByProject = new Dictionary<string, IEnumerable<PathTransform>>();
        private readonly List<string> _pathTransformKeys = new List<string>();

        public IReadOnlyDictionary<string, IEnumerable<PathTransform>> PathTransformsByProject => _pathTransformsByProject;

        public IReadOnlyDictionary<string, LVProject> ProjectsBySourcePath => _projectsBySourcePath;

        public void Add(LVProject project, string targetRootNiPath)
        {
            if (!_projectsBySourcePath.ContainsKey(project.SourcePath))
            {
                _projectsBySourcePath.Add(project.SourcePath, project);
                _targetRootNiPaths[project] = targetRootNiPath;
            }

            // Project items, VIs exported from steps among them, are code files of the same root.
            AddRange(project.ProjectItems, targetRootNiPath);
        }

        public void Add(LVCodeFile codeFile, string targetRootNiPath)
        {
            if (!_targetRootNiPaths.ContainsKey(codeFile))
            {
                _targetRootNiPaths.Add(codeFile, targetRootNiPath);
            }

            if (!_codeFilesBySourcePath.ContainsKey(codeFile.SourcePath))
            {
                _codeFilesBySourcePath.Add(codeFile.SourcePath, codeFile);
            }

            var stepKey = GetStepKey(codeFile.CallingSequenceFilePath, codeFile.CallingStepId);
            if (codeFile.IsExportedVi && !_codeFilesByStep.ContainsKey(stepKey))
            {
                _codeFilesByStep.Add(stepKey, codeFile);
            }
        }

        public void AddRange(IEnumerable<LVProject> projects, string targetRootNiPath)
        {
            foreach (var project in projects)
            {
                Add(project, targetRootNiPath);
            }
        }

        public void AddRange(IEnumerable<LVCodeFile> codeFiles, string targetRootNiPath)
        {
            foreach (var codeFile in codeFiles)
            {
                Add(codeFile, targetRootNiPath);
            }
        }

        public bool TryGetCodeFileByStepUniqueId(string sequenceFilePath, string sequenceStepId, out LVCodeFile codeFile)
        {
            return _codeFilesByStep.TryGetValue(GetStepKey(sequenceFilePath, sequenceStepId), out codeFile);
        }

        public bool TryGetCodeFileBySourcePath(string sourcePath, out LVCodeFile codeFile)
        {
            return _codeFilesBySourcePath.TryGetValue(sourcePath, out codeFile);
        }

        public bool TryGetProjectBySourcePath(string sourcePath, out LVProject lvProject)
        {
            return _projectsBySourcePath.TryGetValue(sourcePath, out lvProject);
        }

        public bool TryGetTargetRootNiPathForCodeFile(LVCodeFile codeFile, out string targetRootDirectory)
        {
            return _targetRootNiPaths.TryGetValue(codeFile, out targetRootDirectory);
        }

        public bool TryGetTargetRootNiPathForProject(LVProject lvProject, out string targetRootDirectory)
        {
            return _targetRootNiPaths.TryGetValue(lvProject, out targetRootDirectory);
        }

        /// <summary>
        /// Collects the staged paths of every transform of the source path, across all keys in the
        /// order reported. The list is new on every call, so callers may change it.
        /// </summary>
        public bool TryGetNewPathsFromPathTransforms(string sourceFullPath, out List<string> newPaths)
        {
            newPaths = _pathTransformKeys.SelectMany(key => _pathTransformsByProject[key])
                .Where(transform => transform.OriginalPath.PathEquals(sourceFullPath))
                .Select(transform => transform.NewPath)
                .ToList();
            return newPaths.Any();
        }

        /// <summary>
        /// Called once per staging call; transforms of a key already known are appended to it.
        /// </summary>
        public void AddPathTransformsByProject(IDictionary<string, PathTransform[]> pathTransformsByProject)
        {
            foreach (var entry in pathTransformsByProject)
            {
                if (!_pathTransformsByProject.ContainsKey(entry.Key))
                {
                    _pathTransformsByProject.Add(entry.Key, new List<PathTransform>());
                    _pathTransformKeys.Add(entry.Key);
                }

                ((List<PathTransform>)_pathTransformsByProject[entry.Key]).AddRange(entry.Value);
            }
        }

        private static string GetStepKey(string sequenceFilePath, string stepId)
        {
            return sequenceFilePath + "|" + stepId;
        }
    }
}
