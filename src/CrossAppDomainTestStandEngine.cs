using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using Interop = NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Implements ITestStandEngine over one engine instance so callers in another application
    /// domain reach it through this object rather than holding the engine directly.
    /// </summary>
    internal sealed class CrossAppDomainTestStandEngine : CrossAppDomainObject, ITestStandEngine
    {
        private readonly Interop.IEngine _engine;
        /// <summary>
        /// Holds the exception reported while configuring the LabVIEW adapter server, or whatever
        /// ConfigureEngine leaves there when configuration succeeds.
        /// </summary>
        private readonly System.Exception _configureLabVIEWAdapterServerException;

        /// <summary>
        /// Collects timing details during engine configuration; InitializationDetails exposes what
        /// was recorded.
        /// </summary>
        private readonly TimingDetailsContainer _initializationDetails = new TimingDetailsContainer();

        public CrossAppDomainTestStandEngine()
        {
            _engine = new Interop.EngineClass();

            bool configuredLabVIEWAdapterServer;
            // Engine configuration runs once, in the constructor. A failure to configure the
            // LabVIEW adapter server does not abort construction: the outcome is kept in
            // ConfiguredLabVIEWAdapterServer and the exception is stored for callers to inspect.
            TestStandEngineUtility.ConfigureEngine(_engine, _initializationDetails, out configuredLabVIEWAdapterServer,
                out _configureLabVIEWAdapterServerException);
            // The out value goes through a local because an auto-property cannot be passed as an
            // out argument.
            ConfiguredLabVIEWAdapterServer = configuredLabVIEWAdapterServer;
        }

        public string VersionString
        {
            get { return _engine.VersionString; }
        }

        public int MajorVersion
        {
            get { return _engine.MajorVersion; }
        }

        public int MinorVersion
        {
            get { return _engine.MinorVersion; }
        }

        public int BuildVersion
        {
            get { return _engine.BuildVersion; }
        }

        public System.Collections.Generic.IEnumerable<System.Collections.Generic.IEnumerable<string>> InitializationDetails
        {
            get { return _initializationDetails.Details; }
        }

        public bool ConfiguredLabVIEWAdapterServer { get; private set; }

        public System.Exception ConfigureLabVIEWAdapterServerException
        {
            get { return _configureLabVIEWAdapterServerException; }
        }

        /// <summary>
        ///     Gets or sets the current workspace file.
        /// </summary>
        public Interop.WorkspaceFile CurrentWorkspaceFile
        {
            get { return _engine.CurrentWorkspaceFile; }
            set { _engine.CurrentWorkspaceFile = value; }
        }

        /// <summary>
        ///     Gets the given TestStand path.
        /// </summary>
        /// <param name="testStandPath">The TestStand path to get.</param>
        /// <returns>The path.</returns>
        public string GetTestStandPath(Interop.TestStandPaths testStandPath)
        {
            return _engine.GetTestStandPath(testStandPath);
        }

        /// <summary>
        ///     Finds a file on the TestStand Search Directory list or one of the custom searchlist
        ///     specified in the parameter options.
        /// </summary>
        /// <param name="fileToFind">The file to find.</param>
        /// <param name="absolutePath">The absolute path.</param>
        /// <param name="currentSequenceFile">
        ///     The current sequence file. Used to check the search directory, if not null, of the
        ///     sequence file. If null, the search directory of the RunState.CallStack[0].SequenceFile will be used.
        /// </param>
        /// <returns>Boolean specifying if a file was found.</returns>
        public bool FindFile(string fileToFind, out string absolutePath, Interop.SequenceFile currentSequenceFile = null)
        {
            bool changed;
            // The prompt and search-list options are passed as fixed enum values, so every
            // call uses the same search behavior. The changed flag from the engine is discarded.
            return _engine.FindFile(fileToFind, out absolutePath, out changed,
                Interop.FindFilePromptOptions.FindFileDoNotPrompt | Interop.FindFilePromptOptions.FindFilePromptForFile,
                Interop.FindFileSearchListOptions.SearchCurrentSequenceFile, false, currentSequenceFile);
        }

        /// <summary>
        ///     Gets the sequence file for inspection.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The sequence file.</returns>
        public Interop.SequenceFile GetSequenceFileForInspection(string path)
        {
            return TestStandEngineUtility.GetSequenceFileForInspection(_engine, path);
        }

        /// <summary>
        ///     Gets the sequence file for editing.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The sequence file.</returns>
        public Interop.SequenceFile GetSequenceFileForEditing(string path)
        {
            // Opens the file with fixed option flags and a fixed type-conflict handler, unlike
            // GetSequenceFileForInspection, which delegates to the utility. Files obtained here
            // are meant to be released through ReleaseSequenceFileOpenedForEditing.
            return _engine.GetSequenceFileEx(path, 16,
                Interop.TypeConflictHandlerTypes.TypeConflictHandler_AlwaysAcceptFile);
        }

        /// <summary>
        ///     Releases the sequence file.
        /// </summary>
        /// <param name="sequenceFile">
        ///     The sequence file. Must be a valid instance of a sequence file that is owned by the
        ///     caller.
        /// </param>
        /// <returns>true if successful.</returns>
        public bool ReleaseSequenceFileOpenedForEditing(Interop.SequenceFile sequenceFile)
        {
            // Releases with a fixed option value. The file passed in must be one returned by
            // GetSequenceFileForEditing and still owned by the caller.
            return _engine.ReleaseSequenceFileEx(sequenceFile, 2);
        }

        /// <summary>
        ///     Opens a workspace file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The workspace file.</returns>
        public Interop.WorkspaceFile OpenWorkspaceFile(string path)
        {
            // Uses the same fixed type-conflict handler value as GetSequenceFileForEditing, so
            // type conflicts are handled the same way when a workspace is opened.
            return _engine.OpenWorkspaceFile(path, 1,
                Interop.TypeConflictHandlerTypes.TypeConflictHandler_AlwaysAcceptFile);
        }

        /// <summary>
        ///     News the expression.
        /// </summary>
        /// <returns>An Interop.Expression.</returns>
        public Interop.Expression NewExpression()
        {
            return _engine.NewExpression();
        }

        /// <summary>
        ///     Shut down the engine.
        /// </summary>
        public void ShutDown()
        {
            // Shutdown is delegated to a two-pass helper instead of a single engine call. Nothing
            // in this class stops use of the engine after shutdown.
            TestStandEngineUtility.TwoPassShutDown(_engine);
        }

        /// <summary>
        ///     Sets the active environment to given environment path.
        /// </summary>
        /// <param name="environmentPath">The environment path.</param>
        public void SetActiveEnvironment(string environmentPath)
        {
            // Switching goes through the utility rather than the engine directly;
            // GetActiveEnvironment reads the path back from the engine.
            TestStandEngineUtility.SetActiveEnvironment(_engine, environmentPath);
        }
         
        /// <summary>
        ///     Gets the active environment path.
        /// </summary>
        public string GetActiveEnvironment()
        {
            return _engine.GetEnvironmentPath();
        }

        /// <summary>
        ///     Processes all ui messages.
        /// </summary>
        public void ProcessAllUiMessages()
        {
            // Pumps pending engine UI messages through the shared utility; callers waiting on
            // engine work rely on this being invoked.
            TestStandEngineUtility.ProcessAllUiMessages(_engine);
        }

        /// <summary>
        ///     Finds a localizable string for the given section and symbol.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="defaultString">The default string.</param>
        /// <param name="found">True if resource string found.</param>
        /// <returns>The resource string.</returns>
        public string GetResourceString(string section, string symbol, string defaultString, out bool found)
        {
            object foundObj;
            string resourceString = _engine.GetResourceString(section, symbol, defaultString, out foundObj);
            // The engine returns the found flag as an object, so it is unboxed here; the cast
            // throws if the engine hands back anything other than a boxed bool.
            found = (bool) foundObj;
            return resourceString;
        }

        /// <summary>
        ///     Gets an adapter by key name.
        /// </summary>
        /// <param name="keyName">The key name.</param>
        /// <returns>The adapter.</returns>
        public Interop.Adapter GetAdapterByKeyName(string keyName)
        {
            return _engine.GetAdapterByKeyName(keyName);
        }

        /// <summary>
        ///     News the property object.
        /// </summary>
        /// <param name="valueType">Type of the value.</param>
        /// <param name="asArray">The as array.</param>
        /// <param name="typeNameParam">The type name parameter.</param>
        /// <param name="options">
        ///     Specifies how this property object should be made. 0x00000002: If this is property is a
        ///     property object array, each element will have the type name <em>typeNameParam</em>. If omitted, the each element will
        ///     contain an empty string as its type name.
        /// </param>
        /// <returns>The new property object.</returns>
        public Interop.PropertyObject NewPropertyObject(Interop.PropertyValueTypes valueType, bool asArray, string typeNameParam,
            int options)
        {
            // Options are passed through unchanged. With 0x2 set, array elements take
            // typeNameParam as their type name.
            return _engine.NewPropertyObject(valueType, asArray, typeNameParam, options);
        }

        /// <summary>
        ///     Creates a new execution.
        /// </summary>
        /// <param name="sequenceFileParam">The sequence file parameter.</param>
        /// <param name="sequenceNameParam">The name of the sequence parameter.</param>
        /// <param name="processModelParam">The process model parameter.</param>
        /// <param name="breakAtFirstStep">The break at first step.</param>
        /// <param name="executionTypeMaskParam">The execution type mask parameter.</param>
        /// <param name="sequenceArgsParam">The sequence arguments parameter.</param>
        public Interop.Execution NewExecution(Interop.SequenceFile sequenceFileParam, string sequenceNameParam,
            Interop.SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam)
        {
            // The last two optional arguments of the engine call are left at their defaults by
            // passing System.Type.Missing.
            return _engine.NewExecution(
                sequenceFileParam,
                sequenceNameParam,
                processModelParam,
                breakAtFirstStep,
                executionTypeMaskParam,
                sequenceArgsParam,
                System.Type.Missing,
                System.Type.Missing);
        }

        /// <summary>
        ///     Unloads all modules.
        /// </summary>
        public void UnloadAllModules()
        {
            _engine.UnloadAllModules();
        }
    }
}
