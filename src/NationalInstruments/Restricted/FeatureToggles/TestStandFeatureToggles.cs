/*
 * Declares four feature toggles in the package builder plugin's category and exposes each one as a
 * static flag. Each toggle has a public name constant, built by appending a suffix to a shared
 * prefix, plus a private description and a value cache created once during static initialization.
 * The class attributes register the same names and descriptions with a readiness level. The static
 * properties only read the caches.
 */
using NationalInstruments.Core;
using NationalInstruments.FeatureToggles;

namespace NationalInstruments.Restricted.FeatureToggles
{
    /// <summary>
    /// Two toggles are marked Releasable and two are marked Staging. Each attribute takes the same
    /// name constant that the matching cache field is built from.
    /// </summary>
    [ExportFeatureToggles]
    [ExposeFeatureToggle(
        PackageBuilderTestStandPluginCategory,
        GeneratePplsForVIsInLVProjectsDescription,
        GeneratePplsForVIsInLVProjects,
        CodeReadiness.Releasable)]
    [ExposeFeatureToggle(
        PackageBuilderTestStandPluginCategory,
        OverridePplsDescription,
        OverridePpls,
        CodeReadiness.Staging)]
    [ExposeFeatureToggle(
        PackageBuilderTestStandPluginCategory,
        SameAppDomainDescription,
        SameAppDomain,
        CodeReadiness.Staging)]
    [ExposeFeatureToggle(
        PackageBuilderTestStandPluginCategory,
        TestStandNextDescription,
        TestStandNext,
        CodeReadiness.Releasable)]
    public class TestStandFeatureToggles : FeatureTogglesProvider<TestStandFeatureToggles>
    {
        /// <summary>
        /// Every public toggle name starts with this prefix, so GeneratePplsForVIsInLVProjects
        /// resolves to "NI.PackageBuilder.TestStand.FeatureToggles.GeneratePplsForVIsInLVProjects".
        /// </summary>
        private const string FeaturePrefix = "NI.PackageBuilder.TestStand.FeatureToggles.";
        private const string PackageBuilderTestStandPluginCategory = "Package Builder TestStand Plugin";

        public const string GeneratePplsForVIsInLVProjects = FeaturePrefix + "GeneratePplsForVIsInLVProjects";
        private const string GeneratePplsForVIsInLVProjectsDescription = "Generate PPLs for VIs in LabVIEW projects";
        /// <summary>
        /// Because the field is static readonly, the cache is created when the class is initialized
        /// rather than on each property read.
        /// </summary>
        private static readonly FeatureToggleValueCache _generatePplsForVIsInLVProjectsFeatureToggle = CreateFeatureToggleValueCache(GeneratePplsForVIsInLVProjects);

        public const string OverridePpls = FeaturePrefix + "OverridePpls";
        private const string OverridePplsDescription = "Enable support of TestStand's override PPLs feature";
        private static readonly FeatureToggleValueCache _overridePplsFeatureToggle = CreateFeatureToggleValueCache(OverridePpls);

        public const string SameAppDomain = FeaturePrefix + "SameAppDomain";
        private const string SameAppDomainDescription = "Enable support of the TestStand engine in the same AppDomain feature";
        private static readonly FeatureToggleValueCache _sameAppDomainFeatureToggle = CreateFeatureToggleValueCache(SameAppDomain);

        public const string TestStandNext = FeaturePrefix + "TestStandNext";
        private const string TestStandNextDescription = "Enable support for using the TestStand plugin with TestStand 2021";
        private static readonly FeatureToggleValueCache _testStandNextFeatureToggle = CreateFeatureToggleValueCache(TestStandNext);


        public static bool IsGeneratePplsForVIsInLVProjectsEnabled
        {
            get { return _generatePplsForVIsInLVProjectsFeatureToggle.IsEnabled; }
        }

        /// <summary>
        /// ValidateNoMissingOverridePpls reads this flag to decide whether its check runs at all.
        /// </summary>
        public static bool IsOverridePplsEnabled
        {
            get { return _overridePplsFeatureToggle.IsEnabled; }
        }

        public static bool IsSameAppDomainEnabled
        {
            get
            {
                return _sameAppDomainFeatureToggle.IsEnabled;
            }
        }

        public static bool IsTestStandNextEnabled
        {
            get
            {
                return _testStandNextFeatureToggle.IsEnabled;
            }
        }
    }
}
