/*
 * Reports every sequence file in a distribution group whose dependent file items are not also
 * included somewhere in the group. CollectEntries builds the set of included source items and
 * lazily yields one payload per sequence file that has missing dependencies. Execute wraps those
 * payloads in one report, or returns null when there are none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class ValidateDistributionItemIncludesDependenciesInDistributionGroup : IAnalysisRule<IDistributionGroup>
    {
        /// <summary>
        /// Validates that the dependencies of all sequence files in the Distribution group are also included in the distribution group
        /// </summary>
        /// <param name="distributionGroup">The distribution group to verify</param>
        /// <param name="token">A cancellation token that can be used to cancel a lengthy operation.</param>
        /// <returns>Any encountered errors</returns>
        public IAnalysisReport Execute(IDistributionGroup distributionGroup, CancellationToken token)
        {
            var entries = CollectEntries(distributionGroup, token);
            if (entries.Any())
            {
                LogDetails logDetails = LogDetails.CreateList(entries);
                return new AnalysisReport(MessageMetadata.TeststandDependencyNotIncluded, logDetails);
            }

            return null;
        }

        private IEnumerable<ILogDetailsPayload> CollectEntries(IDistributionGroup distributionGroup, CancellationToken token)
        {
            // Gathers the source items of file items across all distributions and drops file items
            // that have no source item. The set removes duplicates when several distributions
            // deploy the same source and gives fast membership tests below.
            HashSet<ISourceItem> sourceItemsInDistributionGroup = new HashSet<ISourceItem>(distributionGroup.Distributions
                .SelectMany(distribution => distribution.DistributionItems.OfType<IDistributionFileItem>(),
                    (distribution, fileItem) => new { distribution, fileItem })
                .Where(a => a.fileItem.SourceItem != null)
                .Select(a => a.fileItem.SourceItem));

            IEnumerable<ISourceItem> sequenceFileItemsInDistributionGroup =
                sourceItemsInDistributionGroup.Where(sourceItem => TestStandUtility.IsSequenceFile(sourceItem.AbsolutePath));

            foreach (ISourceItem sequenceFileSourceItem in sequenceFileItemsInDistributionGroup)
            {
                // The token is checked once per sequence file; a cancelled token throws
                // OperationCanceledException out of the enumeration.
                token.ThrowIfCancellationRequested();
                // A dependency counts as included only if it equals a source item in the group's
                // set. Where that item is deployed is not considered.
                var missingDependencies = sequenceFileSourceItem.GetDependentFileItems().Where(di => !sourceItemsInDistributionGroup.Contains(di)).ToArray();
                if (missingDependencies.Any())
                {
                    IEnumerable<string> missingDependencyPaths =
                        missingDependencies.Select(s => s.AbsolutePath).Distinct();
                    yield return new LogDetailsPayload(sequenceFileSourceItem.AbsolutePath, missingDependencyPaths);
                }
            }
        }
    }
}
