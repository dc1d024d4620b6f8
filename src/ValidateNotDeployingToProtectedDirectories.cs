/*
 * Reports the destination paths of file items that the injected IProtectedDirectoryInfo classifies
 * as protected, and returns null when none match. Execute gets the matches from
 * GetDestinationRelativePathsOfProtectedDirectories and wraps them in one report.
 */
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class ValidateNotDeployingToProtectedDirectories : IAnalysisRule<IDistributionGroup>
    {
        /// <summary>
        /// Decides which destination paths count as protected. The caller supplies it, and it is
        /// consulted for every file item on each run.
        /// </summary>
        private readonly IProtectedDirectoryInfo _protectedDirectoryInfo;

        public ValidateNotDeployingToProtectedDirectories(IProtectedDirectoryInfo protectedDirectoryInfo)
        {
            _protectedDirectoryInfo = protectedDirectoryInfo;
        }

        /// <summary>
        /// Validates that no distribution file item is being deployed to a protected directory.
        /// </summary>
        /// <param name="distributionGroup">The distribution group to validate.</param>
        /// <param name="token">A cancellation token that can be used to cancel a lengthy operation.</param>
        public IAnalysisReport Execute(IDistributionGroup distributionGroup, CancellationToken token)
        {
            var destinationRelativePathsOfProtectedDirectories = GetDestinationRelativePathsOfProtectedDirectories(distributionGroup);
            if (destinationRelativePathsOfProtectedDirectories.Any())
            {
                // Each distinct protected destination path becomes one entry in the report's log
                // details.
                var logDetails = LogDetails.CreateList(destinationRelativePathsOfProtectedDirectories);
                return new AnalysisReport(MessageMetadata.DistributionItemInNIDirectory, logDetails);
            }
            return null;
        }

        private HashSet<string> GetDestinationRelativePathsOfProtectedDirectories(IDistributionGroup distributionGroup)
        {
            // Only IDistributionFileItem entries are examined; other distribution items are
            // ignored. Each destination path is passed whole to IsProtectedDirectory. The set
            // keeps one copy of a path even when several distributions deploy to it, and because
            // the default string comparison is case-sensitive, paths that differ only in case stay
            // separate.
            return new HashSet<string>(distributionGroup.Distributions
                                                        .SelectMany(distribution => distribution.DistributionItems.OfType<IDistributionFileItem>(),
                                                                    (distribution, fileItem) => new {distribution, fileItem})
                                                        .Select(a => new
                                                                    {
                                                                        a,
                                                                        a.fileItem.DestinationRelativePath,
                                                                    })
                                                        .Where(a => _protectedDirectoryInfo.IsProtectedDirectory(a.DestinationRelativePath))
                                                        .Select(a => a.DestinationRelativePath));
        }
    }
}
