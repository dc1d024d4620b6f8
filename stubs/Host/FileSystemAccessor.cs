// Stand-in for the host program's file-system service (NationalInstruments.PackageBuilder.Engine): the
// interface plug-ins use and a plain implementation over System.IO.
using System;
using System.IO;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IFileSystemAccessor
    {
        bool FileExists(string path);
        bool IsFile(string path);
        void CopyFile(string source, string destination);
        void CreateDirectoryForFilePath(string filePath);
        void SetLastWriteTime(string path, DateTime time);
    }

    /// <summary>
    /// Paths may use '\' or '/'; they are normalized before they reach the disk.
    /// </summary>
    public sealed class FileSystemAccessor : IFileSystemAccessor
    {
        public bool FileExists(string path)
        {
            return File.Exists(path.NormalizePathSeparators());
        }

        // File.Exists is false for a directory, so this means "exists as a file".
        public bool IsFile(string path)
        {
            return File.Exists(path.NormalizePathSeparators());
        }

        public void CopyFile(string source, string destination)
        {
            File.Copy(source.NormalizePathSeparators(), destination.NormalizePathSeparators(), true);
        }

        public void CreateDirectoryForFilePath(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath.NormalizePathSeparators())));
        }

        public void SetLastWriteTime(string path, DateTime time)
        {
            File.SetLastWriteTime(path.NormalizePathSeparators(), time);
        }
    }
}
