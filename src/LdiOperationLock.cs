using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// Serializes use of the LabVIEW distribution interface across the process. While held, it
    /// publishes the current operation and the distribution items of its group, so that LDI log
    /// messages raised meanwhile can be logged under that operation and mapped back to the items.
    /// Nested locks on the same thread restore the outer state when disposed.
    /// </summary>
    public sealed class LdiOperationLock : IDisposable
    {
        private static readonly object _lock = new object();
        private static Operation _operation = Operation.NonSpecificOperation;
        private static IDictionary<string, IDistributionItem> _distributionItemsBySourcePath = new Dictionary<string, IDistributionItem>();

        private readonly Operation _previousOperation;
        private readonly IDictionary<string, IDistributionItem> _previousDistributionItems;
        private bool _disposed;

        public LdiOperationLock(Operation operation, IDistributionGroup distributionGroup)
        {
            Monitor.Enter(_lock);
            _previousOperation = _operation;
            _previousDistributionItems = _distributionItemsBySourcePath;
            _operation = operation;
            _distributionItemsBySourcePath = IndexBySourcePath(distributionGroup);
        }

        /// <summary>
        /// The operation of the innermost lock held, or NonSpecificOperation when none is held.
        /// </summary>
        public static Operation Operation => _operation;

        public static bool ContainsDistributionItem(string path)
        {
            return path != null && _distributionItemsBySourcePath.ContainsKey(path);
        }

        /// <returns>The item whose source item has this path, or null.</returns>
        public static IDistributionItem GetDistributionItem(string path)
        {
            return path != null && _distributionItemsBySourcePath.TryGetValue(path, out var item) ? item : null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _operation = _previousOperation;
            _distributionItemsBySourcePath = _previousDistributionItems;
            _disposed = true;
            Monitor.Exit(_lock);
        }

        private static IDictionary<string, IDistributionItem> IndexBySourcePath(IDistributionGroup distributionGroup)
        {
            // The first item wins when two items share a source path that differs only in case.
            var items = new Dictionary<string, IDistributionItem>(StringComparer.OrdinalIgnoreCase);
            var distributionItems = distributionGroup?.Distributions.SelectMany(d => d.DistributionItems) ?? Enumerable.Empty<IDistributionItem>();
            foreach (var item in distributionItems.Where(di => di.SourceItem != null))
            {
                if (!items.ContainsKey(item.SourceItem.AbsolutePath))
                {
                    items.Add(item.SourceItem.AbsolutePath, item);
                }
            }

            return items;
        }
    }
}
