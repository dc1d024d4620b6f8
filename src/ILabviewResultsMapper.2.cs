using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using System.Collections.Generic;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Stores a map from all the discovered LabVIEW sequence file code references (from <see cref="ISequenceFileVisitor.VisitAndPotentiallyMutateStepProperties(SequenceFile, SingleSequenceFileContext)"/>) and then the discovered projects/code files (from <see cref="ITestStandPackageBuilderPlugin.FindData(IEnumerable{int}, IEnumerable{IDataTag})"/>)
    /// This is so that, from a visitor step on the sequence file, we can locate the matching code file or project for the given step, and be able to provide the necessary information from it to the visitor step to adjust its properties.
    /// Some of this information is the relative path on disk of the code file within the project structure, and the path to the target project location for it.
    /// There is a discovered step for every project or code file used in a sequence step.
    /// ** It is a running assumption that a given code file is used by exactly one project and is never shared by two or more projects. ** 
    /// This affects how we determine relative & target paths. This affects visiting dynamic sequences from different projects as well where we must assume the dynamic sequence file to have two "target" locations.
    /// </summary>
    public interface ILabviewResultsMapper
    {
        /// <summary>
        /// Adds a connection between a project and the target dir we found it in, relative to the ni path subdirectory in the project.
        /// </summary>
        /// <param name="project">project to associate a target directory with.</param>
        /// <param name="targetRootNiPath">the target path it could potentially be used in.</param>
        void Add(LVProject project, string targetRootNiPath);

        /// <summary>
        /// Adds a connection between a project and the target dir we found in, relative to the ni path subdirectory in the project.
        /// </summary>
        /// <param name="codeFile">code file to be associated with a target dir.</param>
        /// <param name="targetRootNiPath">the target root dir the code file could be at in the project.</param>
        void Add(LVCodeFile codeFile, string targetRootNiPath);

        /// <summary>
        /// Associates every project in the sequence with the same target root NI path, as if Add
        /// were called for each.
        /// </summary>
        void AddRange(IEnumerable<LVProject> projects, string targetRootNiPath);

        /// <summary>
        /// Associates every code file in the sequence with the same target root NI path, as if Add
        /// were called for each.
        /// </summary>
        void AddRange(IEnumerable<LVCodeFile> codeFiles, string targetRootNiPath);

        /// <summary>
        /// Determines all the code files known by the given sequence file name. If multiple code files for one step is passed in, will go with the first one.
        /// </summary>
        /// <param name="sequenceFilePath">sequence file to search in</param>
        /// <param name="sequenceStepId">unique id of the step to search for</param>
        /// <param name="codeFile">code file that the given step with the given id uses. Only one of these is returned. This function only looks for the first one.</param>
        /// <returns>true if uses a code file, false if not.</returns>
        bool TryGetCodeFileByStepUniqueId(string sequenceFilePath, string sequenceStepId, out LVCodeFile codeFile);

        /// <summary>
        /// Looks up a code file registered through Add or AddRange by its source path; returns
        /// false when none matches.
        /// </summary>
        bool TryGetCodeFileBySourcePath(string sourcePath, out LVCodeFile codeFile);

        /// <summary>
        /// Looks up a project registered through Add or AddRange by its source path; returns false
        /// when none matches.
        /// </summary>
        bool TryGetProjectBySourcePath(string sourcePath, out LVProject lvProject);

        /// <summary>
        /// Returns the target root NI path the code file was added with. Because a code file is
        /// assumed to belong to exactly one project, there is a single root per code file.
        /// </summary>
        bool TryGetTargetRootNiPathForCodeFile(LVCodeFile codeFile, out string targetRootDirectory);

        /// <summary>
        /// Returns the target root NI path the project was added with; false if the project was
        /// never added.
        /// </summary>
        bool TryGetTargetRootNiPathForProject(LVProject lvProject, out string targetRootDirectory);

        /// <summary>
        /// Path transforms per project key, as supplied through AddPathTransformsByProject; arrays
        /// are exposed as read-only sequences.
        /// </summary>
        IReadOnlyDictionary<string, IEnumerable<PathTransform>> PathTransformsByProject { get; }

        /// <summary>
        /// Supplies the transforms exposed by PathTransformsByProject, keyed the same way.
        /// </summary>
        void AddPathTransformsByProject(IDictionary<string, PathTransform[]> pathTransformsByProject);
    }
}
