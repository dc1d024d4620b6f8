using System;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Interface for Sequence file updater
    /// </summary>
    public interface ISequenceFileStepUpdater
    {
        /// <summary>
        /// Updates paths associated with a given path in the step action.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="updater"></param>
        void UpdatePathInStepAction(string path, Action<string> updater);

        /// <summary>
        /// Updates the VI type property of a step associated with an LVModule Action
        /// </summary>
        /// <param name="type"></param>
        /// <param name="updater"></param>
        void UpdateLvModuleVIType(LabVIEWVITypes type, Action<LabVIEWVITypes> updater);

        /// <summary>
        /// Updates the call type of a step associated with an LVModule Action
        /// </summary>
        /// <param name="type"></param>
        /// <param name="updater"></param>
        void UpdateLvModuleCallType(LabVIEWCallTypes type, Action<LabVIEWCallTypes> updater);

        /// <summary>
        /// Sets the LVModule Build Action property to Binary
        /// </summary>
        /// <param name="path"></param>
        /// <param name="func"></param>
        void LvModuleBuildBinary(string path, Func<bool> func);
    }
}
