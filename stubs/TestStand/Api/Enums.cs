// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): the enumerations the plug-in names.
using System;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TestStandPaths
    {
        TsApp,
        BinDir,
        TestStandPublicDocumentsDir,
        ApplicationDataDir,
        DefaultConfigurationDir,
        GlobalConfigurationDir,
        UsersPublicDocumentsDir,
        AppDataDir,
        ComponentFilesSearchDir,
        AdapterLoadList
    }

    // One member per group and no aliases: the plug-in visits every value.
    public enum StepGroups
    {
        StepGroup_Setup,
        StepGroup_Main,
        StepGroup_Cleanup
    }

    public enum PropertyOptions
    {
        PropOption_NoOptions = 0
    }

    // Only a parameter type of NewPropertyObject.
    public enum PropertyValueTypes
    {
    }

    public enum WorkspaceObjectTypes
    {
        WorkspaceObjectType_File,
        WorkspaceObjectType_Folder,
        WorkspaceObjectType_SequenceFile,
        WorkspaceObjectType_ProjectFile,
        WorkspaceObjectType_CodeModule
    }

    // The plug-in passes the OR of both as the number 3.
    [Flags]
    public enum FindFilePromptOptions
    {
        FindFileDoNotPrompt = 1,
        FindFilePromptForFile = 2
    }

    // The plug-in passes SearchCurrentSequenceFile as the number 1.
    [Flags]
    public enum FindFileSearchListOptions
    {
        SearchCurrentSequenceFile = 1
    }

    // The plug-in passes TypeConflictHandler_AlwaysAcceptFile as the number 1.
    public enum TypeConflictHandlerTypes
    {
        TypeConflictHandler_AlwaysAcceptFile = 1,
        TypeConflictHandlerMergeNamesAndSuffixModifiedNames = 2
    }

    public enum RTEOptions
    {
        RTEOption_Continue
    }

    public enum InternalOptions
    {
        Internal_UserOptions,
        InternalOption_SCCSupport
    }

    public enum UIMessageCodes
    {
        UIMsg_ShutDownComplete
    }
}
