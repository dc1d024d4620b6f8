// Stand-in for the TestStand adapter API (NationalInstruments.TestStand.Interop.AdapterAPI): the LabVIEW code module.
// It wraps a <Module> element (format in Api/SequenceFile.cs). Paths resolve like the engine's FindFile, relative to
// the step's sequence file; the VI or class of a module with a project is looked up among the project's items. BuildBinary reads a LabVIEW project (.lvproj), in the format shared with the LabVIEW
// distribution stand-in:
//     <Project>
//       <Item Name="My Computer" Type="My Computer">
//         <Item Name="Main.vi" Type="VI" URL="Main.vi"/>                 <!-- URL relative to the project's folder -->
//         <Item Name="Build Specifications" Type="Build">
//           <Item Name="Drivers PPL" Type="Packed Library">
//             <Property Name="Bld_localDestDir">builds</Property>        <!-- relative to the project's folder, or absolute -->
//             <Property Name="Bld_targetName">Drivers.lvlibp</Property>
//           </Item>
//         </Item>
//       </Item>
//     </Project>
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.AdapterAPI
{
    public class LabVIEWModule : Module
    {
        internal LabVIEWModule(XElement element, SequenceFile sequenceFile, Step step)
            : base(element, sequenceFile, step)
        {
        }

        public LabVIEWCallTypes CallType => EnumAttr("CallType", LabVIEWCallTypes.VI);
        public LabVIEWVITypes VIType { get => EnumAttr("VIType", LabVIEWVITypes.Normal); set => SetAttr("VIType", value.ToString()); }
        public string VIPath { get => Attr("VIPath"); set => SetAttr("VIPath", value); }
        public string ClassPath { get => Attr("ClassPath"); set => SetAttr("ClassPath", value); }
        public string ProjectPath { get => Attr("ProjectPath"); set => SetAttr("ProjectPath", value); }
        public string CallName => Attr("CallName");
        public string NodeClassDataName => Attr("NodeClassDataName");
        public string BuildSpecificationName { get => Attr("BuildSpecificationName"); set => SetAttr("BuildSpecificationName", value); }
        public string OverrideBinaryProjectPath { get => Attr("OverrideBinaryProjectPath"); set => SetAttr("OverrideBinaryProjectPath", value); }
        public string OverrideBinaryVIPath { get => Attr("OverrideBinaryVIPath"); set => SetAttr("OverrideBinaryVIPath", value); }
        public string OverrideBinaryClassPath { get => Attr("OverrideBinaryClassPath"); set => SetAttr("OverrideBinaryClassPath", value); }

        public Module AsModule()
        {
            return this;
        }

        // A VI or class of a project is the project's item of that file name, wherever the project keeps it. Otherwise a
        // class member's VI is also looked for in the class file's folder.
        public bool GetVIAbsolutePath(out string absolutePath)
        {
            var classFolder = GetClassAbsolutePath(out var classPath) ? Path.GetDirectoryName(classPath) : null;
            absolutePath = LocateInProject(VIPath) ?? (classFolder == null ? Locate(VIPath) : Locate(VIPath, classFolder));
            return absolutePath != null;
        }

        public bool GetClassAbsolutePath(out string absolutePath)
        {
            absolutePath = LocateInProject(ClassPath) ?? Locate(ClassPath);
            return absolutePath != null;
        }

        public bool GetVIAbsolutePathEx(LabVIEWModuleOverrideTypes overrideType, out string absolutePath)
        {
            absolutePath = Locate(OverrideBinaryVIPath);
            return absolutePath != null;
        }

        public bool GetClassAbsolutePathEx(LabVIEWModuleOverrideTypes overrideType, out string absolutePath)
        {
            absolutePath = Locate(OverrideBinaryClassPath);
            return absolutePath != null;
        }

        public bool IsProjectValid(out string errorMessage)
        {
            var projectPath = Locate(ProjectPath);
            errorMessage = projectPath == null ? $"The LabVIEW project '{ProjectPath}' cannot be found." : string.Empty;
            try
            {
                if (projectPath != null && XDocument.Load(projectPath).Root.Name != "Project")
                {
                    errorMessage = $"The file '{projectPath}' is not a LabVIEW project.";
                }
            }
            catch (System.Exception e) when (e is XmlException || e is IOException)
            {
                errorMessage = $"The LabVIEW project '{projectPath}' cannot be read: {e.Message}";
            }

            return errorMessage.Length == 0;
        }

        // Builds the packed library of the build specification: a file at <Bld_localDestDir>/<Bld_targetName> that lists
        // the project's item URLs.
        public bool BuildBinary()
        {
            var projectPath = Locate(ProjectPath) ?? throw StandIn.Fail($"The LabVIEW project '{ProjectPath}' cannot be found.");
            var project = StandIn.Load(projectPath, "Project", "LabVIEW project").Root;
            var specification = project.Descendants("Item").FirstOrDefault(item => (string)item.Attribute("Name") == BuildSpecificationName
                && (string)item.Parent.Attribute("Type") == "Build")
                ?? throw StandIn.Fail($"The LabVIEW project '{projectPath}' has no build specification '{BuildSpecificationName}'.");
            string Setting(string name) => specification.Elements("Property").FirstOrDefault(property => (string)property.Attribute("Name") == name)?.Value.Trim()
                ?? throw StandIn.Fail($"The build specification '{BuildSpecificationName}' in '{projectPath}' has no {name}.");

            var destination = FileLocator.Combine(Path.GetDirectoryName(projectPath), Setting("Bld_localDestDir"));
            Directory.CreateDirectory(destination);
            File.WriteAllLines(Path.Combine(destination, Setting("Bld_targetName")),
                project.Descendants("Item").Select(item => (string)item.Attribute("URL")).Where(url => url != null));
            return true;
        }

        // Writes the embedded VI to <folder>/<step name>.vi and returns that file's path in place of the folder.
        public void ExportVI(ref string path, int version)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var fileName = new string(Step.Name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) + ".vi";
            var filePath = Path.Combine(FileLocator.Normalize(path), fileName);
            File.WriteAllText(filePath, Element.Value);
            path = filePath;
        }

        // Replaces the embedded VI with the file's content, or clears it for "".
        public void ImportVI(string path, ImportVITypes type, int options)
        {
            Element.RemoveNodes();
            if (!string.IsNullOrEmpty(path))
            {
                Element.Add(new XText(File.ReadAllText(FileLocator.ToNative(path))));
            }
        }

        private string LocateInProject(string path)
        {
            var projectPath = string.IsNullOrEmpty(ProjectPath) || string.IsNullOrEmpty(path) ? null : Locate(ProjectPath);
            if (projectPath == null)
            {
                return null;
            }

            var fileName = Path.GetFileName(FileLocator.ToNative(path));
            var url = StandIn.Load(projectPath, "Project", "LabVIEW project").Root.Descendants("Item")
                .Select(item => (string)item.Attribute("URL"))
                .FirstOrDefault(itemUrl => itemUrl != null && string.Equals(Path.GetFileName(FileLocator.ToNative(itemUrl)), fileName, System.StringComparison.OrdinalIgnoreCase));
            return url == null ? null : Locate(FileLocator.Combine(Path.GetDirectoryName(projectPath), url));
        }

        private string Locate(string path, params string[] moreFolders)
        {
            return OwnerFile.Engine.Locate(path, OwnerFile, moreFolders);
        }
    }
}
