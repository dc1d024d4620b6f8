using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Interface for object that provides cached LV results.
    /// </summary>
    public interface ILabVIEWResultsMapper
    {
        /// <summary>
        /// Adds a LVProject with the target root directory ni path to the LabVIEW result mapper.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="targetRootNiPath"></param>
        void Add(LVProject project, string targetRootNiPath);

        /// <summary>
        /// Adds a LVCodeFile with the target root directory ni path to the LabVIEW result mapper.
        /// </summary>
        /// <param name="codeFile"></param>
        /// <param name="targetRootNiPath"></param>
        void Add(LVCodeFile codeFile, string targetRootNiPath);

        /// <summary>
        /// Adds a collection of LVProjects with the provided target root directory ni path to the LabVIEW result mapper.
        /// </summary>
        /// <param name="projects"></param>
        /// <param name="targetRootNiPath"></param>
        void AddRange(IEnumerable<LVProject> projects, string targetRootNiPath);

        /// <summary>
        /// Adds a collection of LVCodeFiles with the provided target root directory ni path to the LabVIEW result mapper.
        /// </summary>
        /// <param name="codeFiles"></param>
        /// <param name="targetRootNiPath"></param>
        void AddRange(IEnumerable<LVCodeFile> codeFiles, string targetRootNiPath);

        /// <summary>
        /// Used to find an LVCodeFile using its corresponding step guid
        /// </summary>
        /// <param name="sequenceFilePath"></param>
        /// <param name="sequenceStepId"></param>
        /// <param name="codeFile"></param>
        /// <returns></returns>
        bool TryGetCodeFileByStepUniqueId(string sequenceFilePath, string sequenceStepId, out LVCodeFile codeFile);

        /// <summary>
        /// Used to find an LVCodeFile by its source path.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="codeFile"></param>
        /// <returns></returns>
        bool TryGetCodeFileBySourcePath(string sourcePath, out LVCodeFile codeFile);

        /// <summary>
        /// Used to find an LVProject by its source path.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="lvProject"></param>
        /// <returns></returns>
        bool TryGetProjectBySourcePath(string sourcePath, out LVProject lvProject);
        
        /// <summary>
        /// Used to get the root directory's ni path for a LVCodeFile
        /// </summary>
        /// <param name="codeFile"></param>
        /// <param name="targetRootDirectory"></param>
        /// <returns></returns>
        bool TryGetTargetRootNiPathForCodeFile(LVCodeFile codeFile, out string targetRootDirectory);
        
        /// <summary>
        /// Used to get the root directory's ni path for an LVProject
        /// </summary>
        /// <param name="lvProject"></param>
        /// <param name="targetRootDirectory"></param>
        /// <returns></returns>
        bool TryGetTargetRootNiPathForProject(LVProject lvProject, out string targetRootDirectory);

        /// <summary>
        /// Attempts to retrieve the relative paths from the path transforms.
        /// Returns false if no transforms were found by source path(s).
        /// When no path transforms are found, the <see cref="newPaths"/> list will be empty.
        /// </summary>
        /// <param name="sourceFullPath">The absolute source delivery path for the path transform</param>
        /// <param name="newPaths">A list of relative paths from path transforms</param>
        bool TryGetNewPathsFromPathTransforms(string sourceFullPath, out List<string> newPaths);

        /// <summary>
        /// Gets a read only dictionary of path transforms keyed by project source path
        /// </summary>
        IReadOnlyDictionary<string, IEnumerable<PathTransform>> PathTransformsByProject { get; }

        /// <summary>
        /// Gets a read only dictionary of LVProjects keyed by source path
        /// </summary>
        IReadOnlyDictionary<string, LVProject> ProjectsBySourcePath { get; }

        /// <summary>
        /// Associates a path transforms with their corresponding project. The key is the source path,
        /// and the value is the collection of path transforms
        /// </summary>
        /// <param name="pathTransformsByProject">
        /// A dictionary of path transforms by project. The key is the project source path, and the value is
        /// the collection of path transforms
        /// </param>
        void AddPathTransformsByProject(IDictionary<string, PathTransform[]> pathTransformsByProject);
    }
}
