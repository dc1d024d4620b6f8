// Stand-in for the feature-toggle framework (NationalInstruments.FeatureToggles, NationalInstruments.Core).
// A toggle is on when the NI_FEATURE_TOGGLES environment variable names it, by its full key
// ("NI.PackageBuilder.TestStand.FeatureToggles.SameAppDomain") or by its last part ("SameAppDomain"); names are
// separated by commas, semicolons or spaces. The variable is read on every query, so a change takes effect at once.
using System;
using System.Linq;

namespace NationalInstruments.Core
{
    public enum CodeReadiness
    {
        Staging,
        Releasable
    }
}

namespace NationalInstruments.FeatureToggles
{
    using NationalInstruments.Core;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportFeatureTogglesAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ExposeFeatureToggleAttribute : Attribute
    {
        public ExposeFeatureToggleAttribute(string category, string description, string featureName, CodeReadiness readiness)
        {
            Category = category;
            Description = description;
            FeatureName = featureName;
            Readiness = readiness;
        }

        public string Category { get; }
        public string Description { get; }
        public string FeatureName { get; }
        public CodeReadiness Readiness { get; }
    }

    public class FeatureTogglesProvider<T>
    {
        protected static FeatureToggleValueCache CreateFeatureToggleValueCache(string featureKey)
        {
            return new FeatureToggleValueCache(featureKey);
        }
    }

    public sealed class FeatureToggleValueCache
    {
        public const string SettingName = "NI_FEATURE_TOGGLES";

        private readonly string _featureKey;

        public FeatureToggleValueCache(string featureKey)
        {
            _featureKey = featureKey;
        }

        public bool IsEnabled
        {
            get
            {
                var shortName = _featureKey.Substring(_featureKey.LastIndexOf('.') + 1);
                var names = (Environment.GetEnvironmentVariable(SettingName) ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return names.Any(n => n.Equals(_featureKey, StringComparison.OrdinalIgnoreCase) || n.Equals(shortName, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
