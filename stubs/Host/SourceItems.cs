// Stand-in for the host program's source-item model (NationalInstruments.PackageBuilder.Engine): the files a
// discovery finds, how they depend on each other, and the transient dependencies plug-ins attach to them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.PackageBuilder.Engine
{
    // The plug-in's files spell the same kinds differently: DependencyFinder records the VIs, classes and containers of
    // a project as MainVI, and its override packed libraries and their calling-context projects as Alternative;
    // LvStager reads these as Normal and OverridePpl, SequenceFileStepUpdater the latter as Vi.
    public enum TransientDependencyType
    {
        MainVI,
        Normal = MainVI,
        Alternative,
        OverridePpl = Alternative,
        Vi = Alternative
    }

    public interface ITransientDependenciesContainer
    {
        ICollection<ITransientDependency> TransientDependencies { get; }
    }

    /// <summary>
    /// A file a source item needs that is not a source item of its own.
    /// </summary>
    public interface ITransientDependency : ITransientDependenciesContainer
    {
        string SourcePath { get; }
        TransientDependencyType TransientDependencyType { get; }
        bool ExistsOnDisk { get; }
    }

    public class TransientDependency : ITransientDependency
    {
        public TransientDependency(string sourcePath, TransientDependencyType type, bool existsOnDisk)
        {
            SourcePath = sourcePath;
            TransientDependencyType = type;
            ExistsOnDisk = existsOnDisk;
        }

        public string SourcePath { get; }
        public TransientDependencyType TransientDependencyType { get; }
        public bool ExistsOnDisk { get; }
        public ICollection<ITransientDependency> TransientDependencies { get; } = new List<ITransientDependency>();
    }

    public interface ISourceItem : ITransientDependenciesContainer
    {
        string AbsolutePath { get; }
        string Name { get; }
        IEnumerable<ISourceItem> DependentItems { get; }
        bool PluginWillStage { get; set; }
        IEnumerable<string> ExcludedDependentFiles { get; }
        void AddDependentItem(ISourceItem item);
        IEnumerable<ISourceItem> GetParentFileItems();
        IEnumerable<ISourceItem> GetDependentFileItems();
        bool TryFindTransientDependencyFromSourcePath(string sourcePath, out ITransientDependency dependency);
    }

    /// <summary>
    /// A file found by discovery, or a virtual item (e.g. a folder of a workspace) that only groups others.
    /// </summary>
    public sealed class SourceItem : ISourceItem
    {
        private readonly List<ISourceItem> _dependents = new List<ISourceItem>();
        private readonly List<SourceItem> _parents = new List<SourceItem>();

        public SourceItem(string absolutePath, bool isVirtual)
        {
            AbsolutePath = absolutePath;
            IsVirtual = isVirtual;
        }

        public string AbsolutePath { get; }
        public string Name => NiLongPath.GetFileName(AbsolutePath);
        public bool IsVirtual { get; }
        public bool PluginWillStage { get; set; }
        public IEnumerable<ISourceItem> DependentItems => _dependents;
        public ICollection<ITransientDependency> TransientDependencies { get; } = new List<ITransientDependency>();

        /// <summary>
        /// Dependencies the host leaves out of the packages (e.g. by a path exclusion).
        /// </summary>
        public List<string> ExcludedDependentFiles { get; } = new List<string>();

        IEnumerable<string> ISourceItem.ExcludedDependentFiles => ExcludedDependentFiles;

        /// <summary>
        /// Records item as a dependency of this item, and this item as its parent.
        /// </summary>
        public void AddDependentItem(ISourceItem item)
        {
            _dependents.Add(item);
            (item as SourceItem)?._parents.Add(this);
        }

        /// <summary>
        /// The items that depend on this one; a virtual parent stands for its own file parents.
        /// </summary>
        public IEnumerable<ISourceItem> GetParentFileItems()
        {
            return Collect(this, item => item._parents);
        }

        /// <summary>
        /// The items this one depends on; a virtual dependent stands for its own file dependents.
        /// </summary>
        public IEnumerable<ISourceItem> GetDependentFileItems()
        {
            return Collect(this, item => item._dependents);
        }

        public bool TryFindTransientDependencyFromSourcePath(string sourcePath, out ITransientDependency dependency)
        {
            dependency = FindTransient(TransientDependencies, sourcePath);
            return dependency != null;
        }

        // The non-virtual items reached from start through next, passing through virtual ones; each once.
        private static List<ISourceItem> Collect(SourceItem start, Func<SourceItem, IEnumerable<ISourceItem>> next)
        {
            var found = new List<ISourceItem>();
            var visited = new HashSet<ISourceItem> { start };
            var pending = new Stack<ISourceItem>(next(start).Reverse());
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                if (!visited.Add(item))
                {
                    continue;
                }

                if (item is SourceItem sourceItem && sourceItem.IsVirtual)
                {
                    foreach (var nextItem in next(sourceItem).Reverse())
                    {
                        pending.Push(nextItem);
                    }
                }
                else
                {
                    found.Add(item);
                }
            }

            return found;
        }

        private static ITransientDependency FindTransient(IEnumerable<ITransientDependency> dependencies, string sourcePath)
        {
            foreach (var dependency in dependencies)
            {
                var match = dependency.SourcePath.PathEquals(sourcePath)
                    ? dependency
                    : FindTransient(dependency.TransientDependencies, sourcePath);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
    }

    public interface ISourceItemCreator
    {
        bool SourceItemExists(string absolutePath);
        ISourceItem GetOrCreateItemReference(string absolutePath, bool isVirtual);
    }

    /// <summary>
    /// Keeps one source item per path (compared ignoring case).
    /// </summary>
    public sealed class SourceItemCreator : ISourceItemCreator
    {
        private readonly Dictionary<string, SourceItem> _items = new Dictionary<string, SourceItem>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<ISourceItem> Items => _items.Values;

        public bool SourceItemExists(string absolutePath)
        {
            return _items.ContainsKey(absolutePath);
        }

        public ISourceItem GetOrCreateItemReference(string absolutePath, bool isVirtual)
        {
            if (!_items.TryGetValue(absolutePath, out var item))
            {
                item = new SourceItem(absolutePath, isVirtual);
                _items.Add(absolutePath, item);
            }

            return item;
        }
    }
}
