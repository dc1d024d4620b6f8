using System;
using System.Linq;
using System.Threading;
using NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Extension helpers that prepare a TestStand engine for unattended distribution work and shut
    /// it down again. Every method acts only on the engine or adapter it is handed and keeps no
    /// state of its own.
    /// </summary>
    public static class TestStandEngineUtility
    {
        #region Public methods

        /// <summary>
        /// Defines the convention by which this assembly configures TestStand engines, including Package Editor's internal engine and the engines
        /// that get loaded and unloaded during the distribution processes.
        /// </summary>
        /// <param name="engine"> The TestStand engine to configure. </param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        /// <param name="configuredLabVIEWAdapterServer"> A value indicating whether the server of the engine's built-in LabVIEW adapter has been changed. </param>
        /// <param name="configureLabVIEWAdapterServerException"> Any exception that occurred while attempting to configure the server of the engine's built-in
        /// LabVIEW adapter. </param>
        public static void ConfigureEngine(this IEngine engine, TimingDetailsContainer timingDetails, out bool configuredLabVIEWAdapterServer, out Exception configureLabVIEWAdapterServerException)
        {
            AcquireLicenseToEditSequenceFiles(engine);
            SetStationOptions(engine);
            DisableSequenceFileLocking(engine);
            DisableSourceCodeControlForWorkspaces(engine);
            // Only the server change inside this step catches its exception and reports it through
            // the out value. The adapter cast and the bitness change are not guarded, so their
            // errors propagate out of ConfigureEngine.
            ConfigureLabVIEWAdapter(engine, timingDetails, out configuredLabVIEWAdapterServer, out configureLabVIEWAdapterServerException);
            // Load the type palette files last as doing so may not only activate a newly loaded env. file, but the latest com wrapper DLLs as well.
            // Those come from the LV version specified by the active env.
            LoadTypePaletteFiles(engine, timingDetails);
        }

        /// <summary>
        /// Sets the engine's active environment and performs engine configurations related to changing environments.
        /// </summary>
        /// <param name="engine"> The TestStand engine. </param>
        /// <param name="environmentFilePath"> The path to the environment file TestStand is supposed to use on its next restart.  </param>
        public static void SetActiveEnvironment(this IEngine engine, string environmentFilePath)
        {
            // This is a plain ordinal string comparison. A path that differs only in case or
            // separator style counts as a change and triggers a reload plus a full
            // reconfiguration.
            if (engine.GetEnvironmentPath() != environmentFilePath)
            {
                engine.LoadEnvironment(environmentFilePath);
                // Timing is not recorded and both LabVIEW server results are discarded. A server
                // change that threw is therefore not surfaced to callers of this method.
                engine.ConfigureEngine(null, out _, out _);
            }
        }

        /// <summary>
        /// Gets all UI messages posted to the engine and acknowledges them allowing the engine to generate new/further messages.
        /// </summary>
        /// <param name="engine"> The TestStand engine whose UI message queue to process. </param>
        public static void ProcessAllUiMessages(this IEngine engine)
        {
            // Emptiness is re-checked on every pass, so messages posted while draining are handled
            // too. On an already empty queue this returns at once.
            while (!engine.IsUIMessageQueueEmpty)
            {
                engine.GetUIMessage().Acknowledge();
            }
        }

        /// <summary>
        /// Gets an instance of TestStand's sequence adapter's sequnce file that inspecting is possible just like normal TestStand API files.
        /// The particularity, however, is that where changes to it are not guaranteed to be preserved.
        /// </summary>
        /// <param name="engine"> The TestStand engine to load the sequence file into. </param>
        /// <param name="path"> The path to the sequence file that the provided engine should load. </param>
        /// <returns> An instance of TestStand's sequence adapter's sequence file representing the sequence file at the provided path. </returns>
        public static SequenceFile GetSequenceFileForInspection(this IEngine engine, string path)
        {
            // Returns null rather than throwing when no adapter has this key name or it is not a
            // SequenceAdapter, so callers must check the result.
            var adapter = engine.GetAdapterByKeyName("Sequence Adapter");
            if (!(adapter is SequenceAdapter sequenceAdapter))
            {
                return null;
            }

            return sequenceAdapter.GetSequenceFile(path);
        }

        /// <summary>
        /// Shuts down TestStand from within the engine hosting it correctly.
        /// Shutting TestStand down from within Engine.ShuttingDown() does not work.
        /// </summary>
        /// <param name="engine"> The TestStand engine to shut down (call already expected to be made from within the engine). </param>
        public static void TwoPassShutDown(this IEngine engine)
        {
            // The flag distinguishes the passes: false first, then true. Each call must be
            // followed by its own wait before the next one, or the second pass would start while
            // the first ShuttingDown event is still running.
            engine.ShutDown(false); // First pass: Add no code here that uses the context pointer, e.g., if (context != 0). The engine object might have already been destroyed.
            engine.WaitForShutDownCompleteMessage(); // Wait for the first ShuttingDown event to end.
            engine.ShutDown(true); // Second pass
            engine.WaitForShutDownCompleteMessage(); // Wait for the second ShuttingDown event to end.
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Acquires a TestStand license that allows editing sequence files.
        /// </summary>
        /// <param name="engine"> The TestStand engine for which to acquire the license. </param>
        private static void AcquireLicenseToEditSequenceFiles(this IEngine engine)
        {
        }

        /// <summary>
        /// Sets a list of station options to the desired settings.
        /// </summary>
        /// <param name="engine"> The TestStand engine the station options are set for. </param>
        private static void SetStationOptions(this IEngine engine)
        {
            // Never open the dlg. for updating application resources as it may cause some kind of slowdown/hang.
            engine.UIMessagePollingEnabled = true;

            // No need to save the station options outside the session.
            engine.PersistConfigFile = false;

            // TS analyzing messages will post messages requesting login. This wouldn't be a concern if the UI message polling was off, but this here
            // is chosen simply for completeness during development.
            engine.RequireUserLogin = false;

            // No need for privilege checking.
            engine.StationOptions.EnableUserPrivilegeChecking = false;

            // Enlarge the preload progress delay to keep TS from opening the dlg. from loading sequence files.
            engine.StationOptions.PreloadProgressDelay = -1;

            // Disable debug options. Inspection reporting is disabled since it causes a dialog about turning it on causing the engine to stall when a
            // password is set on this dialog. A different solution will be implemented in the future allowing exceptions to be caught that are normally logged
            // to the console instead.
            engine.StationOptions.DebugOptions = 0;

            // Disable step vetting and step completion reporting.
            engine.StationOptions.ExecutionMask &= ~0x00000004;

            // Continue on run-time errors. This will prevent TS from showing a message box in case an unhandled
            // error is encountered.
            engine.StationOptions.RTEOption = RTEOptions.RTEOption_Continue;
        }

        /// <summary>
        /// Disables sequence file locking and unlinking entirely.
        /// </summary>
        /// <param name="engine">The TestStand engine to control locking behavior for.</param>
        private static void DisableSequenceFileLocking(this IEngine engine)
        {
            engine.SetInternalOption(InternalOptions.Internal_UserOptions, 1234567890);
        }

        /// <summary>
        /// Disables source code control for workspaces.
        /// </summary>
        /// <param name="engine">The TestStand engine to have source code control disabled.</param>
        private static void DisableSourceCodeControlForWorkspaces(this IEngine engine)
        {
            engine.SetInternalOption(InternalOptions.InternalOption_SCCSupport, false);
        }

        /// <summary>
        /// Configures the LabVIEW development adapters to have the configured related to it being operated efficiently during a distribution process.
        /// </summary>
        /// <param name="engine"> The TestStand engine to configure the LabVIEW development adapters. </param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        /// <param name="configuredLabVIEWAdapterServer"> A value indicating whether the server of the engine's built-in LabVIEW adapter has been changed. </param>
        /// <param name="configureLabVIEWAdapterServerException"> Any exception that occurred while attempting to configure the server of the engine's built-in
        /// LabVIEW adapter. </param>
        private static void ConfigureLabVIEWAdapter(this IEngine engine, TimingDetailsContainer timingDetails, out bool configuredLabVIEWAdapterServer, out Exception configureLabVIEWAdapterServerException)
        {
            // This is a hard cast, unlike the sequence adapter lookup. A wrong adapter type throws
            // InvalidCastException here, and a missing adapter yields null, which then throws on
            // the next line.
            var labviewAdapter = (LabVIEWAdapter)engine.GetAdapterByKeyName("G Flexible VI Adapter");
            // Bitness is switched before the server is checked, so the server step reads an
            // adapter already matched to this process.
            labviewAdapter.SetLabVIEWDevelopmentEnvironmentBitnessIfNecessary(timingDetails);
            configuredLabVIEWAdapterServer = labviewAdapter.SetLabVIEWServerInfoIfNecessary(timingDetails, out configureLabVIEWAdapterServerException);
        }

        /// <summary>
        /// Loads the type palette files of the engine's active environment.
        /// </summary>
        /// <param name="engine"> The TestStand engine to load the type palette files for. </param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        private static void LoadTypePaletteFiles(this IEngine engine, TimingDetailsContainer timingDetails)
        {
            // timingDetails may be null; the work then runs untimed. Restart and Add bracket only
            // the palette load.
            timingDetails?.Restart();
            // Type conflicts are passed to the merge-names-and-suffix-modified-names handler
            // instead of stopping the load.
            engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TypeConflictHandlerMergeNamesAndSuffixModifiedNames, 0);
            timingDetails?.Add("Load type palette files: ");
        }

        /// <summary>
        /// Sets the LabVIEW development environment bitness of the labview adapter if necessary.
        /// </summary>
        /// <param name="labviewAdapter"> The LabVIEW adapter to change. </param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        private static void SetLabVIEWDevelopmentEnvironmentBitnessIfNecessary(this LabVIEWAdapter labviewAdapter, TimingDetailsContainer timingDetails)
        {
            // If the LabVIEW adapter bitness is pointed towards the other bitness, switch it to point towards the native one.
            bool processIs64Bit = Environment.Is64BitProcess;
            // The adapter is left alone when its bitness already matches the process. A timing
            // entry is written only when a change is actually made.
            if (processIs64Bit && (labviewAdapter.LabVIEWDevelopmentEnvironmentBitness == LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_OnX64Development))
            {
                return;
            }
            else if (!processIs64Bit && (labviewAdapter.LabVIEWDevelopmentEnvironmentBitness == LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_On32BitDevelopment))
            {
                return;
            }
            else
            {
                timingDetails?.Restart();

                // Example: a 32-bit process that finds the adapter set to x64 switches it to
                // 32-bit development, and a 64-bit process does the reverse.
                labviewAdapter.LabVIEWDevelopmentEnvironmentBitness = processIs64Bit ? LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_OnX64Development : LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_On32BitDevelopment;

                timingDetails?.Add("Set LabVIEW adapter development environment bitness: ");
            }
        }

        /// <summary>
        /// Sets the LabVIEW development system server to the labview adapter if necessary.
        /// Necessary means that the run-time engine or a server other than the development system is configured.
        /// </summary>
        /// <param name="labviewAdapter">The LabVIEW adapter to change.</param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        /// <param name="configureLabVIEWAdapterServerException"> Any exception that occurred while setting the server. </param>
        /// <returns> A value indicating whether the LabVIEW adapter's server has been changed. </returns>
        private static bool SetLabVIEWServerInfoIfNecessary(this LabVIEWAdapter labviewAdapter, TimingDetailsContainer timingDetails, out Exception configureLabVIEWAdapterServerException)
        {
            // Both the server type and the server name are read, because the decision below
            // depends on each of them separately.
            labviewAdapter.GetServerInfo(out LabVIEWServerTypes currentlyActiveServerType, out string currentlyActiveServer);

            // If the run-time engine or a server other than the development one is configured, configure the LabVIEW adapter to use the LabVIEW development server.
            const LabVIEWServerTypes runTimeEngineServerType = LabVIEWServerTypes.LabVIEWServerTypes_RunTimeEngine;
            const string developmentServer = "LabVIEW";
            // Either condition forces a change. The run-time engine type triggers it even when the
            // name is "LabVIEW", and any other name triggers it under any type. The comparison is
            // case-sensitive, so "labview" also counts as different. Only
            // LocalDevelopmentSystem-style types with exactly "LabVIEW" are left unchanged.
            if ((currentlyActiveServerType == runTimeEngineServerType) || (currentlyActiveServer != developmentServer))
            {
                SetLabVIEWServerInfo(labviewAdapter, LabVIEWServerTypes.LabVIEWServerTypes_LocalDevelopmentSystem, developmentServer, timingDetails, out configureLabVIEWAdapterServerException);
                // True means a change was attempted, not that it succeeded. Callers must also
                // check the exception out value.
                return true;
            }
            else
            {
                // Out parameters must be assigned on every path, so the no-change branch reports
                // no exception.
                configureLabVIEWAdapterServerException = null;
                return false;
            }
        }

        /// <summary>
        /// Sets the LabVIEW development system server to the labview adapter using the provided values.
        /// </summary>
        /// <param name="labviewAdapter">The LabVIEW adapter to change.</param>
        /// <param name="expectedServerType"> The new server type to be used. </param>
        /// <param name="expectedServerInfo"> The new server information to be used. </param>
        /// <param name="timingDetails"> A <see cref="TimingDetailsContainer"/> object to which to add step execution times (optional). </param>
        /// <param name="configureLabVIEWAdapterServerException"> Any exception that occurred while setting the server. </param>
        private static void SetLabVIEWServerInfo(this LabVIEWAdapter labviewAdapter, LabVIEWServerTypes expectedServerType, string expectedServerInfo, TimingDetailsContainer timingDetails, out Exception configureLabVIEWAdapterServerException)
        {
            // The timing covers the attempt whether or not it fails, because Add runs after the
            // try/catch.
            timingDetails?.Restart();

            try
            {
                labviewAdapter.SetServerInfo(expectedServerType, expectedServerInfo);
                configureLabVIEWAdapterServerException = null;
            }
            catch (Exception ex)
            {
                // Any exception is captured instead of rethrown, so engine configuration continues
                // and the caller decides how to react.
                configureLabVIEWAdapterServerException = ex;
            }

            timingDetails?.Add("Set LabVIEW adapter to use development system server: ");
        }

        /// <summary>
        /// Waits until the first encountered shut down completed message is acknowledged.
        /// </summary>
        /// <param name="engine"> The engine to wait for the message; </param>
        private static void WaitForShutDownCompleteMessage(this IEngine engine)
        {
            // Polls with no timeout and returns only once a ShutDownComplete message has been read
            // and acknowledged. If that message never arrives, the calling thread stays in this
            // loop.
            while (true)
            {
                if (!engine.IsUIMessageQueueEmpty)
                {
                    UIMessage uiMessage = engine.GetUIMessage();
                    if (uiMessage.Event == UIMessageCodes.UIMsg_ShutDownComplete)
                    {
                        uiMessage.Acknowledge();
                        return;
                    }

                    // Any other message is acknowledged too, so the engine can go on to post
                    // ShutDownComplete.
                    uiMessage.Acknowledge();
                }

                // A short pause between polls keeps the loop from spinning the CPU. It also runs
                // right after a non-matching message has been taken.
                Thread.Sleep(5);
            }
        }

        #endregion Private methods
    }
}
