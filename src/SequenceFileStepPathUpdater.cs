/*
 * Hands each value unchanged to the delegate the caller supplies. A path, a LabVIEW VI type or a
 * LabVIEW call type goes to the matching Action, and LvModuleBuildBinary just invokes its Func, so
 * all the editing logic lives in the caller's delegates.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class SequenceFileStepPathUpdater : ISequenceFileStepUpdater
    {
        public void UpdatePathInStepAction(string path, Action<string> updater)
        {
            updater.Invoke(path);
        }

        public void UpdateLvModuleVIType(LabVIEWVITypes type, Action<LabVIEWVITypes> updater)
        {
            updater.Invoke(type);
        }

        public void UpdateLvModuleCallType(LabVIEWCallTypes type, Action<LabVIEWCallTypes> updater)
        {
            updater.Invoke(type);
        }

        public void LvModuleBuildBinary(string path, Func<bool> func)
        {
            func.Invoke();
        }
    }
}
