/*
 * Holds the user-facing text of the TestStand plug-in: error messages and detail labels, log
 * labels for engine start-up timing, and the labels, buttons and prompts of the options dialog.
 * Entries with {n} placeholders are templates that callers fill with string.Format-style
 * arguments, so the number and order of placeholders must stay matched to the call sites. Labels
 * that end in a colon or in a colon and a space carry no placeholder; callers write the value
 * after them. Most entries are const, which the compiler copies into every caller, while the two
 * static readonly entries are read at run time.
 */
using NationalInstruments.PackageBuilder.ErrorCodes;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public static class TestStandPluginStrings
    {
        /// <summary>
        /// Format template: {0} receives the package that was specified for support VIs, so the
        /// message echoes the value that was rejected.
        /// </summary>
        public const string ErrorInvalidSupportVIDestinationPackage =
            "The package specified for support VIs is not valid. Package specified: {0}.";

        /// <summary>
        /// Has no placeholder, so it carries none of the detected step type names itself; those
        /// have to be written out next to this text.
        /// </summary>
        public const string CustomStepTypesAreNotFixed =
            "Detected the following custom TestStand step types. You must ensure the step type paths can still be resolved in the deployed machine by setting their destinations appropriately.";

        /// <summary>
        /// Plain labels with no placeholder or separator, so the caller adds its own spacing or
        /// punctuation before the version or path value.
        /// </summary>
        public const string TestStandVersion = "TestStand version";

        public const string TestStandPath = "TestStand path";

        public const string LabVIEWVersion = "LabVIEW version";

        public const string InitializingTestStandEngine = "Initializing TestStand engine...";

        /// <summary>
        /// This label and the timing labels below it, up to the type-palette entry, end in a colon
        /// and a space so that an elapsed time can follow directly, for example the label followed
        /// by a formatted duration.
        /// </summary>
        public const string TestStandEngineInitElapsedTime = "TestStand engine initialization total time: ";

        public const string CreateTestStandEngineTime = "Create engine: ";

        public const string SetLabVIEWAdapterDevEnvBitnessTime = "Set LabVIEW adapter development environment bitness: ";

        public const string SetLabVIEWAdapterToUseDevSystemTime = "Set LabVIEW adapter to use development system server: ";

        /// <summary>
        /// Advisory text with no placeholder; it suggests switching the adapter to the development
        /// system server to shorten initialization.
        /// </summary>
        public const string ConfiguredLabVIEWAdapterServer =
            "The LabVIEW adapter in TestStand is not configured to use the LabVIEW development system server. Consider changing it to use the development system server in order to improve initialization time.";

        /// <summary>
        /// States the result of the failed adapter configuration: TestStand files with LabVIEW
        /// dependencies cannot be deployed afterwards.
        /// </summary>
        public const string UnableToConfigureLabVIEWAdapterServer =
            "During the TestStand Engine initialization, the LabVIEW Adapter could not be configured to use the LabVIEW development system server. You will not be able to deploy any TestStand files that have LabVIEW dependencies.";

        public const string LoadTypePaletteFilesTime = "Load type palette files: ";

        public const string InitializingLabVIEWDistributionInterface = "Initializing LabVIEW distribution interface...";

        public const string LabVIEWDistributionInterfaceInitElapsedTime =
            "LabVIEW distribution interface initialization time: ";

        /// <summary>
        /// {0} takes the active version text; it is worded as a detail line rather than a full
        /// sentence.
        /// </summary>
        public const string ActiveTestStandVersionErrorDetail = "Current active version: {0}";

        public const string TestStandProjectNotSupportedAsTopLevel =
            "TestStand Projects cannot be added as a top-level input item; add the TestStand Workspace instead.";

        public const string NIApplicationsUsed = "NI applications state:";

        public const string DistributionOptionsDialogPropertyText = "TestStand Options";

        public const string IncludeAllFilesInLabVIEWProjectPropertyText = "Include all files in LabVIEW project";

        public const string FilePathMustBeRooted = "The file path must be rooted.";

        public const string SubdirectoryPathMustBeRelative = "The subdirectory path must be relative.";

        public const string ErrorOpeningSequenceFileToEdit = "Error opening sequence file to edit: {0}";

        public const string ErrorMustSpecifyEnvironmentFile =
            "Must specify an environment file.";

        /// <summary>
        /// Two placeholders: {0} is the environment file path, shown in escaped double quotes, and
        /// {1} is the detail text, set off by a blank line from the two newline characters.
        /// </summary>
        public const string ErrorInvalidEnvironmentFile =
            "The environment file \"{0}\" is invalid.\n\n{1}";

        /// <summary>
        /// {0} names the entry read from the environment file and {1} is its value, shown in
        /// escaped double quotes.
        /// </summary>
        public const string ErrorInvalidEnvironmentFilePathNotRelative =
            "The value for {0} in the environment file is \"{1}\". Package Builder requires it to be a relative path.";

        /// <summary>
        /// {0} receives the underlying detail text of the failure.
        /// </summary>
        public const string ErrorInvalidEnvironmentUnexpectedError =
            "The file cannot be loaded. Additional details: {0}";

        public const string ErrorInvalidEnvironmentFileNotFound =
            "The specified file \"{0}\" does not exist.";

        public const string ErrorMustUseEnvironmentForDiscoveryOrStaging =
            "If the option to use environments is selected, then you must select whether the environment will be used for discovery, staging, or both.";

        public const string ErrorPasswordsDoNotMatch =
            "The passwords do not match";

        public const string ErrorInvalidSupportVIPath =
            "Invalid support VI destination path";

        /// <summary>
        /// {0} receives the reason the subdirectory was rejected, placed after the fixed first
        /// sentence.
        /// </summary>
        public const string ErrorInvalidEnvironmentForStagingDestinationSubdirectory =
            "Invalid destination subdirectory. {0}";

        /// <summary>
        /// static readonly rather than const because it is built by string interpolation from
        /// TestStandConstants.TsEnvironmentExtension; the part before the pipe is the description
        /// and the part after it the wildcard pattern, the layout used by Windows file dialog
        /// filters.
        /// </summary>
        public static readonly string TestStandEnvironmentsFileFilter = $"NI Package Files|*{TestStandConstants.TsEnvironmentExtension}";

        /// <summary>
        /// The labels from here to the Python environment entry carry no placeholder and end in a
        /// colon, or in a colon and a space for the additional-details label; each one prefixes one
        /// field of an error report, such as the sequence file, step ID, step name or missing path.
        /// </summary>
        public const string ErrorSequenceFile = "Sequence file:";

        public const string ErrorSequence = "Sequence:";

        public const string ErrorStep = "File not found in step:";

        public const string ErrorStepId = "Step ID:";

        public const string ErrorStepName = "Step Name:";

        public const string MissingFileRelativePath = "Missing File Path:";

        public const string ErrorDependencySourcePath = "Dependency source path:";

        public const string ErrorReportedFromTestStandEngine =
            "Error reported from the TestStand engine:";

        public const string ErrorExpressionEvaluated = "Expression evaluated:";

        /// <summary>
        /// {0} is the rejected path, shown in escaped double quotes; the second sentence limits the
        /// case to files placed in LLBs.
        /// </summary>
        public const string ErrorInvalidCharactersInPath =
            "Invalid characters in path: \"{0}\". Files with illegal characters in LLBs are not supported.";

        public const string ErrorWorkspaceFile = "Workspace file:";

        public const string ErrorWorkspaceDependency = "Workspace dependency:";

        public const string ErrorAdditionalDetails = "Additional details: ";

        public const string ErrorPythonEnvironment = "Python Virtual Environment:";

        public const string UnableToLoadTestStandEngine =
            "Unable to load TestStand engine. Make sure a supported version of TestStand is installed and the bitness matches that of Package Builder.";

        /// <summary>
        /// Three placeholders: {0} is the minimum supported version, and {1} and {2} are slots
        /// appended after it, each separated by a single space.
        /// </summary>
        public const string UnableToLoadTestStandMinimumRequiredVersion =
            "The minimum supported version of TestStand is {0}. {1} {2}";

        /// <summary>
        /// Package name templates in which {0} takes a version; the architecture suffixes below are
        /// separate strings, already in parentheses, for the caller to add.
        /// </summary>
        public const string TestStandSupportPackageName = "NI Package Builder Support for TestStand {0}";

        public const string TestStandPackageName = "TestStand {0}";

        public const string TestStandToolsPackageName = "TestStand Tools {0}";

        public const string PackageNameArchitecture32 = "(32-bit)";

        public const string PackageNameArchitecture64 = "(64-bit)";

        /// <summary>
        /// {0} receives the active version; this line and the two after it read as sentences that
        /// can follow the minimum-version message.
        /// </summary>
        public const string VersionOfTestStandFound = "The active version found was {0}.";

        public const string MinimumRequiredVersionWasNotFound = "The minimum supported version was not found.";

        public const string RunVersionSelectorAndRelaunch =
            "If a supported version of TestStand is installed but not active, use the TestStand Version Selector to activate it and relaunch Package Builder.";

        public const string ErrorNoTestStandEngine = "The TestStand engine is not available.";

        public const string ErrorFileNotFoundInDistribution = "File not found in package: {0}";

        /// <summary>
        /// Two placeholders, each wrapped in escaped double quotes: {0} is the dependent item and
        /// {1} is the item it depends on.
        /// </summary>
        public const string UnableToUpdateCodeModulePathInSequenceFileAcrossTrdsDetails = "\"{0}\" depends on \"{1}\"";

        /// <summary>
        /// static readonly with a plain literal value, so unlike the const entries it is read at
        /// run time instead of being copied into callers at compile time.
        /// </summary>
        public static readonly string UpdatedArchitectureCausedChangeEnvironmentTrd = "Environment destination target root directory";

        /// <summary>
        /// Labels for the options dialog follow, from the two tab headers through the environment
        /// settings and the packed project library settings.
        /// </summary>
        public const string OptionsDlgTabHeaderLabVIEWVI = "LabVIEW VI Options";

        public const string OptionsDlgTabHeaderAdvanced = "Advanced Options";

        public const string OptionsDlgRemoveBlockDiagrams = "Remove block diagrams";

        public const string OptionsDlgCheckForBrokenVis = "Check for broken VIs";

        public const string OptionsDlgApplyNewPassword = "Apply new password";

        public const string OptionsDlgPassword = "Password";

        public const string OptionsDlgVerifyPassword = "Verify password";

        public const string OptionsDlgSupportVIDestination = "Support VIs destination";

        public const string OptionsDlgExclusions = "Exclusions";

        public const string OptionsDlgSupportVITargetPackage = "Package";

        public const string OptionsDlgSupportVIRelativePath = "Relative path";

        public const string OptionsDlgPlaceFilesInLlb = "Place files in a VI library (.LLB)";

        public const string OptionsDlgSupportVILibraryBaseName = "VI library base name";

        public const string OptionsDlgExcludeFilesFromVILib = "Exclude files from vi.lib";

        public const string OptionsDlgExcludeFilesFromUserLib = "Exclude files from user.lib";

        public const string OptionsDlgExcludeFilesFromInstrLib = "Exclude files from instr.lib";

        public const string OptionsDlgRemoveUnusedMembersOfProjectLibraries =
            "Remove unused members of project libraries";

        public const string OptionsDlgModifyProjectLibraryFile =
            "Modify project library file after removing unused members";

        public const string OptionsDlgRemoveUnusedPolymorphicVIInstances =
            "Remove unused polymorphic VI instances";

        public const string OptionsDlgNoPackagesInSolution =
            "No packages in solution";
  
        public const string OptionsDlgUseTestStandEnvironmentFile = "Use TestStand environment file";

        public const string OptionsDlgEnvironmentFile = "Environment file";

        public const string OptionsDlgUseEnvironmentForDiscovery = "Use environment for discovery";

        public const string OptionsDlgUseEnvironmentForStaging = "Use environment for staging";

        public const string OptionsDlgEnvironmentTargetRootDirectory = "Destination target root directory";

        public const string OptionsDlgEnvironmentSubDirectory = "Destination subdirectory";

        public const string OptionsDlgEnvironmentTargetPackage = "Destination package";

        public const string OptionsDlgGenPpl = "Generate packed project libraries for VIs in LabVIEW projects";

        public const string OptionsDlgGenPplEnableDebugging = "Enable debugging";

        public const string OptionsDlgGenPplCopyFilesFromLibsBeforeBuild = "Copy files from vi.lib, user.lib, and instr.lib before build";

        public const string OptionsDlgRebuildOverridePpls =
            "Rebuild packed project libraries specified in Override Module Settings dialog";

        public const string OptionsDlgOk = "_OK";

        public const string OptionsDlgCancel = "_Cancel";

        /// <summary>
        /// Worded as a yes/no question, to be shown with the caption on the next entry.
        /// </summary>
        public const string OptionsDlgEnvironmentChangedSaveAndReloadMessageText =
            "The solution file must be reloaded for the environment changes to take affect. Would you like to save and reload the solution?";

        public const string OptionsDlgEnvironmentChangedSaveAndReloadMessageCaption = "Save and Reload";

        /// <summary>
        /// {0} receives the error detail after a blank line; the reload variant below has the same
        /// shape, and the two titles after it go with these messages.
        /// </summary>
        public const string OptionsDlgEnvironmentSolutionSaveAndReloadSaveErrorMessage =
            "An error occurred while saving the solution and the settings could not be applied.\n\n{0}";

        public const string OptionsDlgEnvironmentSolutionSaveAndReloadLoadErrorMessage =
            "An error occurred while reloading the solution and the settings could not be applied.\n\n{0}";

        public const string OptionsDlgEnvironmentSolutionLoadErrorTitle =
            "Solution Load Failure";

        public const string OptionsDlgEnvironmentSolutionSaveErrorTitle =
            "Solution Save Failure";

        /// <summary>
        /// The only entry in this class marked with ErrorStringLiteral.
        /// </summary>
        [ErrorStringLiteral]
        public const string ErrorCodeModulePathNotSpecified =
            "The code module path was not specified.";

        /// <summary>
        /// {0} is the missing item and {1} the step name, each in single quotes.
        /// </summary>
        public const string MissingFileInStepKey = "'{0}' Missing in Step '{1}'";

    }
}
