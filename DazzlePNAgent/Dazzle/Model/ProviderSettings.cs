/*
 * Holds one store's shortcut and install options, loaded from a registry key under
 * HKEY_CURRENT_USER. The constructor calls ReInit with no path, so a new instance has only the
 * defaults until ReInit is given a real key path. Each later call overwrites every property. Flags
 * are stored as strings and parsed through Read, and the start menu folder is screened by
 * EnsureDirectoryIsNotUnderStartup before it is kept.
 */
using System;
using System.Linq;
using Dazzle.Logger;
using Microsoft.Win32;

namespace Dazzle.Model
{
    /// <summary>
    /// A store's settings, read from its Properties key; a missing value keeps its default.
    /// </summary>
    public class ProviderSettings
    {
        public ProviderSettings()
        {
            // With a null path no key is opened, so every property takes the default written in
            // ReInit.
            ReInit(null);
        }

        public bool UseCategoryAsStartMenuPath { get; private set; }
        public bool UseCategoryAsDesktopPath { get; private set; }
        public bool UseDifferentPathsforStartmenuAndDesktop { get; private set; }
        /// <summary>
        /// Unlike the other flags, this one stays null when the value is missing, because ReInit
        /// gives it no default.
        /// </summary>
        public bool? PutShortcutsOnDesktop { get; private set; }
        public bool PutShortcutsInStartMenu { get; private set; }
        /// <summary>The folder under the start menu's Programs that holds the shortcuts.</summary>
        public string StartMenuRootUnderPrograms { get; private set; }
        public string DesktopRoot { get; private set; }
        /// <summary>Shortcut names; {0} is the app's name.</summary>
        public string StartMenuNameFormatString { get; private set; }
        public string DesktopNameFormatString { get; private set; }
        public bool DontCreateAddRemoveEntry { get; private set; }
        public bool AutoReinstallModifiedApps { get; private set; }
        public bool TreatAsMandatory { get; private set; }

        /// <summary>
        /// A start menu folder that does not lead into Startup, or null for a folder that does and
        /// for null or empty.
        /// </summary>
        public static string EnsureDirectoryIsNotUnderStartup(string dir)
        {
            if (string.IsNullOrEmpty(dir))
                return null;
            // Both slash kinds split the path and empty pieces are dropped, so "/Apps//Tools/"
            // becomes "Apps\Tools" and "\\" leaves no parts at all.
            string[] parts = dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A ".." piece is refused as well, so "Apps\..\..\x" returns null just as
            // "Apps\Startup" does.
            if (parts.Length == 0 || parts.Any(p => p.Equals("Startup", StringComparison.OrdinalIgnoreCase) || p == ".."))
                return null;
            return string.Join(@"\", parts);
        }

        /// <summary>Reloads the settings from HKEY_CURRENT_USER\registryPathUnderCU.</summary>
        public void ReInit(string registryPathUnderCU)
        {
            RegistryKey key = null;
            // Only opening the key is guarded: a failure is logged and key stays null, so the
            // defaults apply.
            try
            {
                if (registryPathUnderCU != null)
                    key = Registry.CurrentUser.OpenSubKey(registryPathUnderCU);
            }
            catch (Exception e)
            {
                Tracer.Misc.UninterestingError(e, "No settings at {0}", registryPathUnderCU);
            }
            // A using block accepts a null key, and the Read calls and ternaries below all treat
            // null as "take the default".
            using (key)
            {
                // A stored string other than true or false, in any case, makes bool.Parse in
                // ParseTriState throw, and that exception leaves ReInit, since only OpenSubKey is
                // guarded.
                UseCategoryAsStartMenuPath = Read(key, "UseCategoryAsStartMenuPath") ?? true;
                UseCategoryAsDesktopPath = Read(key, "UseCategoryAsDesktopPath") ?? false;
                UseDifferentPathsforStartmenuAndDesktop = Read(key, "UseDifferentPathsforStartmenuAndDesktop") ?? false;
                PutShortcutsOnDesktop = Read(key, "PutShortcutsOnDesktop");
                PutShortcutsInStartMenu = Read(key, "PutShortcutsInStartMenu") ?? false;
                // A value that is not a string, such as a DWORD, reads as null through "as string"
                // and so counts as missing.
                StartMenuRootUnderPrograms = EnsureDirectoryIsNotUnderStartup(key == null ? null : key.GetValue("StartMenuDir") as string);
                DesktopRoot = key == null ? null : key.GetValue("DesktopDir") as string;
                // The default "{0}" makes the shortcut name just the app's name.
                StartMenuNameFormatString = (key == null ? null : key.GetValue("StartMenuNameFormat") as string) ?? "{0}";
                DesktopNameFormatString = (key == null ? null : key.GetValue("DesktopNameFormat") as string) ?? "{0}";
                DontCreateAddRemoveEntry = Read(key, "DontCreateAddRemoveEntry") ?? false;
                AutoReinstallModifiedApps = Read(key, "AutoReinstallModifiedApps") ?? true;
                TreatAsMandatory = Read(key, "TreatAsMandatory") ?? false;
            }
        }

        /// <summary>
        /// Returns null for a missing key or value, and otherwise the tri-state parse of the stored
        /// string.
        /// </summary>
        private static bool? Read(RegistryKey key, string name)
        {
            return key == null ? null : (key.GetValue(name) as string).ParseTriState();
        }
    }
}
