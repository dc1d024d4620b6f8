// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine and .Engine.Models): root
// directories, the mapper contracts, package architectures and the moves between target roots.
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine.Models;

namespace NationalInstruments.PackageBuilder.Engine.Models
{
    public enum PackageArchitecture
    {
        Is32Bit,
        Is64Bit,
        IsAny
    }
}

namespace NationalInstruments.PackageBuilder.Engine
{
    /// <summary>
    /// A folder known by a logical name such as "[Public Documents]".
    /// </summary>
    public class RootDirectory
    {
        public RootDirectory(string logicalName, string physicalPath)
        {
            LogicalName = logicalName;
            PhysicalPath = physicalPath;
        }

        public string LogicalName { get; }
        public string PhysicalPath { get; protected set; }
    }

    public interface ITargetRootDirectory
    {
        string LogicalName { get; }
        string NiPathName { get; }
    }

    /// <summary>
    /// A root that packages install into. NiPathName is the folder under the stage directory
    /// where the files of this root are staged.
    /// </summary>
    public class TargetRootDirectory : RootDirectory, ITargetRootDirectory
    {
        public TargetRootDirectory(string logicalName, string physicalPath, string niPathName, string tooltipHintPath)
            : base(logicalName, physicalPath)
        {
            NiPathName = niPathName;
            TooltipHintPath = tooltipHintPath;
        }

        public string NiPathName { get; protected set; }
        public string TooltipHintPath { get; protected set; }
    }

    /// <summary>
    /// Lookups take a logical name or a path that starts with one ("[Root]\a\b").
    /// </summary>
    public interface ITargetRootDirectoryMapper
    {
        IEnumerable<TargetRootDirectory> RootDirectories { get; }
        PackageArchitecture SystemArchitecture { get; }
        TargetRootDirectory GetRootDirectoryOfLogicalName(string logicalName);
        string GetNiPathNameFromLogicalName(string logicalName);
        string GetLogicalNameFromNiPath(string niPath);
        string GetTargetStagePath(string stageDirectory, string destinationRelativePath);
        string ConvertPhysicalPathToNiPathNamePath(string physicalPath, TargetRootDirectory targetRootDirectory, TargetRootDirectory oldTarget);
    }

    public interface ISourceRootDirectoryMapper
    {
    }

    /// <summary>
    /// Plug-ins call nothing on the source root mapper; the host hands this one in.
    /// </summary>
    public sealed class SourceRootDirectoryMapper : ISourceRootDirectoryMapper
    {
    }

    public interface IRequiredTargetMove
    {
        TargetRootDirectory Source { get; }
        TargetRootDirectory Destination { get; }
    }

    public sealed class RequiredTargetMove : IRequiredTargetMove
    {
        public RequiredTargetMove(TargetRootDirectory source, TargetRootDirectory destination)
        {
            Source = source;
            Destination = destination;
        }

        public TargetRootDirectory Source { get; }
        public TargetRootDirectory Destination { get; }
    }
}
