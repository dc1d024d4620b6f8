/*
 * Owns one TestStand COM engine created in the constructor and forwards the ITestStandEngine
 * members to it, supplying fixed option values for the find, open, release and execution calls.
 * Construction times engine creation and configuration into a timing container. It also records
 * whether the LabVIEW adapter server was configured, along with any exception from that step,
 * instead of throwing. ShutDown runs a two-pass shutdown, forces collection and finalization
 * twice, and then final-releases the COM object, after which the instance cannot be used.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Wrapper around TestStand Engine.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "objects are release in the Dispose method")]
    internal sealed class TestStandEngine : ITestStandEngine
    {
        /// <summary>
        /// The only reference this class holds to the COM engine; it is released only in ShutDown.
        /// </summary>
        private readonly IEngine _engine;
        /// <summary>
        /// Holds the configuration failure instead of throwing it, so construction succeeds and
        /// callers check this value through ConfigureLabVIEWAdapterServerException.
        /// </summary>
        private readonly Exception _configureLabVIEWAdapterServerException;
        private readonly TimingDetailsContainer _initializationDetails = new TimingDetailsContainer();

        public TestStandEngine()
        {
            // Restarted first so that the first timing entry covers only engine creation.
            _initializationDetails.Restart();
            _engine = new EngineClass();
            _initializationDetails.Add("Create engine: ");

            bool configuredLabVIEWAdapterServer;
            // A readonly field can be an out argument here because this is the constructor.
            TestStandEngineUtility.ConfigureEngine(_engine, _initializationDetails, out configuredLabVIEWAdapterServer, out _configureLabVIEWAdapterServerException);
            // Goes through a local because a property cannot be passed as an out argument.
            ConfiguredLabVIEWAdapterServer = configuredLabVIEWAdapterServer;
        }

        public bool FindFile(string fileToFind, out string absolutePath, SequenceFile currentSequenceFile = null)
        {
            // Receives the engine's changed flag, which is discarded.
            bool changed;
            // Returns the engine's found result and fills absolutePath. The search options include
            // the current sequence file, which is the optional last argument and may be null.
            return _engine.FindFile(
                fileToFind,
                out absolutePath,
                out changed,
                FindFilePromptOptions.FindFileDoNotPrompt | FindFilePromptOptions.FindFilePromptForFile,
                FindFileSearchListOptions.SearchCurrentSequenceFile,
                false,
                currentSequenceFile);
        }

        public IEnumerable<IEnumerable<string>> InitializationDetails => _initializationDetails.Details;

        public bool ConfiguredLabVIEWAdapterServer { get; private set; }

        public Exception ConfigureLabVIEWAdapterServerException => _configureLabVIEWAdapterServerException;

        public string VersionString => _engine.VersionString;

        public int MajorVersion => _engine.MajorVersion;

        public int MinorVersion => _engine.MinorVersion;

        public int BuildVersion => _engine.BuildVersion;

        /// <remarks>
        /// Assumption: IEngine currently active environment is the same as what TestStand Paths will be under.
        /// </remarks>
        public void SetActiveEnvironment(string environmentPath)
        {
            TestStandEngineUtility.SetActiveEnvironment(_engine, environmentPath);
        }

        public string GetActiveEnvironment()
        {
            return _engine.GetEnvironmentPath();
        }

        public Adapter GetAdapterByKeyName(string keyName)
        {
            return _engine.GetAdapterByKeyName(keyName);
        }

        public string GetResourceString(string section, string symbol, string defaultString, out bool found)
        {
            object foundAsObject;
            var value = _engine.GetResourceString(section, symbol, defaultString, out foundAsObject);
            // The engine reports found as an object, which is unboxed to bool here.
            found = (bool)foundAsObject;
            return value;
        }

        public SequenceFile GetSequenceFileForEditing(string path)
        {
            // Type conflicts are resolved by accepting the file's types. The returned file should
            // later go through ReleaseSequenceFileOpenedForEditing.
            return _engine.GetSequenceFileEx(path, 16, NationalInstruments.TestStand.Interop.API.TypeConflictHandlerTypes.TypeConflictHandler_AlwaysAcceptFile);
        }

        public SequenceFile GetSequenceFileForInspection(string path)
        {
            return TestStandEngineUtility.GetSequenceFileForInspection(_engine, path);
        }

        public string GetTestStandPath(TestStandPaths testStandPath)
        {
            return _engine.GetTestStandPath(testStandPath);
        }

        public Execution NewExecution(SequenceFile sequenceFileParam, string sequenceNameParam, SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam)
        {
            // Type.Missing leaves the engine's two trailing optional parameters at their defaults.
            return _engine.NewExecution(sequenceFileParam, sequenceNameParam, processModelParam, breakAtFirstStep, executionTypeMaskParam, sequenceArgsParam, Type.Missing, Type.Missing);
        }

        public Expression NewExpression()
        {
            return _engine.NewExpression();
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return _engine.NewPropertyObject(valueType, asArray, typeNameParam, options);
        }

        public WorkspaceFile OpenWorkspaceFile(string path)
        {
            return _engine.OpenWorkspaceFile(path, 1, TypeConflictHandlerTypes.TypeConflictHandler_AlwaysAcceptFile);
        }

        public void ProcessAllUiMessages()
        {
            TestStandEngineUtility.ProcessAllUiMessages(_engine);
        }

        public bool ReleaseSequenceFileOpenedForEditing(SequenceFile sequenceFile)
        {
            // The counterpart to GetSequenceFileForEditing; returns the engine's result for the
            // release.
            return _engine.ReleaseSequenceFileEx(sequenceFile, 2);
        }

        /// <summary>
        /// Shuts down the TestStand session.
        /// <para>Per TestStand documentation, we should shut down the engine, unload all modules,</para>
        /// <para>then shut down the engine again.</para>
        /// <para>Use Marshal.FinalReleaseComObject on _engine to perform cleanup immediately.</para>
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "_engine", Justification = "Will be released by Marshal.FinalReleaseComObject")]
        public void ShutDown()
        {
            TestStandEngineUtility.TwoPassShutDown(_engine);

            // Two collect-and-finalize rounds: the first runs finalizers for wrappers that are
            // already unreachable, and the second collects objects those finalizers freed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Drops the runtime wrapper's reference count to zero however many references were
            // taken; any later call through _engine then throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_engine);
        }

        public void UnloadAllModules()
        {
            _engine.UnloadAllModules();
        }

        /// <summary>The <see cref="WorkspaceFile"/> that has been opened in the current execution context.</summary>
        public WorkspaceFile CurrentWorkspaceFile
        {
            // Passed straight to and from the engine with no caching.
            get { return _engine.CurrentWorkspaceFile; }
            set { _engine.CurrentWorkspaceFile = value; }
        }
    }
}
