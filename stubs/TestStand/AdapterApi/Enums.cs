// Stand-in for the TestStand adapter API (NationalInstruments.TestStand.Interop.AdapterAPI): the enumerations the plug-in names.
// Members spelled several ways across the plug-in's files are aliases that share one value.

namespace NationalInstruments.TestStand.Interop.AdapterAPI
{
    public enum LabVIEWCallTypes
    {
        VI = 1,
        ClassMember = 2,
        PropertyNode = 3,
        kWeak = 4,
        kNormal = VI,
        VICall = VI,
        LabVIEWCallType_VI = VI,
        kClass = ClassMember,
        ClassMemberCall = ClassMember,
        LabVIEWCallType_ClassMember = ClassMember,
        PropertyNodeCall = PropertyNode,
        LabVIEWCallType_PropertyNode = PropertyNode
    }

    public enum LabVIEWVITypes
    {
        Normal,
        Express
    }

    public enum LabVIEWModuleOverrideTypes
    {
        LabVIEWModuleOverrideType_Binary
    }

    public enum ImportVITypes
    {
        PropertyNode
    }

    public enum DotNetModuleAssemblyLocations
    {
        File = 1,
        GAC = 2,
        AssemblyFilePath = File,
        DotNetModuleAssemblyLocation_File = File
    }

    public enum LabVIEWServerTypes
    {
        LabVIEWServerTypes_LocalDevelopmentSystem,
        LabVIEWServerTypes_RunTimeEngine
    }

    public enum LabVIEWDevelopmentEnvironmentBitnessOptions
    {
        LabVIEWDevelopmentEnvironmentBitnessOptions_On32BitDevelopment,
        LabVIEWDevelopmentEnvironmentBitnessOptions_OnX64Development
    }
}
