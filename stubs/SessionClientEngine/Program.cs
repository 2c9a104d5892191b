// Stand-in for the session client engine. Started with an ICA file, it prints where it would
// connect and which app it would start, then deletes the file, which carries a logon ticket, as
// the engine does once it has read it. No session is made.
using System;
using System.Collections.Generic;
using System.IO;

namespace SessionClientEngine
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: SessionClientEngine <file.ica>");
                return 2;
            }
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(args[0]))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections[line.Trim('[', ']')] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (section != null && line.Contains("="))
                    section[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            File.Delete(args[0]);

            Dictionary<string, string> servers;
            if (!sections.TryGetValue("ApplicationServers", out servers) || servers.Count == 0)
            {
                Console.Error.WriteLine("SessionClientEngine: the ICA file names no application");
                return 1;
            }
            foreach (string app in servers.Keys)
            {
                Dictionary<string, string> settings;
                string address = null, program = null;
                if (sections.TryGetValue(app, out settings))
                {
                    settings.TryGetValue("Address", out address);
                    settings.TryGetValue("InitialProgram", out program);
                }
                Console.WriteLine("SessionClientEngine: connect to {0} and start {1}", address ?? "(no address)", program ?? app);
            }
            return 0;
        }
    }
}
