using System.Collections.Generic;
using Dazzle.Model;

namespace Dazzle.Install
{
    /// <summary>
    /// What one install makes: the app's registry entry, its shortcuts, its file types and the
    /// command that launches it.
    /// </summary>
    public class InstallerJob
    {
        public enum Status
        {
            Success,
            /// <summary>Installed, taking over file types that another program had.</summary>
            FTAModified,
            NoSuitableClient
        }

        public string CtxId { get; set; }
        public string ProgramName { get; set; }
        public string ProgramDescription { get; set; }
        public string DisplayOrder { get; set; }
        public string IDForRadeLaunch { get; set; }
        public string IDForICALaunch { get; set; }
        public string ContentAddress { get; set; }
        public StartMenuEntry StartMenuEntry { get; } = new StartMenuEntry();
        /// <summary>False hides the entry from Add/Remove Programs.</summary>
        public bool CreateUninstallEntry { get; set; } = true;
        public bool IsInitialSubscribe { get; set; }
        public IconFromRawBytes ProgramIcon { get; set; }
        public ICollection<FileType> FileTypes { get; } = new List<FileType>();
        public IResource Resource { get; set; }
        public IList<string> ClientTypes { get; set; } = new List<string>();
        /// <summary>Further values of the app's registry entry.</summary>
        public ICollection<KeyValuePair<string, object>> RegPropertiesToAdd { get; } = new List<KeyValuePair<string, object>>();
        /// <summary>The app's registry entry under HKEY_CURRENT_USER, once installed.</summary>
        public string AddRemoveProgramsRegistryKey { get; internal set; }
        public string LauncherProgram { get; internal set; }
        public IList<string> LauncherProgramArgs { get; internal set; } = new List<string>();
    }

    /// <summary>The shortcuts of an install; one is made for each name that is set.</summary>
    public class StartMenuEntry
    {
        public string PathUnderProgramsMenu { get; set; }
        public string PathUnderDesktop { get; set; }
        public string StartMenuName { get; set; }
        public string DesktopName { get; set; }
    }

    /// <summary>A program icon given as the bytes of an .ico file.</summary>
    public class IconFromRawBytes
    {
        public IconFromRawBytes(byte[] icoFileBytes, string name)
        {
            IconBytes = icoFileBytes;
            Name = name;
        }

        public byte[] IconBytes { get; }

        public string Name { get; }
    }

    public class FileType
    {
        public FileType(string name, string description, string parameters)
        {
            Name = name;
            Description = description;
            Parameters = parameters;
        }

        public string Name { get; }
        public string Description { get; }
        /// <summary>The arguments that pass the file to the app, such as "%1".</summary>
        public string Parameters { get; }
        public IList<FileExtension> Extensions { get; } = new List<FileExtension>();
    }

    public class FileExtension
    {
        public FileExtension(string name)
        {
            Name = name;
        }

        /// <summary>The extension with its dot, such as ".txt".</summary>
        public string Name { get; }
    }
}
