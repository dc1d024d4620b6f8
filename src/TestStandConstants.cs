using System;
using System.Collections.Generic;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Static holder for the file extensions the plugin treats as TestStand files; every extension
    /// includes the leading dot.
    /// </summary>
    public static class TestStandConstants
    {
        /// <summary>The TestStand environment file extension, including the dot.</summary>
        public static readonly string TsEnvironmentExtension = ".tsenv";
        /// <summary>
        /// Gets a collection of file extensions included in the default build specification that are TestStand
        /// files.
        /// </summary>
        public static IEnumerable<string> FileExtensions
        {
            get
            {
                // Deferred iterator, so each enumeration reads the static fields at that time; the
                // order here is the order callers see.
                yield return TsSequenceFileExtension;
                yield return TsProjectFileExtension;
                yield return TsWorkspaceFileExtension;
                yield return TsEnvironmentExtension;
            }
        }

        /// <summary>The TestStand sequence file extension, including the dot.</summary>
        public static readonly string TsSequenceFileExtension = ".seq";

        /// <summary>The TestStand Project file extension, including the dot.</summary>
        public static readonly string TsProjectFileExtension = ".tpj";

        /// <summary>The TestStand Workspace file extension, including the dot.</summary>
        public static readonly string TsWorkspaceFileExtension = ".tsw";

        /// <summary>
        /// Gets a collection of file extensions that are TestStand extensions that we cannot discover.
        /// </summary>
        public static IEnumerable<Tuple<string, string>> TsFileExtensionsThatAreNotDiscoverable { get; } = new[]
        {
            new Tuple<string, string>(TsProjectFileExtension, "TestStand Projects cannot be added as a top-level input item; add the TestStand Workspace instead."),
        }; 
    }
}
