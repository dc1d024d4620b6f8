using System;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Reads facts about the running process, so that code depending on them can be tested.
    /// </summary>
    public class EnvironmentAccessor
    {
        public bool Is64BitProcess => Environment.Is64BitProcess;
    }
}
