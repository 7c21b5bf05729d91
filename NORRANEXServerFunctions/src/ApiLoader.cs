/*
 * Loads extension classes from assemblies in config/extensions and passes download events and
 * progress on to each of them. Load must run before the static forwarding methods, or the shared
 * list stays empty and those calls do nothing. The base class has empty defaults, so an extension
 * overrides only the hooks it needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NORRANEX.Server.Models;

namespace NORRANEX.Server.Functions
{
    // What an extension overrides; ApiLoader creates one of each such class it finds.
    public abstract class Extension
    {
        public virtual void DownloadStarted(object sender, DownloadStartEventArgs e) { }
        public virtual void DownloadComplete(object sender, DownloadCompleteEventArgs e) { }
        public virtual void SetProgress(double p) { }
    }

    public static class ApiLoader
    {
        static List<Extension> extensions = new List<Extension>();
        // Set when the program stops; the download loops end on it.
        public static volatile bool StartTermination;

        // Loads every assembly in config/extensions and creates its extensions.
        public static void Load()
        {
            string dir = Path.Combine("config", "extensions");
            // This is a no-op when the folder exists, and it keeps GetFiles from throwing on a
            // first run.
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(dir, "*.dll"))
            {
                // Only concrete subclasses are created, through their parameterless constructors.
                foreach (Type t in Assembly.LoadFrom(Path.GetFullPath(file)).GetTypes().Where(t => t.IsSubclassOf(typeof(Extension)) && !t.IsAbstract))
                    extensions.Add((Extension)Activator.CreateInstance(t));
            }
        }
        public static void DownloadStarted(object sender, DownloadStartEventArgs e)
        {
            // Extensions are called in load order on the caller's thread, and an exception from
            // one skips the rest.
            foreach (Extension x in extensions) x.DownloadStarted(sender, e);
        }
        public static void DownloadComplete(object sender, DownloadCompleteEventArgs e)
        {
            foreach (Extension x in extensions) x.DownloadComplete(sender, e);
        }
        public static void SetProgress(double p)
        {
            foreach (Extension x in extensions) x.SetProgress(p);
        }
    }
}
