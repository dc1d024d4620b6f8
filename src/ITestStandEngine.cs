using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    ///<summary>
    /// Interface for TestStand Engine
    ///</summary>
    public interface ITestStandEngine
    {
        /// <summary>
        /// Information about this TestStand engine's environment that was logged during initialization.
        /// </summary>
        IEnumerable<IEnumerable<string>> InitializationDetails { get; }

        /// <summary>
        /// Returns true if the LabVIEW adapter server was successfully configured
        /// </summary>
        bool ConfiguredLabVIEWAdapterServer { get; }

        /// <summary>
        /// Contains the exception that caused the LabVIEW adapter server to be not configured
        /// </summary>
        Exception ConfigureLabVIEWAdapterServerException { get; }
        
        /// <summary>
        /// Returns the version string of the current version of TestStand
        /// </summary>
        string VersionString { get; }

        /// <summary>
        /// Returns the MajorVersion of the running TestStand instance
        /// </summary>
        int MajorVersion { get; }

        /// <summary>
        /// Returns the MinorVersion of the running TestStand instance
        /// </summary>
        int MinorVersion { get; }

        /// <summary>
        /// Returns the BuildVersion of the running TestStand instance
        /// </summary>
        int BuildVersion { get; }
        
        /// <summary>
        /// Given the path to an environment file, sets it to be in use for the session.
        /// </summary>
        void SetActiveEnvironment(string environmentFilePath);

        /// <summary>
        /// Gets the file path of the last environment that was loaded.
        /// </summary>
        /// <returns></returns>
        string GetActiveEnvironment();

        /// <summary>
        /// Gets or sets the TestStand Workspace
        /// </summary>
        WorkspaceFile CurrentWorkspaceFile { get; set; }

        /// <summary>
        /// Opens up a WorkspaceFile with the Engine and returns the WorkspaceFile
        /// </summary>
        WorkspaceFile OpenWorkspaceFile(string path);

        /// <summary>
        /// Create a new expression
        /// </summary>
        Expression NewExpression();

        /// <summary>
        /// Returns whether the engine can find the specified file.
        /// 
        /// </summary>
        /// <param name="fileToFind"></param>
        /// <returns></returns>
        /// <param name="absolutePath"></param>
        /// <param name="currentSequenceFile"></param>
        bool FindFile(string fileToFind, out string absolutePath, SequenceFile currentSequenceFile = null);

        /// <summary>
        /// Gets the open SequenceFile referred to by the specified path or tries to open it if not It is not already open.
        ///Only use for inspection, getting values. Do not use this if trying to modify steps or sequences in file.
        /// </summary>
        SequenceFile GetSequenceFileForInspection(String path);

        /// <summary>
        /// Gets the open Sequence file referred to by the specified path or tries to open it if not It is not already open.
        /// Use this if trying to modify steps or sequences in file.
        /// </summary>
        SequenceFile GetSequenceFileForEditing(String path);

        /// <summary>
        /// Release Sequence File Opened For Editing
        /// </summary>
        bool ReleaseSequenceFileOpenedForEditing(SequenceFile sequenceFile);
        
        /// <summary>
        /// Shuts down the TestStand data file with the Engine
        /// Should be called when you expect no more interactions with it.
        /// </summary>
        void ShutDown();

        /// <summary>
        /// Gets the directory path for the current TestStand root
        /// </summary>
        string GetTestStandPath(TestStandPaths testStandPath);

        /// <summary>
        /// Gets the value string of a resource string
        /// </summary>
        string GetResourceString(string section, string symbol, string defaultString, out bool found);
        
        /// <summary>
        /// Gets the adapter by its KeyName from the Adapters collection
        /// </summary>
        Adapter GetAdapterByKeyName(string keyName);

        /// <summary>
        /// Unloads all modules in TestStand
        /// </summary>
        void UnloadAllModules();

        /// <summary>
        /// Creates a new PropertyObject
        /// </summary>
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options);

        /// <summary>
        /// Generates a new Execution object for a sequence file and sequence, but does not start the execution.
        /// In Teststand terms the sequence is constructed, but not started.
        /// </summary>
        Execution NewExecution(SequenceFile sequenceFileParam, string sequenceNameParam,
            SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam);

        /// <summary>
        /// Processes Ui messages until there are no messages processed or the timeout is exceeded.
        /// </summary>
        void ProcessAllUiMessages();
    }
}
