using NationalInstruments.TestStand.Interop.API;
using System.Collections.Generic;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Realization of the class that provides access to the TestStand Engine.
    /// This is created because it is very hard to mock the TestStand Engine, being COM proxied.
    /// As such, this mock or realization is passed into the plugin to run.
    /// </summary>
    public interface ITestStandEngineAccessor
    {
        /// <summary>
        /// The text from TestStand's "Start Page" at initialization (startup).
        /// This includes warnings and possibly other important information.
        /// 
        /// elements are paragraphs containing each line as a seperate string.
        /// </summary>
        IEnumerable<IEnumerable<string>> InitializationDetails { get; }

        /// <summary>
        /// true if the local TestStand adapter provider server is configured properly for usage with Build 
        /// (i.e. if a standalone exe can run and *not* have a hidden console appear, if that is required).
        /// 
        /// Setup using the <code>AdapterConfiguration.bat</code> command and <code>/configureLocalServer-</code> flag.
        /// To ignore this check, use the <code>ignoreEngineInitWarnings-</code> flag.
        ///
        /// </summary>
        bool ConfiguredLabviewAdapterServer { get; }

        /// <summary>
        /// The exception encountered when <see cref="ConfiguredLabviewAdapterServer"/> is false.
        /// </summary>
        System.Exception ConfigureLabviewAdapterServerException { get; }

        /// <summary>
        /// A version string, consisting of Major, Minor, and Build versions.
        /// </summary>
        string VersionString { get; }

        /// <summary>
        /// Major version of the TestStand engine
        /// </summary>
        int MajorVersion { get; }

        /// <summary>
        /// Minor version of the TestStand engine.
        /// </summary>
        int MinorVersion { get; }

        /// <summary>
        /// Build version of the TestStand engine.
        /// </summary>
        int BuildVersion { get; }

        /// <summary>
        /// The workspace that is currently active.
        /// </summary>
        WorkspaceFile CurrentWorkspaceFile { get; set; }

        /// <summary>
        /// Validates the environment file.
        /// </summary>
        /// <param name="environmentFilePath">File path on disk of the environment.</param>
        /// <param name="additionalDetails">More information why it might be invalid</param>
        /// <returns>True if valid file; false if not.</returns>
        bool ValidateEnvironmentFile(string environmentFilePath, out string additionalDetails);

        /// <summary>
        /// Sets the given environment file for editing and inspection.
        /// </summary>
        /// <param name="environmentFilePath">the absolute path of the environment file to set.</param>
        void SetActiveEnvironment(string environmentFilePath);

        /// <summary>
        /// Opens and returns the given workspace file by its absolute path.
        /// </summary>
        /// <param name="path">absolute path on disk of the workspace file to open.</param>
        /// <returns>Instance of the opened workspace file.</returns>
        WorkspaceFile OpenWorkspaceFile(string path);

        /// <summary>
        /// Creates a new, detached <see cref="Expression"/> that can be used to potentially mutate sequence files or extract information.
        /// </summary>
        /// <returns>A new <see cref="Expression"/> object that is not explicitly attached to a source object.</returns>
        Expression NewExpression();

        /// <summary>
        /// Searches the current workspace for the given file path.
        /// </summary>
        /// <returns>if the path was found.</returns>
        bool FindFile(string fileToFind, out string absolutePath, SequenceFile currentSequenceFile = null);

        /// <summary>
        /// Gets a SequenceFile by its absolute path at the given path. Read-only typically.
        /// </summary>
        /// <param name="path">absolute path on disk of the sequence file to get.</param>
        /// <returns>the open sequence file at that absolute path.</returns>
        SequenceFile GetSequenceFileForInspection(string path);

        /// <summary>
        /// Gets a SequenceFile by its absolute path at the given path, initializing the in-memory representation if the file is not already open.
        /// This allows for the greatest and most efficient control over the sequence file.
        /// </summary>
        /// <param name="path">absolute path to the sequence file to get.</param>
        /// <returns>a sequence file that has been set up to be in-memory only.</returns>
        SequenceFile GetSequenceFileForEditing(string path);

        /// <summary>
        /// Saves the sequence file to its <see cref="SequenceFile.Path"/> property.
        /// </summary>
        /// <param name="sequenceFile">sequence file to save to disk to its current path.</param>
        void SaveSequenceFile(SequenceFile sequenceFile);

        /// <summary>
        /// Releases the sequence file at the given path.
        /// </summary>
        /// <returns>true if the sequence file wasn't released (i.e. when it should have been) or false if the sequence file could not be found with that path.</returns>
        bool ReleaseSequenceFileOpenedForEditing(SequenceFile sequenceFile);

        /// <summary>
        /// Shuts down the engine and releases resources associated with it.
        /// </summary>
        void ShutDownAndCleanup();

        /// <summary>
        /// Gets a path of something in the TestStand package directory that is known by the engine.
        /// </summary>
        /// <param name="testStandPath">enum flags of what path to get.</param>
        string GetTestStandPath(TestStandPaths testStandPath);

        /// <summary>
        /// Fetches a resource string from a section in the .ini that is used in the localization of the engine.
        /// </summary>
        /// <param name="section">key in the localization .ini to lookup by.</param>
        /// <param name="symbol">key in the localization .ini to lookup.</param>
        /// <param name="defaultString">default string to use in case it couldn't be found.</param>
        /// <param name="found">true if the symbol was found in the .ini.</param>
        /// <returns>the actual value in the .ini found, or the <paramref name="defaultString"/> if not.</returns>
        string GetResourceString(string section, string symbol, string defaultString, out bool found);

        /// <summary>
        /// Returns the known <see cref="Adapter"/> with the given key name.
        /// </summary>
        /// <param name="keyName">key name of the adapter (i.e. "LabVIEW").</param>
        /// <returns>the adapter matching the key name.</returns>
        Adapter GetAdapterByKeyName(string keyName);

        /// <summary>
        /// Fully unloads anything loaded on the modules.
        /// </summary>
        void UnloadAllModules();

        /// <summary>
        /// Creates a new, detached property object through the engine. It is exposed here so
        /// callers that build step or argument data never touch the COM engine directly, which
        /// keeps that code testable against a mock accessor. A mock must return an object usable
        /// wherever the real engine's property objects are expected, and the value type, array
        /// flag, type name and options are passed through unchanged.
        /// </summary>
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options);

        /// <summary>
        /// Starts running the named sequence from the given sequence file, optionally under a
        /// process model, and returns the execution object for the caller to track. The sequence
        /// file passed in should be one opened through this accessor so the engine knows it. The
        /// arguments object is passed to the engine as is. Combine this with ProcessAllUiMessages
        /// when waiting on the execution, since the engine reports progress through messages the
        /// host has to handle.
        /// </summary>
        Execution NewExecution(SequenceFile sequenceFileParam, string sequenceNameParam, SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam);

        /// <summary>
        /// Handles all UI messages the engine has queued. Call it while waiting on a running
        /// execution or before shutting down, so that the engine is not left waiting on messages
        /// the host has not yet handled.
        /// </summary>
        void ProcessAllUiMessages();
    }
}
