/*
 * Chooses, using a feature toggle, whether the TestStand engine lives in the current AppDomain or
 * in a newly created one, and forwards every ITestStandEngine member to that engine. In the
 * separate-domain case it first creates an extra engine in the current domain that is kept only
 * for final release during cleanup. It then creates a CrossAppDomainTestStandEngine in the new
 * domain and reaches it through a proxy. ShutDown shuts down the inner engine and drops the
 * reference; for a separate domain it also unloads the domain, forces collection and releases the
 * cleanup engine. A failure in the constructor runs the same cleanup before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.Restricted;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Wrapper around <see cref="TestStandEngine"/> that can be created inside another
    /// AppDomain.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_tsEngine", 
        Justification = "_tsEngine will be disposed on ShutDown() but the reference will be retained so we can clean up our remote appdomain.")]
    public class TestStandEngineAccessor : ITestStandEngine
    {
        /// <summary>
        /// Probes for the environments API by calling it with an empty path. Any exception,
        /// including one caused by the missing method, gives false.
        /// </summary>
        private static bool GetEnvironmentsFeatureEnabled()
        {
            // If this method does not exist, then this TestStand engine does not have the environments feature.
            try
            {
                // SetEnvironmentPath with string.Empty passed in has no adverse side effects,
                // so it's ok to call this.
                (new EngineInitializationSettingsClass() as IEngineInitializationSettings).SetEnvironmentPath(string.Empty);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed at construction; decides whether ShutDown must also unload an AppDomain.
        /// </summary>
        private readonly bool _tsEngineCreatedInSameAppDomain;
        /// <summary>
        /// Null in same-domain mode. In separate-domain mode it is never used for engine calls,
        /// only final-released at cleanup.
        /// </summary>
        private readonly IEngine _defaultAppDomainEngineForCleanupOnly;

        /// <summary>
        /// Null in same-domain mode. It is set before the remote object is created, so a creation
        /// failure can still unload the domain.
        /// </summary>
        private AppDomain _testStandAppDomain;
        /// <summary>
        /// Set to null by ShutDown, after which every forwarding member throws
        /// NullReferenceException.
        /// </summary>
        private ITestStandEngine _tsEngine;
        private readonly TimingDetailsContainer _initializationDetails = new TimingDetailsContainer();

        public TestStandEngineAccessor()
        {
            // Read once per instance; toggling the feature later does not affect an existing
            // accessor.
            _tsEngineCreatedInSameAppDomain = NationalInstruments.Restricted.FeatureToggles.TestStandFeatureToggles.IsSameAppDomainEnabled;
            if(_tsEngineCreatedInSameAppDomain)
            {
                // In same-domain mode there is no cleanup engine or extra domain, and this wrapper
                // records no timing entries of its own.
                _tsEngine = new TestStandEngine();
                return;
            }

            // Created before the new domain so that the cleanup in the catch block below always
            // has an engine to release.
            _defaultAppDomainEngineForCleanupOnly = CreateDefaultAppDomainEngineForCleanupOnly(); // needed in CleanUpSeparateAppDomainTestStandEngine()
            try
            {
                _tsEngine = GetTestStandEngineInNewAppDomain();
            }
            catch
            {
                // The new domain is unloaded and the cleanup engine released before the failure
                // is passed on.
                CleanUpSeparateAppDomainTestStandEngine();
                // Rethrown with its original stack after the domain is unloaded and the cleanup
                // engine released.
                throw;
            }
        }

        /// <summary>
        /// Computed once, by the static initializer, when the class is first used in the AppDomain.
        /// </summary>
        static public bool EnvironmentsFeatureEnabled { get; } = GetEnvironmentsFeatureEnabled();

        public string VersionString => _tsEngine.VersionString;

        public int MajorVersion => _tsEngine.MajorVersion;

        public int MinorVersion => _tsEngine.MinorVersion;

        public int BuildVersion => _tsEngine.BuildVersion;

        public IEnumerable<IEnumerable<string>> InitializationDetails
        {
            get
            {
                // This wrapper's entries come first (only the cleanup engine's creation, in
                // separate-domain mode), followed by the inner engine's entries. Enumeration is
                // deferred, so enumerating after ShutDown throws.
                foreach (var detail in _initializationDetails.Details)
                {
                    yield return detail;
                }

                foreach (var detail in _tsEngine.InitializationDetails)
                {
                    yield return detail;
                }
            }
        }

        public bool ConfiguredLabVIEWAdapterServer => _tsEngine.ConfiguredLabVIEWAdapterServer;

        public Exception ConfigureLabVIEWAdapterServerException => _tsEngine.ConfigureLabVIEWAdapterServerException;

        public void SetActiveEnvironment(string environmentFilePath)
        {
            if (environmentFilePath == null)
            {
                environmentFilePath = string.Empty;
            }

            string validationMessage;
            // Unlike the directory manager, this always validates, so an invalid file throws
            // before the engine's active environment changes.
            if (!TestStandUtility.ValidateEnvironmentFile(environmentFilePath, out validationMessage))
            {
                throw new Exception("The environment file \"{0}\" is invalid.\n\n{1}".FormatUserText(environmentFilePath, validationMessage));
            }

            _tsEngine.SetActiveEnvironment(environmentFilePath);
        }

        public string GetActiveEnvironment()
        {
            return _tsEngine.GetActiveEnvironment();
        }

        private static bool TsEngineInitClassHasSetInternalStartupOption()
        {
            return true;
        }

        private static void SetTestStandEngineLicenseInitializationOptions()
        {
            if (!TsEngineInitClassHasSetInternalStartupOption())
            {
                TestStand.ThrowIfTestStandVersionTooOld(null);
            }
        }

        private EngineClass CreateDefaultAppDomainEngineForCleanupOnly()
        {
            // Restarted so that the recorded entry covers only the license setup and creation of
            // the cleanup engine.
            _initializationDetails.Restart();
            SetTestStandEngineLicenseInitializationOptions();

            var engine = new EngineClass();
            _initializationDetails.Add("Create engine: ");
            return engine;
        }

        private CrossAppDomainTestStandEngine GetTestStandEngineInNewAppDomain()
        {
            // The new domain loads this same assembly by file location so that the
            // CrossAppDomainTestStandEngine type resolves there.
            var myLocation = Assembly.GetExecutingAssembly().Location;
            // Stored in the field before the instance is created, so the constructor's catch block
            // can unload it if creation fails.
            _testStandAppDomain = AppDomain.CreateDomain("TestStandAppDomain");
            // This object will not be serialized - instead, it will be accessed via a MarshalByRefObject wrapper.
            try
            {
                // The type is constructed inside the new domain, so exceptions from its
                // constructor arrive wrapped in TargetInvocationException.
                var tsEngineProxy = (CrossAppDomainTestStandEngine)_testStandAppDomain.CreateInstanceFromAndUnwrap(
                    myLocation,
                    typeof(CrossAppDomainTestStandEngine).FullName);
                return tsEngineProxy;
            }
            catch (TargetInvocationException exception)
            {
                if (exception.InnerException != null)
                {
                    // Unwraps the exception so callers see the original error type rather than the
                    // reflection wrapper; if there is nothing to unwrap, the wrapper is rethrown
                    // as is.
                    throw exception.InnerException;
                }

                throw;
            }
        }

        public string GetTestStandPath(TestStandPaths testStandPath)
        {
            return _tsEngine.GetTestStandPath(testStandPath);
        }

        public string GetResourceString(string section, string symbol, string defaultString, out bool found)
        {
            return _tsEngine.GetResourceString(section, symbol, defaultString, out found);
        }

        public Adapter GetAdapterByKeyName(string keyName)
        {
            return _tsEngine.GetAdapterByKeyName(keyName);
        }

        public bool FindFile(string fileToFind, out string absolutePath, SequenceFile currentSequenceFile = null)
        {
            return _tsEngine.FindFile(fileToFind, out absolutePath, currentSequenceFile);
        }

        public WorkspaceFile CurrentWorkspaceFile
        {
            get { return _tsEngine.CurrentWorkspaceFile;}
            set { _tsEngine.CurrentWorkspaceFile = value; }
        }

        public WorkspaceFile OpenWorkspaceFile(string path)
        {
            return _tsEngine.OpenWorkspaceFile(path);
        }

        public SequenceFile GetSequenceFileForInspection(string path)
        {
            return _tsEngine.GetSequenceFileForInspection(path);
        }

        public SequenceFile GetSequenceFileForEditing(string path)
        {
            return _tsEngine.GetSequenceFileForEditing(path);
        }

        public bool ReleaseSequenceFileOpenedForEditing(SequenceFile sequenceFile)
        {
            return _tsEngine.ReleaseSequenceFileOpenedForEditing(sequenceFile);
        }

        public Expression NewExpression()
        {
            return _tsEngine.NewExpression();
        }

        public void ShutDown()
        {
            // The inner engine shuts down while its domain is still loaded; only after that is the
            // domain unloaded below.
            _tsEngine.ShutDown();
            _tsEngine = null;
            if (!_tsEngineCreatedInSameAppDomain)
            {
                CleanUpSeparateAppDomainTestStandEngine();
            }
        }

        private void CleanUpSeparateAppDomainTestStandEngine()
        {
            // Unloading tears down the remote engine's domain before the forced collections run.
            AppDomain.Unload(_testStandAppDomain);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Released last, after the domain is gone and finalizers have run.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_defaultAppDomainEngineForCleanupOnly);
        }

        public void UnloadAllModules()
        {
            _tsEngine.UnloadAllModules();
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return _tsEngine.NewPropertyObject(valueType, asArray, typeNameParam, options);
        }

        public Execution NewExecution(SequenceFile sequenceFileParam, string sequenceNameParam, SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam)
        {
            return _tsEngine.NewExecution(sequenceFileParam, sequenceNameParam, processModelParam, breakAtFirstStep, executionTypeMaskParam, sequenceArgsParam);
        }

        public void ProcessAllUiMessages()
        {
            _tsEngine.ProcessAllUiMessages();
        }
    }

}
