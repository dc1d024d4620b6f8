using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// A source root directory for TestStand-specific paths.
    /// </summary>
    public class TestStandSourceRootDirectory : RootDirectory
    {
        /// <summary>
        /// The base path starts empty. PhysicalPath only gets a value once RecalculatePath runs.
        /// </summary>
        public TestStandSourceRootDirectory(string logicalName, TestStandPaths testStandPath)
            : base(logicalName, string.Empty)
        {
            TestStandPath = testStandPath;
        }

        /// <summary>
        /// Selects which TestStand directory is resolved on this computer; it is fixed at
        /// construction.
        /// </summary>
        public TestStandPaths TestStandPath { get; }

        /// <summary>
        /// Recalculates the paths depending on the active environment file and provided flags making use of it or not.
        /// </summary>
        /// <param name="tsEngineAccessor"> Provides access to TestStand engines for the purpose of resolving TestStand paths. </param>
        public void RecalculatePath(ITestStandEngine tsEngineAccessor)
        {
            // The main path is the one that is known on this computer.
            PhysicalPath = tsEngineAccessor.GetTestStandPath(TestStandPath);
        }
    }
}
