// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): workspace files.
//
// A workspace file (.tsw) is the stand-in's own plain XML; paths are relative to the workspace file's folder:
//     <Workspace>
//       <Project Path="Tests.tpj"/>                 <!-- a project file; may contain children -->
//       <Folder Name="Drivers">                     <!-- a folder: no path -->
//         <File Path="drivers/driver.dll"/>
//         <SequenceFile Path="Main.seq"/>
//         <CodeModule Path="x.vi"/>
//       </Folder>
//     </Workspace>
// The root workspace object is a file object for the workspace file itself; its children are the top-level elements.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public class WorkspaceFile : TestStandObject
    {
        private static readonly Dictionary<string, WorkspaceObjectTypes> Types = new Dictionary<string, WorkspaceObjectTypes>
        {
            ["Project"] = WorkspaceObjectTypes.WorkspaceObjectType_ProjectFile,
            ["Folder"] = WorkspaceObjectTypes.WorkspaceObjectType_Folder,
            ["File"] = WorkspaceObjectTypes.WorkspaceObjectType_File,
            ["SequenceFile"] = WorkspaceObjectTypes.WorkspaceObjectType_SequenceFile,
            ["CodeModule"] = WorkspaceObjectTypes.WorkspaceObjectType_CodeModule
        };

        internal WorkspaceFile(string path)
        {
            var fullPath = string.IsNullOrEmpty(path) ? path : FileLocator.Normalize(path);
            var root = StandIn.Load(fullPath, "Workspace", "workspace file").Root;
            RootWorkspaceObject = new WorkspaceObject(WorkspaceObjectTypes.WorkspaceObjectType_File, System.IO.Path.GetFileName(fullPath),
                fullPath, fullPath, Children(root, fullPath));
        }

        public WorkspaceObject RootWorkspaceObject { get; }

        private static List<WorkspaceObject> Children(XElement parent, string workspacePath)
        {
            var folder = System.IO.Path.GetDirectoryName(workspacePath);
            var children = new List<WorkspaceObject>();
            foreach (var element in parent.Elements())
            {
                var name = (string)element.Attribute("Name");
                var path = (string)element.Attribute("Path");
                if (!Types.TryGetValue(element.Name.LocalName, out var type) || string.IsNullOrEmpty(type == WorkspaceObjectTypes.WorkspaceObjectType_Folder ? name : path))
                {
                    throw StandIn.Fail($"The workspace file '{workspacePath}' is invalid: expected <Folder Name=\"...\"> or <Project|File|SequenceFile|CodeModule "
                        + $"Path=\"...\">; found <{element.Name} {string.Join(" ", element.Attributes())}>");
                }

                var absolutePath = type == WorkspaceObjectTypes.WorkspaceObjectType_Folder ? string.Empty : FileLocator.Combine(folder, path);
                children.Add(new WorkspaceObject(type, name ?? System.IO.Path.GetFileName(FileLocator.ToNative(path)), absolutePath, workspacePath,
                    Children(element, workspacePath)));
            }

            return children;
        }
    }

    public class WorkspaceObject : TestStandObject
    {
        private readonly string _absolutePath;
        private readonly List<WorkspaceObject> _children;

        internal WorkspaceObject(WorkspaceObjectTypes type, string displayName, string absolutePath, string workspacePath, List<WorkspaceObject> children)
        {
            ObjectType = type;
            DisplayName = displayName;
            _absolutePath = absolutePath;
            Path = workspacePath;
            _children = children;
        }

        public WorkspaceObjectTypes ObjectType { get; }

        public string DisplayName { get; }

        // The path of the workspace file the object belongs to.
        public string Path { get; }

        public int NumContainedObjects => _children.Count;

        public WorkspaceObject GetContainedObject(int index)
        {
            return _children[index];
        }

        // "" for a folder.
        public string GetAbsolutePath()
        {
            return _absolutePath;
        }
    }
}
