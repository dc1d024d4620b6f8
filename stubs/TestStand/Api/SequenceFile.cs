// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): sequence files, sequences, steps.
//
// A sequence file (.seq) is the stand-in's own plain XML, loaded as an editable model and saved back unchanged except
// for what was edited:
//     <SequenceFile>
//       <FileGlobals> <Property Name="LimitsFile" Value="limits.csv"/> </FileGlobals>
//       <Sequence Name="MainSequence">
//         <Locals> <Property Name="Exe" Value="tools/run.exe"/> </Locals>
//         <Step Name="Call DLL" Id="ID#:1" Group="Main" Adapter="DLL Flexible Prototype Adapter" Type="Action">
//           <Module ModulePath="bin\x.dll" SourceFilePath="src\x.c"/>
//         </Step>
//         <Step Name="Load limits" Adapter="None Adapter" Type="NI_PropertyLoader">
//           <Property Name="PropertyLoaderSources">
//             <Element> <Property Name="Options.CommonOptions.Source.Location" Value="&quot;limits.csv&quot;"/> </Element>
//           </Property>
//         </Step>
//         <Step Name="Async" Adapter="Sequence Adapter" Type="NI_LV_RunVIAsynchronously">
//           <Property Name="VIModule"> <Module CallType="VI" VIPath="Async.vi"/> </Property>
//         </Step>
//       </Sequence>
//     </SequenceFile>
// Step: Name and Adapter (the adapter key name) are required; Group is Setup, Main (default) or Cleanup; Type is the
// step type name (default "Action"); Id is the unique step id (default "ID#:<sequence>/<group>/<index in group>").
// <Module> attributes by adapter (enum values by name, bools "true"/"false"):
//   C/CVI and DLL adapters: ModulePath, SourceFilePath, ProjectFilePath, WorkspaceFilePath
//   G Flexible VI / G Std Prototype: CallType (VI|ClassMember|PropertyNode|kWeak, default VI), VIType (Normal|Express),
//     VIPath, ClassPath, ProjectPath, CallName, NodeClassDataName, BuildSpecificationName, OverrideBinaryProjectPath,
//     OverrideBinaryVIPath, OverrideBinaryClassPath; the element's text is the embedded VI (express VI, property node)
//   Sequence Adapter: SequenceFilePath (the expression text when SpecifyByExpression), UseCurrentFile, SpecifyByExpression
//   DotNet Adapter: AssemblyLocation (File|GAC, default File), AssemblyPath
//   HTBasic Adapter: SubroutineFilePath;  Automation Adapter: FilePath
//   Python Adapter: ModulePath, PythonVirtualEnvironmentPath, UseAdapterSettingsForInterpreterSession (default true),
//     PythonVersion
// Steps of other adapters (None Adapter) have no module. A <Module> inside a <Property> is a LabVIEW module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.TestStand.Interop.API
{
    // The members that the plug-in reads after a null check (?.) are virtual: Roslyn calls a non-virtual member
    // directly there, and under Mono such a call bypasses the proxy of an object in the engine's AppDomain.
    public class SequenceFile : TestStandObject
    {
        private readonly XDocument _document;

        internal SequenceFile(EngineClass engine, string path, XDocument document)
        {
            Engine = engine;
            Path = path;
            _document = document;
        }

        internal EngineClass Engine { get; }

        public virtual string Path { get; }

        public int NumSequences => _document.Root.Elements("Sequence").Count();

        public Sequence GetSequence(int index)
        {
            return new Sequence(_document.Root.Elements("Sequence").ElementAt(index), this);
        }

        // Its property object exposes FileGlobals.X.
        public PropertyObject NewEditContext()
        {
            return new PropertyObject(_document.Root, this, null);
        }

        // An empty path saves to the file's own path.
        public void Save(string path)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = _document.Declaration == null, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(string.IsNullOrEmpty(path) ? Path : path, settings))
            {
                _document.Save(writer);
            }
        }
    }

    // Its property object exposes Locals.X and the sequence's properties.
    public class Sequence : PropertyObject
    {
        internal Sequence(XElement element, SequenceFile sequenceFile)
            : base(element, sequenceFile, null)
        {
        }

        public virtual string Name => Attr("Name");

        public virtual SequenceFile SequenceFile => OwnerFile;

        public int GetNumSteps(StepGroups stepGroup)
        {
            return StepElements(stepGroup).Count();
        }

        public Step GetStep(int index, StepGroups stepGroup)
        {
            return new Step(StepElements(stepGroup).ElementAt(index), OwnerFile);
        }

        internal IEnumerable<XElement> StepElements(StepGroups stepGroup)
        {
            return Element.Elements("Step").Where(step => Step.GroupName(step) == Step.GroupName(stepGroup));
        }
    }

    public class Step : PropertyObject
    {
        internal Step(XElement element, SequenceFile sequenceFile)
            : base(element, sequenceFile, null)
        {
        }

        public virtual string Name => Attr("Name");

        public string AdapterKeyName => Attr("Adapter");

        public StepType StepType => new StepType((string)Element.Attribute("Type") ?? "Action");

        public virtual Sequence Sequence => new Sequence(Element.Parent, OwnerFile);

        public Module Module => Module.Create(this, Element.Element("Module"));

        // A stable id when the file gives none: the same file, or a copy of it, gives the same ids.
        public virtual string UniqueStepId
        {
            get
            {
                var id = (string)Element.Attribute("Id");
                if (id != null)
                {
                    return id;
                }

                var group = GroupName(Element);
                var index = Element.ElementsBeforeSelf("Step").Count(step => GroupName(step) == group);
                return $"ID#:{Sequence.Name}/{group}/{index}";
            }
        }

        internal static string GroupName(XElement step)
        {
            return (string)step.Attribute("Group") ?? "Main";
        }

        internal static string GroupName(StepGroups stepGroup)
        {
            return stepGroup.ToString().Substring("StepGroup_".Length);
        }
    }

    public class StepType : TestStandObject
    {
        internal StepType(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int NumSubsteps => 0;

        public Step GetSubstep(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"The step type '{Name}' has no substeps.");
        }
    }

    // The code module of a step; the adapter key name of the step picks the module class.
    public class Module : PropertyObject
    {
        private static readonly Dictionary<string, Func<XElement, Step, Module>> Factories = new Dictionary<string, Func<XElement, Step, Module>>
        {
            ["DLL Flexible Prototype Adapter"] = (element, step) => new CommonCModule(element, step),
            ["C/CVI Flexible Prototype Adapter"] = (element, step) => new CommonCModule(element, step),
            ["C/CVI Std Prototype Adapter"] = (element, step) => new CommonCModule(element, step),
            ["G Flexible VI Adapter"] = (element, step) => new LabVIEWModule(element, step.OwnerFile, step),
            ["G Std Prototype Adapter"] = (element, step) => new LabVIEWModule(element, step.OwnerFile, step),
            ["Sequence Adapter"] = (element, step) => new SequenceCallModule(element, step),
            ["DotNet Adapter"] = (element, step) => new DotNetModule(element, step),
            ["HTBasic Adapter"] = (element, step) => new HTBasicModule(element, step),
            ["Automation Adapter"] = (element, step) => new ActiveXModule(element, step),
            ["Python Adapter"] = (element, step) => new PythonModule(element, step),
            ["None Adapter"] = (element, step) => null
        };

        internal Module(XElement element, SequenceFile sequenceFile, Step step)
            : base(element, sequenceFile, step)
        {
        }

        public Step Step => OwnerStep;

        internal static IEnumerable<string> AdapterKeyNames => Factories.Keys;

        internal static Module Create(Step step, XElement element)
        {
            return element != null && Factories.TryGetValue(step.AdapterKeyName, out var create) ? create(element, step) : null;
        }
    }
}
