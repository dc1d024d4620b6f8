// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): environment files.
//
// An environment file (.tsenv) is the stand-in's own plain XML:
//     <Environment>
//       <Path Kind="TestStandPublicDocumentsDir">Public</Path>
//       <Path Kind="ComponentFilesSearchDir">Components</Path>
//     </Environment>
// Kind is one of TestStandPublicDocumentsDir, ApplicationDataDir, DefaultConfigurationDir, ComponentFilesSearchDir,
// AdapterLoadList; the text is a path relative to the environment file's folder (or absolute). An engine with the
// environment loaded returns these folders from GetTestStandPath.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public class EngineEnvironment : TestStandObject
    {
        private static readonly TestStandPaths[] Kinds =
        {
            TestStandPaths.TestStandPublicDocumentsDir, TestStandPaths.ApplicationDataDir, TestStandPaths.DefaultConfigurationDir,
            TestStandPaths.ComponentFilesSearchDir, TestStandPaths.AdapterLoadList
        };

        private Dictionary<TestStandPaths, string> _paths = new Dictionary<TestStandPaths, string>();
        private string _folder;

        // An empty path is the default environment: nothing to read.
        public void ReadFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var fullPath = FileLocator.Normalize(path);
            var paths = new Dictionary<TestStandPaths, string>();
            foreach (var entry in StandIn.Load(fullPath, "Environment", "environment file").Root.Elements())
            {
                var kindName = (string)entry.Attribute("Kind");
                var kinds = Kinds.Where(kind => kind.ToString() == kindName).ToList();
                if (entry.Name != "Path" || kinds.Count == 0)
                {
                    throw StandIn.Fail($"The environment file '{fullPath}' is invalid: expected <Path Kind=\"...\">path</Path> with a Kind of "
                        + $"{string.Join(", ", Kinds)}; found {entry}");
                }

                paths[kinds[0]] = entry.Value.Trim();
            }

            _paths = paths;
            _folder = Path.GetDirectoryName(fullPath);
        }

        // Returns the path as written in the file ("" when the file does not give it); only raw values are asked for.
        public string GetTestStandPath(TestStandPaths pathType, bool expand)
        {
            return _paths.TryGetValue(pathType, out var path) ? path : string.Empty;
        }

        // The full path the environment gives for a kind, or null.
        internal string GetResolvedPath(TestStandPaths pathType)
        {
            var path = GetTestStandPath(pathType, false);
            return path.Length == 0 ? null : FileLocator.Combine(_folder, path);
        }
    }

    public class EngineEnvironmentClass : EngineEnvironment
    {
    }
}
