/*
 * Dialog that edits a TestStandUserOptions object in place. The constructor fills in default
 * values and builds a collection view of the non-TestStand target root directories. That view is
 * filtered by the architecture of the package chosen as the environment target distribution. Each
 * change of EnvironmentTargetDistributionName refilters the view and carries the selected root
 * over to its architecture counterpart. On OK, the validators run in a fixed order, and each can
 * normalize fields of Options or show a message box and stop. If the environment-discovery
 * settings differ from the previous values, the user must also accept a save and reload before the
 * dialog closes.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;
using Microsoft.Win32;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public partial class UserOptionsDialog : Window
    {
        /// <summary>
        /// Settings from before the dialog opened; only HaveEnvironmentDiscoveryOptionsChanged
        /// reads them, to decide whether a reload is needed.
        /// </summary>
        private readonly TestStandUserOptions _previousValues;
        private readonly IFileSystemAccessor _fileSystemAccessor;
        private readonly IDistributionGroup _distributionGroup;
        /// <summary>
        /// Last package looked up by name; GetEnvironmentTargetPackage reuses it while its name
        /// still matches the target distribution name, ignoring case.
        /// </summary>
        private IPackage _currentPackageCache;
        /// <summary>
        /// A single filter instance shared with the collection view, so changing its Architecture
        /// and calling Refresh re-filters the list.
        /// </summary>
        private readonly ITargetRootsFilter _targetRootsFilter;
        private readonly IArchitectureSwapper _architectureSwapper;

        public UserOptionsDialog(TestStandUserOptions initialValues, TestStandUserOptions previousValues, ITargetRootDirectoryMapper targetRootDirectoryMapper, IFileSystemAccessor fileSystemAccessor, IDistributionGroup distributionGroup, IArchitectureSwapper architectureSwapper)
        {
            TargetRootDirectoryMapper = targetRootDirectoryMapper;
            _fileSystemAccessor = fileSystemAccessor;
            _distributionGroup = distributionGroup;
            _architectureSwapper = architectureSwapper;
            // Needs TargetRootDirectoryMapper set just above, and must run before
            // GetDefaultOptionValues, which picks the first entry as the default root.
            AllTargetRootDirectories = GetTargetRootDirectories();
            DistributionNames = GetDistributionNames(distributionGroup);

            _previousValues = previousValues;
            // Returns the same object it was given, so the caller's initialValues instance is what
            // the dialog edits.
            Options = GetDefaultOptionValues(initialValues);

            // Runs after Options is set because the lookup reads
            // Options.EnvironmentTargetDistributionName; a missing group or unmatched name falls
            // back to windows_x64.
            var architecture = GetEnvironmentTargetPackage()?.Architecture ?? "windows_x64";
            _targetRootsFilter = new TargetRootsFilter(architecture);
            TargetRootDirectoriesForPackage = CreateCollectionView(AllTargetRootDirectories, _targetRootsFilter);
            
            // PropertyChangedEventManager subscribes weakly and raises the handler only for this
            // one property name.
            PropertyChangedEventManager.AddHandler(Options, UpdateTargetRootDirectoriesOnTargetDistributionChanged, nameof(Options.EnvironmentTargetDistributionName));

            // Password and VerifyPassword are created by InitializeComponent, so they can only be
            // filled after it.
            this.InitializeComponent();

            Owner = Application.Current.MainWindow;

            // Both boxes start with the stored password, so an untouched pair passes the match
            // check in ValidatePassword.
            Password.Password = Options.NewPassword;
            VerifyPassword.Password = Options.NewPassword;
        }

        private ITargetRootDirectoryMapper TargetRootDirectoryMapper { get; }
        private IEnumerable<TargetRootDirectory> AllTargetRootDirectories { get; }
        public ICollectionView TargetRootDirectoriesForPackage { get; }
        public IEnumerable<string> DistributionNames { get; }
        public bool HasDistributions => DistributionNames.Any();
        public TestStandUserOptions Options { get; }
        /// <summary>
        /// True only when the user accepted the save-and-reload prompt on OK.
        /// </summary>
        public bool RequiresSaveAndReload { get; private set; }

        private IEnumerable<string> GetDistributionNames(IDistributionGroup distributionGroup)
        {
            // A null group gives an empty sequence, which makes HasDistributions false and leaves
            // distribution names without defaults.
            return distributionGroup?.Distributions.Select(d => d.Name) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// The exact type comparison keeps instances of types derived from
        /// TestStandTargetRootDirectory in the list.
        /// </summary>
        private IEnumerable<TargetRootDirectory> GetTargetRootDirectories()
        {
            // Excludes TestStandTargetRootDirectory
            return TargetRootDirectoryMapper.RootDirectories.Where(trd => trd.GetType() != typeof(TestStandTargetRootDirectory));
        }

        private TestStandUserOptions GetDefaultOptionValues(TestStandUserOptions values)
        {
            if (values.EnvironmentTargetRootDirectory == null)
            {
                // First throws if no root directories remain after the exclusion.
                values.EnvironmentTargetRootDirectory = AllTargetRootDirectories.First();
            }

            // Each name is defaulted only when it is empty and a distribution exists; with
            // distributions A and B, both empty names become A.
            var firstDistributionName = DistributionNames.FirstOrDefault();
            if (string.IsNullOrEmpty(values.LabVIEWFilesTargetDistributionName) && firstDistributionName != null)
            {
                values.LabVIEWFilesTargetDistributionName = firstDistributionName;
            }

            if (string.IsNullOrEmpty(values.EnvironmentTargetDistributionName) && firstDistributionName != null)
            {
                values.EnvironmentTargetDistributionName = firstDistributionName;
            }

            return values;
        }

        /// <summary>
        /// When validation fails or the reload prompt is declined, DialogResult stays unset and the
        /// dialog remains open.
        /// </summary>
        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateDialogValues())
            {
                if (HaveEnvironmentDiscoveryOptionsChanged())
                {
                    if (PromptToSaveAndReloadForEnvironmentChanges())
                    {
                        // Assigning DialogResult closes the dialog; both values become true
                        // together.
                        DialogResult = RequiresSaveAndReload = true;
                    }
                }
                else
                {
                    DialogResult = true;
                }
            }
        }

        private bool ValidateDialogValues()
        {
            // Short-circuit evaluation stops at the first failing validator, so at most one
            // message appears and later normalizations are skipped.
            if (!ValidatePassword() || !ValidateEnvironmentFile() || !ValidateSupportVIDestination() || !ValidateEnvironmentStagingDestinationSubdirectory())
            {
                return false;
            }

            return true;
        }

        private bool ValidateSupportVIDestination()
        {
            var valid = true;
            // Normalized in place before checking: whitespace trimmed, separators normalized,
            // leading separators removed, so a leading separator alone does not fail the rooted
            // test.
            Options.SupportVIsRelativePath = Options.SupportVIsRelativePath.Trim().NormalizePathSeparators().TrimStart(NiLongPath.DirectorySeparatorChar);

            // ValidateWindowsPath returns error text, with null or empty meaning the path is
            // acceptable.
            if (!string.IsNullOrEmpty(Validators.ValidateWindowsPath(Options.SupportVIsRelativePath)) || NiLongPath.IsPathRooted(Options.SupportVIsRelativePath))
            {
                valid = false;
            }

            if (valid && Options.PutSupportVIsInLlb)
            {
                var llbFilename = Options.SupportVILibraryBaseName;
                // The suffix test ignores case, so "Support.LLB" is not extended to
                // "Support.LLB.llb".
                if (!llbFilename.EndsWith(".llb", System.StringComparison.OrdinalIgnoreCase))
                {
                    llbFilename += ".llb";
                }

                // Only the name with its extension is checked; on success the last four characters
                // are removed, e.g. "Support" becomes "Support.llb", which is stored back as
                // "Support".
                if (string.IsNullOrEmpty(Validators.ValidateWindowsPath(llbFilename)))
                {
                    // store back w/o extension
                    Options.SupportVILibraryBaseName = llbFilename.Remove(llbFilename.Length - ".llb".Length);
                }
                else
                {
                    valid = false;
                }
            }

            // One generic message covers both a bad relative path and a bad library name.
            if (!valid)
            {
                MessageBox.Show("Invalid support VI destination path");
            }

            return valid;
        }

        private bool ValidateEnvironmentStagingDestinationSubdirectory()
        {
            // The subdirectory is checked and normalized only when the environment is used for
            // staging; otherwise it is left as entered.
            if (Options.UseEnvironmentFile && Options.UseEnvironmentForStaging)
            {
                string errorMessage = null;
                Options.EnvironmentTargetRootSubdirectory = Options.EnvironmentTargetRootSubdirectory.Trim().NormalizePathSeparators();
                string windowsPathError = Validators.ValidateWindowsPath(Options.EnvironmentTargetRootSubdirectory);
                if (!string.IsNullOrEmpty(windowsPathError))
                {
                    errorMessage = "Invalid destination subdirectory. {0}".FormatUserText(windowsPathError);
                }

                // The rooted check runs only when the path had no other error, so the user sees a
                // single reason.
                if (string.IsNullOrEmpty(errorMessage) && NiLongPath.IsPathRooted(Options.EnvironmentTargetRootSubdirectory))
                {
                    errorMessage = "Invalid destination subdirectory. {0}".FormatUserText("The subdirectory path must be relative.");
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    MessageBox.Show(errorMessage);
                    return false;
                }
            }

            return true;
        }

        private bool ValidateEnvironmentFile()
        {
            // The checks go from cheap to costly: empty, path syntax, existence, then file
            // content.
            if (Options.UseEnvironmentFile)
            {
                if (string.IsNullOrWhiteSpace(Options.EnvironmentFilePath))
                {
                    MessageBox.Show("Must specify an environment file.");
                    return false;
                }

                var environmentFileError = Validators.ValidateWindowsPath(Options.EnvironmentFilePath);
                if (!string.IsNullOrEmpty(environmentFileError))
                {
                    MessageBox.Show("The environment file \"{0}\" is invalid.\n\n{1}".FormatUserText(Options.EnvironmentFilePath, environmentFileError));
                    return false;
                }

                if (!_fileSystemAccessor.FileExists(Options.EnvironmentFilePath))
                {
                    environmentFileError = "The specified file \"{0}\" does not exist.".FormatUserText(Options.EnvironmentFilePath);
                    MessageBox.Show("The environment file \"{0}\" is invalid.\n\n{1}".FormatUserText(Options.EnvironmentFilePath, environmentFileError));
                    return false;
                }

                if (!TestStandUtility.ValidateEnvironmentFile(Options.EnvironmentFilePath, out environmentFileError))
                {
                    MessageBox.Show("The environment file \"{0}\" is invalid.\n\n{1}".FormatUserText(Options.EnvironmentFilePath, environmentFileError));
                    return false;
                }

                // Reached only with a valid file; at least one of discovery or staging must be
                // selected.
                if (!Options.UseEnvironmentForDiscovery && !Options.UseEnvironmentForStaging)
                {
                    MessageBox.Show("If the option to use environments is selected, then you must select whether the environment will be used for discovery, staging, or both.");
                    return false;
                }
            }

            return true;
        }

        private bool ValidatePassword()
        {
            // When no new password is applied, the boxes are ignored and NewPassword keeps its
            // value.
            if (Options.ApplyNewPassword)
            {
                if (Password.Password != VerifyPassword.Password)
                {
                    MessageBox.Show("The passwords do not match");
                    return false;
                }

                // Copied only after both boxes match.
                Options.NewPassword = Password.Password;
            }

            return true;
        }

        private bool HaveEnvironmentDiscoveryOptionsChanged()
        {
            // The discovery decision is compared for both sets of values rather than the
            // individual flags.
            var useEnvForDiscoveryNow = TestStand.UseEnvironmentFileForDiscovery(Options);
            var useEnvForDiscoveryPrevious = TestStand.UseEnvironmentFileForDiscovery(_previousValues);
            if (useEnvForDiscoveryNow != useEnvForDiscoveryPrevious)
            {
                return true;
            }
            
            // The file path matters only while discovery uses it; changing the file with discovery
            // off needs no reload.
            if (useEnvForDiscoveryNow && !PathExtensions.PathEquals(Options.EnvironmentFilePath, _previousValues.EnvironmentFilePath))
            {
                return true;
            }

            return false;
        }

        private bool PromptToSaveAndReloadForEnvironmentChanges()
        {
            // The default button is No, so pressing Enter does not trigger a reload.
            var response = MessageBox.Show(
                "The solution file must be reloaded for the environment changes to take affect. Would you like to save and reload the solution?",
                "Save and Reload",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            return response == MessageBoxResult.Yes;
        }

        private IPackage GetEnvironmentTargetPackage()
        {
            // The "== true" makes both a null cache and a name mismatch fall through to a fresh
            // lookup.
            if (_currentPackageCache?.Name.OrdinalEquals(Options.EnvironmentTargetDistributionName, true) == true)
            {
                return _currentPackageCache;
            }

            // A missing match, or a distribution that is not an IPackage, caches null, so the next
            // call searches again.
            _currentPackageCache = _distributionGroup?.Distributions.FirstOrDefault(x =>
                x.Name.OrdinalEquals(Options.EnvironmentTargetDistributionName, true)) as IPackage;

            return _currentPackageCache;
        }

        private void UpdateTargetRootDirectoriesOnTargetDistributionChanged(object s, PropertyChangedEventArgs e)
        {
            // As in the constructor, a name that matches no package falls back to windows_x64.
            var newArchitecture = GetEnvironmentTargetPackage()?.Architecture ?? "windows_x64";

            _targetRootsFilter.Architecture = newArchitecture;
            // The swapper gets the same architecture so that its RequiredMoves describe how roots
            // map under the new setting.
            _architectureSwapper.Architecture = ArchitectureSwapper.StringToArchitecture(newArchitecture);

            // Read before Refresh, which can drop the current item from the filtered view.
            var selectedTrd = (ITargetRootDirectory)TargetRootDirectoriesForPackage.CurrentItem;
            // If the selected root has a required move, the selection follows to the move's
            // destination; otherwise it stays on the same root.
            var newSelectedTrd = _architectureSwapper.RequiredMoves.FirstOrDefault(rtm => rtm.Source == selectedTrd)?.Destination
                                    ?? selectedTrd;

            TargetRootDirectoriesForPackage.Refresh();
            // Falls back to the first visible root when the intended one is filtered out.
            if (!TargetRootDirectoriesForPackage.MoveCurrentTo(newSelectedTrd))
            {
                TargetRootDirectoriesForPackage.MoveCurrentToFirst();
            }
        }

        private void BrowseForEnvironment_Clicked(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog {Filter = TestStandPluginStrings.TestStandEnvironmentsFileFilter, FilterIndex = 1};
            bool? result = dlg.ShowDialog();

            // Cancel gives false, which leaves EnvironmentFilePath unchanged.
            if (result == true)
            {
                Options.EnvironmentFilePath = dlg.FileName;
            }
        }

        public ICollectionView CreateCollectionView(System.Collections.IEnumerable source, ITargetRootsFilter filter)
        {

            // The view takes the filter object's Filter member, so the filtered set can change
            // when Refresh is called.
            var collectionViewSource = new CollectionViewSource() { Source = source, View = {Filter = filter.Filter} };
            return collectionViewSource.View;
        }
    }
}
