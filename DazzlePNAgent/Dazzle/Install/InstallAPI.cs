using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle.Logger;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>
    /// Installs an app for the current user: its registry entry under the Uninstall key, a
    /// shortcut file per start menu and desktop name holding the launch command line, and its file
    /// types under Software\Classes.
    /// </summary>
    public static class InstallAPI
    {
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string EntryPrefix = "Dazzle.";
        internal const string CtxIdValue = "CtxId";
        internal const string ProviderIdValue = "ProviderId";
        private const string ClassesKey = @"Software\Classes";
        private static readonly string[] KnownClientTypes = { "rade", "ica30", "content" };

        public static InstallerJob.Status Install(InstallerJob job)
        {
            using (Tracer.Install.Block("Install {0}", job.CtxId))
            {
                bool isPublished = false;
                var resource = job.Resource as ResourceProvider.ResourceImageCacheBase;
                bool configured = resource != null && resource.ResourceType == ResourceType.Content
                    ? ContentInstaller.ConfigureTemplate(job)
                    : XenAppInstaller.ConfigureTemplate(job, ref isPublished);
                if (!configured)
                    return InstallerJob.Status.NoSuitableClient;
                string commandLine = Utils.ToArgList(new[] { job.LauncherProgram }.Concat(job.LauncherProgramArgs));
                string name = Utils.StoreIdFromStoreName(job.CtxId);

                string iconFile = null;
                if (job.ProgramIcon != null && job.ProgramIcon.IconBytes.Length > 0)
                {
                    iconFile = Path.Combine(Config.SelfServiceAppDataFolder, "Icons", name + ".ico");
                    Directory.CreateDirectory(Path.GetDirectoryName(iconFile));
                    File.WriteAllBytes(iconFile, job.ProgramIcon.IconBytes);
                }

                string entryName = UninstallKey + @"\" + EntryPrefix + name;
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(entryName))
                {
                    entry.SetValue("DisplayName", job.ProgramName ?? "");
                    entry.SetValue("Comments", job.ProgramDescription ?? "");
                    entry.SetValue("DisplayIcon", iconFile ?? "");
                    entry.SetValue("DisplayOrder", job.DisplayOrder ?? "");
                    entry.SetValue("UninstallString", Utils.ToArgList(new[] { Config.SelfServiceProgram, "-uninstall", job.CtxId }));
                    entry.SetValue("LaunchCommandLine", commandLine);
                    entry.SetValue("ClientTypes", string.Join(",", job.ClientTypes));
                    entry.SetValue(CtxIdValue, job.CtxId);
                    entry.SetValue(ProviderIdValue, job.Resource.Provider.ID);
                    entry.SetValue("SystemComponent", job.CreateUninstallEntry ? 0 : 1, RegistryValueKind.DWord);
                    foreach (KeyValuePair<string, object> property in job.RegPropertiesToAdd)
                        entry.SetValue(property.Key, property.Value ?? "");
                }
                job.AddRemoveProgramsRegistryKey = entryName;

                WriteShortcut(Config.StartMenuFolder, job.StartMenuEntry.PathUnderProgramsMenu, job.StartMenuEntry.StartMenuName, commandLine);
                WriteShortcut(Config.DesktopFolder, job.StartMenuEntry.PathUnderDesktop, job.StartMenuEntry.DesktopName, commandLine);

                return Config.EnableFTA && RegisterFileTypes(job, commandLine, iconFile)
                    ? InstallerJob.Status.FTAModified : InstallerJob.Status.Success;
            }
        }

        private static void WriteShortcut(string root, string path, string name, string commandLine)
        {
            if (string.IsNullOrEmpty(name))
                return;
            string folder = Path.Combine(root, path ?? "");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".cmd"), commandLine + Environment.NewLine);
        }

        /// <summary>
        /// Registers a ProgID per file type and makes it the default of its extensions; true when
        /// an extension was taken from another program.
        /// </summary>
        private static bool RegisterFileTypes(InstallerJob job, string commandLine, string iconFile)
        {
            bool modified = false;
            foreach (FileType type in job.FileTypes)
            {
                string progId = EntryPrefix + job.ProgramName + "." + type.Name;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + @"\" + progId))
                {
                    key.SetValue("", type.Description ?? type.Name);
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", iconFile ?? "");
                    using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", commandLine + " " + (type.Parameters ?? "\"%1\""));
                }
                foreach (FileExtension extension in type.Extensions)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + @"\" + extension.Name))
                    {
                        var previous = key.GetValue("") as string;
                        modified |= !string.IsNullOrEmpty(previous) && !previous.StartsWith(EntryPrefix + job.ProgramName, StringComparison.OrdinalIgnoreCase);
                        key.SetValue("", progId);
                        using (RegistryKey openWith = key.CreateSubKey("OpenWithProgids"))
                            openWith.SetValue(progId, "");
                    }
                }
            }
            return modified;
        }

        /// <summary>The apps of the provider that are installed here.</summary>
        public static List<LocalResource> InstalledResources(string providerId)
        {
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                    return new List<LocalResource>();
                return uninstall.GetSubKeyNames()
                    .Where(name => name.StartsWith(EntryPrefix, StringComparison.OrdinalIgnoreCase))
                    .Select(name => new LocalResource(UninstallKey + @"\" + name))
                    .Where(local => local.ProviderId == providerId)
                    .ToList();
            }
        }

        /// <summary>A client type named among the keywords, or null.</summary>
        public static string ImpliedClientTypeFromKeywords(IEnumerable<string> keywords)
        {
            return keywords == null ? null
                : keywords.Select(k => k.ToLowerInvariant()).FirstOrDefault(k => KnownClientTypes.Contains(k));
        }

        /// <summary>Content opens here; an ica30 app needs the session client engine.</summary>
        public static bool HaveSuitableClient(IResource r, IList<string> clientTypes)
        {
            return clientTypes.Contains("content") || (clientTypes.Contains("ica30") && File.Exists(Config.SessionClientEngine));
        }
    }

    public static class XenAppInstaller
    {
        /// <summary>The command line that has the self-service program launch the resource.</summary>
        public static string GetIcaLaunchString(string rid, string inName, string extra, bool isPrelaunch)
        {
            var args = new List<string> { Config.SelfServiceProgram, "-launch", rid };
            if (isPrelaunch)
                args.Add("-prelaunch");
            string commandLine = Utils.ToArgList(args);
            return extra == null ? commandLine : commandLine + " " + extra;
        }

        /// <summary>Sets the launcher of a remote (ica30) or streamed (rade) app; false for other apps.</summary>
        public static bool ConfigureTemplate(InstallerJob job, ref bool isPublished)
        {
            if (!job.ClientTypes.Contains("ica30") && !job.ClientTypes.Contains("rade"))
                return false;
            job.LauncherProgram = Config.SelfServiceProgram;
            job.LauncherProgramArgs = new List<string> { "-launch", job.CtxId };
            isPublished = true;
            return true;
        }
    }

    public static class ContentInstaller
    {
        /// <summary>Sets the launcher that opens the content's address; false when it has none.</summary>
        public static bool ConfigureTemplate(InstallerJob job)
        {
            if (string.IsNullOrEmpty(job.ContentAddress))
                return false;
            job.LauncherProgram = Config.SelfServiceProgram;
            job.LauncherProgramArgs = new List<string> { "-open", job.ContentAddress };
            return true;
        }
    }

    /// <summary>The association of a file extension, as the current user sees it.</summary>
    public class DazzleFileTypeAssociation
    {
        private readonly string extension;

        public DazzleFileTypeAssociation(string extension)
        {
            this.extension = extension;
        }

        /// <summary>The ProgID that opens the extension, or null.</summary>
        public string DefaultApp
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension))
                    return key == null ? null : key.GetValue("") as string;
            }
        }

        /// <summary>Whether the app still offers to open the extension, though another program took its default.</summary>
        public bool IsFTAReinstall(string friendlyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension + @"\OpenWithProgids"))
            {
                return key != null && key.GetValueNames().Any(progId =>
                    progId.StartsWith(InstallAPI.EntryPrefix + friendlyName, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>The installer service of the application.</summary>
    public class Installer
    {
        /// <summary>
        /// The RadeDeployApp flag of an app's registry entry: null when unset, false when the app
        /// must not be used offline.
        /// </summary>
        public bool? GetRadeDeployApp_ByReg(string addRemoveProgramsRegistryKey)
        {
            if (addRemoveProgramsRegistryKey == null)
                return null;
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(addRemoveProgramsRegistryKey))
            {
                object value = entry == null ? null : entry.GetValue("RadeDeployApp");
                return value == null ? (bool?)null : Convert.ToBoolean(value);
            }
        }
    }
}
