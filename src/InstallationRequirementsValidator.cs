/*
 * Compares the TestStand version in use with the version recorded by the installed Package Builder
 * support for TestStand, which NipbSupportLocator reads. ThrowIfTestStandVersionIncompatible
 * throws PluginFailedException only when support is found and its major version differs; missing
 * or unreadable support lets it pass. ThrowIfNipbSupportIncompatible acts only for the year
 * strings listed below, and for those both missing support and a year mismatch throw
 * DetailedException. Every message names support packages with the bitness of the running process.
 */
using System;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Checks the running TestStand against the Package Builder support for TestStand installed
    /// with it. TestStand 2020 and 2021 need that support to link LabVIEW files; other versions do
    /// not, but an installed support must always match the running TestStand.
    /// </summary>
    public class InstallationRequirementsValidator : IInstallationRequirementsValidator
    {
        /// <summary>
        /// Matched by exact string equality through Array.IndexOf, so a year given in any other
        /// form, such as "2020.0", is treated as not needing the support.
        /// </summary>
        private static readonly string[] _versionsRequiringNipbSupport = { "2020", "2021" };

        private readonly EnvironmentAccessor _environmentAccessor;
        private readonly NipbSupportLocator _nipbSupportLocator;

        public InstallationRequirementsValidator(EnvironmentAccessor environmentAccessor, NipbSupportLocator nipbSupportLocator)
        {
            _environmentAccessor = environmentAccessor;
            _nipbSupportLocator = nipbSupportLocator;
        }

        public void ThrowIfTestStandVersionIncompatible(Version testStandVersion)
        {
            var testStandYear = TestStand.GetYearBasedVersionString(testStandVersion.Major);
            // Only major versions are compared, so support written as "20.0.0" accepts a running
            // TestStand 20.1 but makes 21.0 throw.
            if (_nipbSupportLocator.TryGetSupportedTestStandVersion(out var supportedVersion) && supportedVersion.Major != testStandVersion.Major)
            {
                throw new PluginFailedException(GetMismatchMessage(supportedVersion, testStandYear));
            }
        }

        public void ThrowIfNipbSupportIncompatible(string currentTestStandYearBasedVersion)
        {
            if (Array.IndexOf(_versionsRequiringNipbSupport, currentTestStandYearBasedVersion) < 0)
            {
                return;
            }

            // Here the support is required, so a missing or unreadable version file is an error
            // rather than a pass.
            if (!_nipbSupportLocator.TryGetSupportedTestStandVersion(out var supportedVersion))
            {
                throw new DetailedException("Packaging LabVIEW files with TestStand {0} requires {1}, which is not installed.".FormatUserText(
                    currentTestStandYearBasedVersion, GetSupportPackageName(currentTestStandYearBasedVersion)));
            }

            // Compares year strings rather than majors, so the check holds as long as both majors
            // map to the same year text.
            if (TestStand.GetYearBasedVersionString(supportedVersion.Major) != currentTestStandYearBasedVersion)
            {
                throw new DetailedException(GetMismatchMessage(supportedVersion, currentTestStandYearBasedVersion));
            }
        }

        private string GetMismatchMessage(Version supportedVersion, string testStandYear)
        {
            return "The installed {0} does not support the active TestStand {1}. Install {2}.".FormatUserText(
                GetSupportPackageName(TestStand.GetYearBasedVersionString(supportedVersion.Major)), testStandYear,
                GetSupportPackageName(testStandYear));
        }

        private string GetSupportPackageName(string testStandYear)
        {
            // The package name follows the bitness of this process, not of the installed
            // TestStand.
            var architecture = _environmentAccessor.Is64BitProcess ? TestStandPluginStrings.PackageNameArchitecture64 : TestStandPluginStrings.PackageNameArchitecture32;
            return TestStandPluginStrings.TestStandSupportPackageName.FormatUserText(testStandYear) + " " + architecture;
        }
    }
}
