using System;
using System.IO;
using Xunit.Sdk;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Runs a test body in a new AppDomain, as at a new game start: the options core's static state, the loaded
    /// assemblies and the engine stand-in's objects start anew. The game folder is a new empty one, or the given one.
    /// </summary>
    public sealed class FreshGame : MarshalByRefObject
    {
        public static string Root { get { return KSPUtil.ApplicationRootPath; } }
        public static string ConfigText { get { return File.ReadAllText(Path.Combine(Root, Options)); } }

        /// <summary>Mono's AppDomain.CreateDomain can fail when two threads call it at once, so games run one at a time.</summary>
        private static readonly object gate = new object();

        /// <summary>Returns all that the game logged.</summary>
        public static string Run(Action body, string root = null)
        {
            bool temporary = root == null;
            root = root ?? NewFolder();
            lock (gate)
            {
                var domain = AppDomain.CreateDomain("game", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    var game = (FreshGame)domain.CreateInstanceAndUnwrap(typeof(FreshGame).Assembly.FullName, typeof(FreshGame).FullName);
                    string failure, log = game.Start(body, root, out failure);
                    if (failure != null) throw new XunitException(failure + Environment.NewLine + "Game log:" + Environment.NewLine + log);
                    return log;
                }
                finally
                {
                    AppDomain.Unload(domain);
                    if (temporary) Directory.Delete(root, true);
                }
            }
        }

        public const string Options = "GameData/KerbalOverEngineering/Options.cfg", KspcfSettings = "GameData/KSPCommunityFixes/Settings.cfg";

        /// <summary>Runs in a new game folder that holds the given files: a path under the folder, then its text.</summary>
        public static string RunWith(Action body, params string[] files)
        {
            string root = NewFolder();
            try
            {
                for (int index = 0; index < files.Length; index += 2) Write(root, files[index], files[index + 1]);
                return Run(body, root);
            }
            finally { Directory.Delete(root, true); }
        }

        private static void Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string NewFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "koe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "GameData"));
            return root;
        }

        private string Start(Action body, string root, out string failure)
        {
            KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
            // The game loads Harmony from GameData before any add-on starts.
            typeof(HarmonyLib.Harmony).ToString();
            var log = new StringWriter();
            Console.SetOut(log);
            failure = null;
            try { body(); }
            catch (Exception exception) { failure = exception.ToString(); }
            return log.ToString();
        }
    }
}
