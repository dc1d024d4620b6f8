// Stand-in for the host program's message catalog (NationalInstruments.PackageBuilder.Engine): the entries
// the plug-in logs or reports, each with an error code and a message whose {n} placeholders take the
// arguments the callers pass.
namespace NationalInstruments.PackageBuilder.Engine
{
    public sealed class MessageMetadata
    {
        private MessageMetadata(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }

        public static readonly MessageMetadata CannotExportModuleInTeststandSequenceFile = new MessageMetadata(-16101,
            "Code modules could not be exported from TestStand sequence files.");
        public static readonly MessageMetadata CannotFindTeststandEnvironmentPackage = new MessageMetadata(-16102,
            "The package {0} chosen for the TestStand environment file was not found. The first package is used instead.");
        public static readonly MessageMetadata CannotFindTeststandEnvironmentRootDirectory = new MessageMetadata(-16103,
            "The target root directory {0} chosen for the TestStand environment file was not found. The first target root directory is used instead.");
        public static readonly MessageMetadata CannotRebuildPackedProjectLibraryDefinedInTeststandOverrideModuleDialog = new MessageMetadata(-16104,
            "The packed project library {0} set in the TestStand override module settings could not be rebuilt.");
        public static readonly MessageMetadata CannotSetFileLastWriteTime = new MessageMetadata(-16105,
            "The last write time of {0} could not be set.");
        public static readonly MessageMetadata CodeModulePathsNotUpdatedWarning = new MessageMetadata(-16106,
            "Code module paths were not updated because the files are staged under another target root directory than the sequence file.");
        public static readonly MessageMetadata CouldNotDiscoverDependencies = new MessageMetadata(-16107,
            "Could not discover the dependencies of {0}.");
        public static readonly MessageMetadata CouldNotLoadATeststandSequenceFile = new MessageMetadata(-16108,
            "A TestStand sequence file could not be loaded.");
        public static readonly MessageMetadata DependentFileNotFoundWhileDiscoveringDependencies = new MessageMetadata(-16109,
            "The dependency {0} was not found.");
        public static readonly MessageMetadata DistributionItemInNIDirectory = new MessageMetadata(-16110,
            "Files are installed into protected directories.");
        public static readonly MessageMetadata FileNotFound = new MessageMetadata(-16111,
            "The file {0} was not found.");
        public static readonly MessageMetadata FileNotFoundWhileUpdatingTeststandSequenceDependencyPaths = new MessageMetadata(-16112,
            "Dependencies were not found while the code module paths of TestStand sequence files were updated.");
        public static readonly MessageMetadata InvalidBuildSpecificationInTeststandModuleOverrideSettings = new MessageMetadata(-16113,
            "The build specification {0} of the LabVIEW project {1} set in the TestStand override module settings is not valid.");
        public static readonly MessageMetadata NestedTeststandWorkspacesNotSupported = new MessageMetadata(-16114,
            "Nested TestStand workspaces are not supported.");
        public static readonly MessageMetadata PackedProjectLibrariesDefinedInTeststandOverrideModuleDialogMustExistOnDisk = new MessageMetadata(-16115,
            "Packed project libraries set in the TestStand override module settings must exist on disk.");
        public static readonly MessageMetadata PythonVirtualDirectoriesAreSpecifiedInTeststandSteps = new MessageMetadata(-16116,
            "TestStand steps use these Python virtual environments; they must exist on the target computer.");
        public static readonly MessageMetadata RequiredPythonInterpreterVersionsDetectedInTeststandSteps = new MessageMetadata(-16117,
            "TestStand steps need these Python interpreter versions on the target computer.");
        public static readonly MessageMetadata SettingsUpdatedFromPackageArchitectureChange = new MessageMetadata(-16118,
            "{0} changed from {1} to {2} to match the package architecture.");
        public static readonly MessageMetadata TeststandCannotUpdateStepSpecifiedByVariableExpression = new MessageMetadata(-16119,
            "A TestStand step whose code module is given by a variable expression cannot be updated.");
        public static readonly MessageMetadata TeststandDependencyNotIncluded = new MessageMetadata(-16120,
            "Dependencies of TestStand sequence files are not included in the packages.");
        public static readonly MessageMetadata TeststandFixLinksFailed = new MessageMetadata(-16121,
            "The links of a TestStand sequence file could not be fixed.");
        public static readonly MessageMetadata TeststandIncludeAllFilesInLabVIEWProjectFailed = new MessageMetadata(-16122,
            "Not all files of the LabVIEW project {0} could be included.");
        public static readonly MessageMetadata TeststandInvalidArchitectureCombination = new MessageMetadata(-16123,
            "Packages of different architectures install files into TestStand target root directories.");
        public static readonly MessageMetadata TeststandProjectDependenciesNotFound = new MessageMetadata(-16124,
            "The dependencies of the TestStand project file {0} are not discovered; only the file itself is included.");
        public static readonly MessageMetadata TeststandPropertyNodeStepDeployedWithoutALabVIEWProject = new MessageMetadata(-16125,
            "A TestStand step that calls a LabVIEW property node is deployed without a LabVIEW project.");
        public static readonly MessageMetadata TeststandSequenceFileReleaseFailed = new MessageMetadata(-16126,
            "A TestStand sequence file could not be released.");
        public static readonly MessageMetadata TeststandSequenceFileSaveFailed = new MessageMetadata(-16127,
            "A TestStand sequence file could not be saved.");
        public static readonly MessageMetadata TeststandStepReferencesFilesByExpression = new MessageMetadata(-16128,
            "A TestStand step refers to files through an expression.");
        public static readonly MessageMetadata UnableToLoadLabVIEW = new MessageMetadata(-16129,
            "Unable to load LabVIEW.");
        public static readonly MessageMetadata UnableToUpdateCodeModulePathInSequenceFile = new MessageMetadata(-16130,
            "Code module paths in a TestStand sequence file could not be updated.");
    }
}
