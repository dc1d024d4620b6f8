/*
 * Reports a single analysis message when the packages in a distribution group use more than one
 * architecture and at least one package deploys an item under one of the target root directories
 * supplied at construction. Execute scans the IPackage distributions in order and keeps two flags
 * that are never reset. It returns a report as soon as both flags are set, and null otherwise.
 */
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class CheckTrdArchitecture : IAnalysisRule<IDistributionGroup>
    {
        public CheckTrdArchitecture(IEnumerable<TargetRootDirectory> tsTargetRootDirectories)
        {
            _tsTargetRootDirectories = tsTargetRootDirectories;
        }

        /// <summary>
        /// Checks the architecture of the DistributionGroup to verify that the User is not deploying steps that
        /// are not compatible with the TestStand engine's architecture
        /// </summary>
        /// <param name="distributionGroup">The DistributionGroup to verify</param>
        /// <param name="token">A cancellation token that can be used to cancel a lengthy operation.</param>
        /// <returns>The message occurred, if any, otherwise null</returns>
        public IAnalysisReport Execute(IDistributionGroup distributionGroup, CancellationToken token)
        {
            // The first non-empty package architecture becomes the reference. A package with a
            // null or empty architecture that comes before it leaves the reference unset, so the
            // next package becomes the reference instead.
            string architecture = string.Empty;
            bool architectureMixed = false;
            bool architectureConflict = false;
            foreach (var package in distributionGroup.Distributions.OfType<IPackage>())
            {
                if (!string.IsNullOrEmpty(architecture))
                {
                    // This comparison is ordinal and case-sensitive. With a reference of "x86", a
                    // later package reporting "x64", "X86" or "" sets the mixed flag.
                    if (!architecture.Equals(package.Architecture, System.StringComparison.Ordinal))
                    {
                        architectureMixed = true;
                    }
                }
                else
                {
                    architecture = package.Architecture;
                }

                // Once a package is found with an item under a target root directory, the
                // remaining packages skip the item scan.
                if (!architectureConflict)
                {
                    foreach (var distributionItem in package.DistributionItems)
                    {
                        foreach (var trd in _tsTargetRootDirectories)
                        {
                            // Each destination path is matched case-insensitively by prefix
                            // against each directory's logical name. The inner break stops at the
                            // first matching directory, and the outer break stops at the first
                            // matching item.
                            if (distributionItem.DestinationRelativePath.StartsWith(trd.LogicalName, System.StringComparison.OrdinalIgnoreCase))
                            {
                                architectureConflict = true;
                                break;
                            }
                        }

                        if (architectureConflict)
                        {
                            break;
                        }
                    }
                }

                // Because both flags persist, package order does not matter. With packages x86
                // then x64, where only the x86 package deploys under a target root directory, the
                // report is returned while the x64 package is handled.
                if (architectureMixed && architectureConflict)
                {
                    return new AnalysisReport(MessageMetadata.TeststandInvalidArchitectureCombination,
                                              null);
                }
            }

            return null;
        }

        private readonly IEnumerable<TargetRootDirectory> _tsTargetRootDirectories;
    }
}
