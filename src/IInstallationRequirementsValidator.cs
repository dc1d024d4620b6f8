using System;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Interface for TestStand installation requirement validation
    /// </summary>
    public interface IInstallationRequirementsValidator
    {
        /// <summary>
        /// Validate TestStand version and throw if not compatible with installation requirements
        /// </summary>
        /// <param name="testStandVersion"></param>
        void ThrowIfTestStandVersionIncompatible(Version testStandVersion);

        /// <summary>
        /// Validates whether nipb linking supports the target TestStand version. Only applicable to TestStand 2020 and 2021
        /// </summary>
        /// <param name="currentTestStandYearBasedVersion"></param>
        void ThrowIfNipbSupportIncompatible(string currentTestStandYearBasedVersion);
    }
}
