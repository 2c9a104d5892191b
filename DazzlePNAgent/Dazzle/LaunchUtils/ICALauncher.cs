using System;
using System.Diagnostics;
using System.IO;
using Dazzle.Logger;

namespace Dazzle.LaunchUtils
{
    /// <summary>What a launch needs: the ICA content and where it came from.</summary>
    public class LauncherContext
    {
        public string Content { get; set; }
        public string CmdLine { get; set; }
        public string StoreURL { get; set; }
        public string StoreSR { get; set; }
        public string Username { get; set; }
        /// <summary>Milliseconds since the Unix epoch, as text.</summary>
        public string LaunchTime { get; set; }
        /// <summary>Where the ICA file is written; empty for a file of the cache folder.</summary>
        public string FileLocation { get; set; }
    }

    public interface IICALauncher
    {
        void PrepareICA(LauncherContext context);
        void Launch(string url, string transactionId);
    }

    public static class ICALauncherFactory
    {
        public enum ICALauncherType
        {
            Selfservice
        }

        public static IICALauncher GetICALauncher(ICALauncherType type)
        {
            return new SessionClientEngineLauncher();
        }
    }

    /// <summary>
    /// Writes the ICA content to a file and starts the session client engine (Config.SessionClientEngine) with it.
    /// </summary>
    internal sealed class SessionClientEngineLauncher : IICALauncher
    {
        private string icaFile;

        public void PrepareICA(LauncherContext context)
        {
            if (string.IsNullOrEmpty(context.Content))
                throw new ArgumentException("There is no ICA content to launch");
            icaFile = string.IsNullOrEmpty(context.FileLocation)
                ? Path.Combine(Config.CacheDirectory, "launch-" + context.LaunchTime + "-" + Guid.NewGuid().ToString("N") + ".ica")
                : context.FileLocation;
            Directory.CreateDirectory(Path.GetDirectoryName(icaFile));
            File.WriteAllText(icaFile, context.Content);
        }

        public void Launch(string url, string transactionId)
        {
            Tracer.PNA.Trace("Launching {0} from {1}, transaction {2}", icaFile, url, transactionId);
            using (Process.Start(new ProcessStartInfo(Config.SessionClientEngine, Utils.Quote(icaFile)) { UseShellExecute = false }))
            {
            }
        }
    }

    public static class ICALaunchUtils
    {
        /// <summary>The app that the ICA file starts (its InitialProgram, without the leading '#'), or null.</summary>
        public static string GetInternalNameFromICAFileContent(string icaFileContent)
        {
            if (icaFileContent == null)
                return null;
            foreach (string line in icaFileContent.Split('\n'))
            {
                string[] pair = line.Trim().Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("InitialProgram", StringComparison.OrdinalIgnoreCase))
                    return pair[1].Trim().TrimStart('#');
            }
            return null;
        }
    }
}
