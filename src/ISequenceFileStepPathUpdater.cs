using NationalInstruments.TestStand.Interop.AdapterAPI;
using System;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Top-level service that can be injected to aid in post-processing of the sequence file. This is so that the code knows to deep copy the sequence file for mutation.
    /// 
    /// NOTE: Instances of this service should only be used in conjunction with a <see cref="SingleSequenceFileContext"/>. Misuse will lead to mutation of the sequence file for a visitor,
    /// but not have the auxillary files actually moved/updated! This could lead to bad-encounters.
    /// </summary>
    public interface ISequenceFileStepPathUpdater
    {
        /// <summary>
        /// See <see cref="ILabviewStepVisitor.UpdatePathInStepAction(string)"/>
        /// </summary>
        void UpdatePathInStepAction(string path, Action<string> updater);

        /// <summary>
        /// See <see cref="ILabviewStepVisitor.UpdateLVModuleCallType(LabVIEWVITypes)"/>
        /// </summary>
        void UpdateLVModuleVIType(LabVIEWVITypes type, Action<LabVIEWVITypes> updater);

        /// <summary>
        /// See <see cref="ILabviewStepVisitor.UpdateLVModuleCallType(LabVIEWCallTypes)"/>
        /// </summary>
        void UpdateLVModuleCallType(LabVIEWCallTypes type, Action<LabVIEWCallTypes> updater);
    }
}
