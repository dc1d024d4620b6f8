using System.ComponentModel;
using System.Runtime.CompilerServices;
using AutoMapper;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// A TestStand plugin's set of user options. Accommodates LabVIEW support files.
    /// </summary>
    public sealed class TestStandUserOptions : INotifyPropertyChanged
    {
        #region Private members

        private bool _removeBlockDiagrams, _checkForBrokenVIs;

        private bool _applyNewPassword;
        private string _newPassword;

        private string _supportVIsRelativePath;

        private bool _putSupportVIsInLlb;
        private string _supportVILibraryBaseName;

        private bool _excludeFilesFromVILib;
        private bool _excludeFilesFromUserLib;
        private bool _excludeFilesFromInstrLib;

        private bool _removeUnusedMembersOfProjectLibraries;
        private bool _modifyProjectLibraryAfterRemovingUnusedMembers;

        private bool _removeUnusedPolymorphicViInstances;

        /// <summary>
        /// Starts empty rather than null. The setter calls TrimStart on the value, so assigning
        /// null throws NullReferenceException and the field never becomes null through the
        /// property.
        /// </summary>
        private string _environmentTargetRootSubdirectory = string.Empty;

        private bool _useEnvironmentFile;
        private string _environmentFilePath;
        private ITargetRootDirectory _environmentTargetRootDirectory;
        private bool _useEnvironmentForStaging;
        private bool _useEnvironmentForDiscovery;

        private string _labviewFilesTargetDistributionName;
        private string _environmentTargetDistributionName;

        private bool _genPplForVIsInLVProjects, _genPplEnableDebugging, _genPplCopyFilesFromLibsBeforeBuild, _rebuildOverridePpls;

        #endregion Private members

        /// <summary>
        /// Initializes a new instance of the <see cref="TestStandUserOptions"/> class.
        /// </summary>
        public TestStandUserOptions()
        {
        }

        #region Public properties

        /// <summary>
        /// A value indicating whether block diagrams should be removed during source file inspection.
        /// </summary>
        public bool RemoveBlockDiagrams
        {
            get => _removeBlockDiagrams;
            set
            {
                // Like every setter in this class, this raises PropertyChanged even when the new
                // value equals the old one, so bindings see a notification on each assignment.
                _removeBlockDiagrams = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether a block diagram's contents should be checked for broken items during source file inspection.
        /// </summary>
        public bool CheckForBrokenVIs
        {
            get => _checkForBrokenVIs;
            set
            {
                _checkForBrokenVIs = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether a new password is to be applied to the VIs being distributed.
        /// </summary>
        public bool ApplyNewPassword
        {
            get => _applyNewPassword;
            set
            {
                _applyNewPassword = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The VI password to apply if <see cref="ApplyNewPassword"/> is <see langword="true"/>.
        /// </summary>
        public string NewPassword
        {
            get => _newPassword;
            set
            {
                _newPassword = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The relative path under which support VIs will be placed and that is expliciclty put into the code of all the VIs being distributed.
        /// </summary>
        public string SupportVIsRelativePath
        {
            get => _supportVIsRelativePath;
            set
            {
                _supportVIsRelativePath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether support VIs are to be put into an LLB file.
        /// </summary>
        public bool PutSupportVIsInLlb
        {
            get => _putSupportVIsInLlb;
            set
            {
                _putSupportVIsInLlb = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The unmodified base name of an LLB file to generate that holds support VIs.
        /// </summary>
        public string SupportVILibraryBaseName
        {
            get => _supportVILibraryBaseName;
            set
            {
                _supportVILibraryBaseName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether files that implement VIs that are part of LabVIEW's VI library are to be excluded from the relevant distribution sets.
        /// </summary>
        public bool ExcludeFilesFromVILib
        {
            get => _excludeFilesFromVILib;
            set
            {
                _excludeFilesFromVILib = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether files that implement VIs or DLLs that are part of LabVIEW's user library are to be excluded from the relevant distribution sets.
        /// </summary>
        public bool ExcludeFilesFromUserLib
        {
            get => _excludeFilesFromUserLib;
            set
            {
                _excludeFilesFromUserLib = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether files that implement VIs that are part of LabVIEW's instrument library are to be excluded from the relevant distribution sets.
        /// </summary>
        public bool ExcludeFilesFromInstrLib
        {
            get => _excludeFilesFromInstrLib;
            set
            {
                _excludeFilesFromInstrLib = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether unused members of project libraries being distributed should be removed.
        /// </summary>
        public bool RemoveUnusedMembersOfProjectLibraries
        {
            get => _removeUnusedMembersOfProjectLibraries;
            set
            {
                _removeUnusedMembersOfProjectLibraries = value;
                OnPropertyChanged();
                // Turning this off also clears the dependent option, which raises a second
                // notification. Turning it on leaves the dependent option as it was.
                if (!_removeUnusedMembersOfProjectLibraries)
                {
                    // The dependent value is set through the property rather than the field, so
                    // listeners are told about that change too.
                    ModifyProjectLibraryAfterRemovingUnusedMembers = false;
                }
            }
        }

        /// <summary>
        /// A value indicating whether project libraries being distributed should be modified after unused members have been removed.
        /// </summary>
        public bool ModifyProjectLibraryAfterRemovingUnusedMembers
        {
            get => _modifyProjectLibraryAfterRemovingUnusedMembers;
            set
            {
                _modifyProjectLibraryAfterRemovingUnusedMembers = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether unused polymorphic VI instances being distributed should be removed.
        /// </summary>
        public bool RemoveUnusedPolymorphicViInstances
        {
            get => _removeUnusedPolymorphicViInstances;
            set
            {
                _removeUnusedPolymorphicViInstances = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether target root path distribution set references are to be resolved using the source distribution's active TestStand environment.
        /// </summary>
        public bool UseEnvironmentFile
        {
            get => _useEnvironmentFile;
            set
            {
                // Changing this flag leaves the environment-related options below untouched. Their
                // values are kept while they are ignored.
                _useEnvironmentFile = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The path to the environment file to use. Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="true"/>.
        /// </summary>
        public string EnvironmentFilePath
        {
            get => _environmentFilePath;
            set
            {
                _environmentFilePath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The target root directory to use as a base path with respect to which files will be staged. Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="true"/>
        /// and <see cref="UseEnvironmentForStaging"/> is <see langword="false"/>.
        /// </summary>
        public ITargetRootDirectory EnvironmentTargetRootDirectory
        {
            get => _environmentTargetRootDirectory;
            set
            {
                _environmentTargetRootDirectory = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The target root subdirectory to use as a base path with respect to which files will be staged. Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="true"/>,
        /// <see cref="UseEnvironmentForStaging"/> is <see langword="false"/>, and <see cref="EnvironmentTargetRootDirectory"/> is <see langword="null"/>.
        /// </summary>
        public string EnvironmentTargetRootSubdirectory
        {
            get => _environmentTargetRootSubdirectory;
            set
            {
                // Leading NiLongPath separator characters, main or alternate and repeated ones
                // included, are stripped, while trailing ones are kept. Example: sep sep "a" sep
                // "b" becomes "a" sep "b".
                _environmentTargetRootSubdirectory = value.TrimStart(NiLongPath.DirectorySeparatorChar, NiLongPath.AltDirectorySeparatorChar);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether files are to be staged with respect to the source distribution's active TestStand environment. Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="true"/>.
        /// </summary>
        public bool UseEnvironmentForStaging
        {
            get => _useEnvironmentForStaging;
            set
            {
                _useEnvironmentForStaging = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether the original files that files being distributed depend upon are to be discovered with respect to the source distribution's active TestStand environment. Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="true"/>.
        /// </summary>
        public bool UseEnvironmentForDiscovery
        {
            get => _useEnvironmentForDiscovery;
            set
            {
                _useEnvironmentForDiscovery = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating to which distribution set package editor will add files not covered by more specific rules.
        /// Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="false"/>.
        /// </summary>
        public string LabVIEWFilesTargetDistributionName
        {
            get => _labviewFilesTargetDistributionName;
            set
            {
                _labviewFilesTargetDistributionName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating to which distribution set package editor will add files related to TestStand's activ environment.
        /// Only meaningful if <see cref="UseEnvironmentFile"/> is <see langword="false"/>.
        /// </summary>
        public string EnvironmentTargetDistributionName
        {
            get => _environmentTargetDistributionName;
            set
            {
                _environmentTargetDistributionName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether PPLs are to be generated for LabVIEW project VIs.
        /// </summary>
        public bool GenPplForVIsInLVProjects
        {
            get => _genPplForVIsInLVProjects;
            set
            {
                _genPplForVIsInLVProjects = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether debugging is to be enabled in generated PPLs.
        /// </summary>
        public bool GenPplEnableDebugging
        {
            get => _genPplEnableDebugging;
            set
            {
                _genPplEnableDebugging = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether dependent files on disk built by other LabVIEW destinations are to be copied into the working directory that is the source of the
        /// distribution process.
        /// </summary>
        public bool GenPplCopyFilesFromLibsBeforeBuild
        {
            get => _genPplCopyFilesFromLibsBeforeBuild;
            set
            {
                _genPplCopyFilesFromLibsBeforeBuild = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value indicating whether PPLs override VIs already provided via setting file paths explicitly are to be rebuilt.
        /// </summary>
        public bool RebuildOverridePpls
        {
            get => _rebuildOverridePpls;
            set
            {
                _rebuildOverridePpls = value;
                OnPropertyChanged();
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Clones the instance.
        /// </summary>
        /// <returns> A property-wise clone of the instance. </returns>
        public TestStandUserOptions Clone()
        {
            // A new mapper configuration is built on every call. The clone starts with no
            // PropertyChanged subscribers, because handlers attached to this instance are not
            // carried over.
            var cloner = new MapperConfiguration(cfg => cfg.CreateMap<TestStandUserOptions, TestStandUserOptions>()).CreateMapper();
            return cloner.Map<TestStandUserOptions>(this);
        }

        #endregion Public methods

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters pass no argument.
        /// Called from any other member, it would report that member's name instead.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the null-conditional call does nothing, so a setter then only
            // stores its value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
