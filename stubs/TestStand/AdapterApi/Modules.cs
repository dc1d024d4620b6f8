// Stand-in for the TestStand adapter API (NationalInstruments.TestStand.Interop.AdapterAPI): the code modules of steps
// other than LabVIEW ones. Each wraps a step's <Module> element (format in Api/SequenceFile.cs); setters write the attribute.
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.AdapterAPI
{
    public class CommonCModule : Module
    {
        internal CommonCModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public string ModulePath { get => Attr("ModulePath"); set => SetAttr("ModulePath", value); }
        public string SourceFilePath { get => Attr("SourceFilePath"); set => SetAttr("SourceFilePath", value); }
        public string ProjectFilePath { get => Attr("ProjectFilePath"); set => SetAttr("ProjectFilePath", value); }
        public string WorkspaceFilePath { get => Attr("WorkspaceFilePath"); set => SetAttr("WorkspaceFilePath", value); }
    }

    public class PythonModule : Module
    {
        internal PythonModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public string ModulePath { get => Attr("ModulePath"); set => SetAttr("ModulePath", value); }
        public string PythonVirtualEnvironmentPath => Attr("PythonVirtualEnvironmentPath");
        public bool UseAdapterSettingsForInterpreterSession => BoolAttr("UseAdapterSettingsForInterpreterSession", true);
        public string PythonVersion => Attr("PythonVersion");
    }

    public class SequenceCallModule : Module
    {
        internal SequenceCallModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public bool UseCurrentFile => BoolAttr("UseCurrentFile", false);
        public bool SpecifyByExpression => BoolAttr("SpecifyByExpression", false);
        // With SpecifyByExpression this is the expression text.
        public string SequenceFilePath { get => Attr("SequenceFilePath"); set => SetAttr("SequenceFilePath", value); }
    }

    public class DotNetModule : Module
    {
        internal DotNetModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public void GetAssembly(out DotNetModuleAssemblyLocations location, out string assemblyPath)
        {
            location = EnumAttr("AssemblyLocation", DotNetModuleAssemblyLocations.File);
            assemblyPath = Attr("AssemblyPath");
        }

        public void SetAssembly(DotNetModuleAssemblyLocations location, string assemblyPath)
        {
            SetAttr("AssemblyLocation", location == DotNetModuleAssemblyLocations.GAC ? "GAC" : "File");
            SetAttr("AssemblyPath", assemblyPath);
        }
    }

    public class HTBasicModule : Module
    {
        internal HTBasicModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public string SubroutineFilePath { get => Attr("SubroutineFilePath"); set => SetAttr("SubroutineFilePath", value); }
    }

    public class ActiveXModule : Module
    {
        internal ActiveXModule(XElement element, Step step)
            : base(element, step.OwnerFile, step)
        {
        }

        public string FilePath { get => Attr("FilePath"); set => SetAttr("FilePath", value); }
    }
}
