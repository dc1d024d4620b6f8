// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine): the architecture swapper
// that tells which target roots move when a package changes architecture, and the filter that hides the
// roots a package's architecture cannot use.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IArchitectureSwapStrategy
    {
        IEnumerable<IRequiredTargetMove> RequiredMoves { get; }
    }

    /// <summary>
    /// Moves each 64-bit-only root the mapper knows to its 32-bit counterpart.
    /// </summary>
    public sealed class Swap64ToAnyStrategy : IArchitectureSwapStrategy
    {
        private readonly ITargetRootDirectoryMapper _mapper;

        public Swap64ToAnyStrategy(ITargetRootDirectoryMapper mapper)
        {
            _mapper = mapper;
        }

        public IEnumerable<IRequiredTargetMove> RequiredMoves => ArchitectureSwapper.Moves(_mapper, pair => (pair.Only64, pair.Only32));
    }

    /// <summary>
    /// Moves each 32-bit root that has a 64-bit-only counterpart to that counterpart.
    /// </summary>
    public sealed class SwapAnyTo64Strategy : IArchitectureSwapStrategy
    {
        private readonly ITargetRootDirectoryMapper _mapper;

        public SwapAnyTo64Strategy(ITargetRootDirectoryMapper mapper)
        {
            _mapper = mapper;
        }

        public IEnumerable<IRequiredTargetMove> RequiredMoves => ArchitectureSwapper.Moves(_mapper, pair => (pair.Only32, pair.Only64));
    }

    public interface IArchitectureSwapper
    {
        PackageArchitecture Architecture { get; set; }
        IEnumerable<IRequiredTargetMove> RequiredMoves { get; }
    }

    public sealed class ArchitectureSwapper : IArchitectureSwapper
    {
        private readonly IArchitectureSwapStrategy _swap64ToAny;
        private readonly IArchitectureSwapStrategy _swapAnyTo64;

        public ArchitectureSwapper(IArchitectureSwapStrategy swap64ToAny, IArchitectureSwapStrategy swapAnyTo64)
        {
            _swap64ToAny = swap64ToAny;
            _swapAnyTo64 = swapAnyTo64;
        }

        /// <summary>
        /// The architecture the package changes to.
        /// </summary>
        public PackageArchitecture Architecture { get; set; }

        public IEnumerable<IRequiredTargetMove> RequiredMoves =>
            (Architecture == PackageArchitecture.Is64Bit ? _swapAnyTo64 : _swap64ToAny).RequiredMoves;

        /// <summary>
        /// "windows_x64" and "windows_x86" name one architecture; anything else (e.g. "windows_all") is any.
        /// </summary>
        public static PackageArchitecture StringToArchitecture(string packageArchitecture)
        {
            if (string.Equals(packageArchitecture, "windows_x64", StringComparison.OrdinalIgnoreCase))
            {
                return PackageArchitecture.Is64Bit;
            }

            return string.Equals(packageArchitecture, "windows_x86", StringComparison.OrdinalIgnoreCase)
                ? PackageArchitecture.Is32Bit
                : PackageArchitecture.IsAny;
        }

        // The mapper's own root instances, so callers can compare them by reference.
        internal static IEnumerable<IRequiredTargetMove> Moves(ITargetRootDirectoryMapper mapper, Func<(string Only64, string Only32), (string From, string To)> direction)
        {
            return HostTargetRoots.ArchitecturePairs
                .Select(direction)
                .Select(move => new RequiredTargetMove(mapper.GetRootDirectoryOfLogicalName(move.From), mapper.GetRootDirectoryOfLogicalName(move.To)))
                .Where(move => move.Source != null && move.Destination != null)
                .ToList();
        }
    }

    public interface ITargetRootsFilter
    {
        string Architecture { get; set; }
        bool Filter(object item);
    }

    /// <summary>
    /// Hides 64-bit-only roots from packages that are not x64, and their 32-bit counterparts from x64
    /// packages. Every other item passes.
    /// </summary>
    public sealed class TargetRootsFilter : ITargetRootsFilter
    {
        public TargetRootsFilter(string architecture)
        {
            Architecture = architecture;
        }

        /// <summary>
        /// The package architecture string, e.g. "windows_x64"; read on every call of Filter.
        /// </summary>
        public string Architecture { get; set; }

        public bool Filter(object item)
        {
            if (!(item is TargetRootDirectory root))
            {
                return true;
            }

            var is64Bit = ArchitectureSwapper.StringToArchitecture(Architecture) == PackageArchitecture.Is64Bit;
            return !HostTargetRoots.ArchitecturePairs.Any(pair => HostTargetRoots.Is(root, is64Bit ? pair.Only32 : pair.Only64));
        }
    }
}
