// Stand-in for the host program's API: the plug-in interfaces and the file types they declare.
using System;
using System.IO;

namespace SMath.Manager
{
    public interface IPlugin
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public class AssemblyInfo
    {
        public AssemblyInfo(string name, Version version, Guid guid)
        {
            Version = version;
            Guid = guid;
        }

        public Version Version { get; }
        public Guid Guid { get; }
    }
}

namespace SMath.Control
{
    public interface IPluginHandleFileTypes
    {
        FileType[] FileTypesHandled { get; }
    }

    public interface IPluginSaveFileTypes
    {
        bool SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context);
    }

    public enum FileBehavior
    {
        ReadLocalizationFirst
    }

    public class FileType
    {
        public FileType(string description, string[] extensions, FileBehavior behavior)
        {
            Description = description;
            Extensions = extensions;
            Behavior = behavior;
        }

        public string Description { get; }
        public string[] Extensions { get; }
        public FileBehavior Behavior { get; }
    }

    public class FileContext
    {
        public FileContext(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public string Extension { get { return Path.GetExtension(FullName); } }
    }
}
