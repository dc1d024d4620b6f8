/*
 * Reports the paths of override PPL dependencies of included project files that do not exist on
 * disk, but only while the OverridePpls feature toggle is on. When the toggle is off or nothing is
 * missing, it returns null.
 */
using System.Linq;
using System.Threading;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.Restricted.FeatureToggles;
using System.Collections.Generic;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Validates that all override PPLs exist on disk when they need to.
    /// </summary>
    public class ValidateNoMissingOverridePpls : IAnalysisRule<IDistributionGroup>
    {
        public IAnalysisReport Execute(IDistributionGroup distributionGroup, CancellationToken token)
        {
            if (TestStandFeatureToggles.IsOverridePplsEnabled)
            {
                // The set removes repeated paths, so two project files that name the same missing
                // library produce a single log entry. It uses the default ordinal, case-sensitive
                // string comparison.
                var missingOverridePpls = new HashSet<string>(GetMissingOverridePpls(distributionGroup));

                if (missingOverridePpls.Any())
                {
                    var logDetails = LogDetails.CreateList(missingOverridePpls);
                    return new AnalysisReport(MessageMetadata.PackedProjectLibrariesDefinedInTeststandOverrideModuleDialogMustExistOnDisk, logDetails);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the paths of override PPLs defined in project files included in the distribution that do not exist on disk.
        /// </summary>
        /// <param name="distributionGroup">The distribution group to analyze.</param>
        private IEnumerable<string> GetMissingOverridePpls(IDistributionGroup distributionGroup)
        {
            // Collects the distinct source items of every file item in every distribution and
            // skips file items without a source item.
            HashSet<ISourceItem> sourceItemsInDistribution = new HashSet<ISourceItem>(distributionGroup.Distributions
                .SelectMany(distribution => distribution.DistributionItems.OfType<IDistributionFileItem>(),
                    (distribution, fileItem) => new { distribution, fileItem })
                .Where(a => a.fileItem.SourceItem != null)
                .Select(a => a.fileItem.SourceItem));

            // This query is lazy and runs only when Execute builds its set. The transient
            // dependencies of every project file are flattened, and each dependency whose
            // ExistsOnDisk is false contributes its SourcePath.
            return sourceItemsInDistribution
                .Where(sourceItem => TestStandUtility.IsLabVIEWProjectFile(sourceItem.AbsolutePath))
                .SelectMany(sourceItem => sourceItem.TransientDependencies,
                    (sourceItem, transientDependency) => new { sourceItem, transientDependency })
                .Where(a => !a.transientDependency.ExistsOnDisk)
                .Select(a => a.transientDependency.SourcePath);
        }
    }
}
