using System;
using System.IO;
using Xunit.Sdk;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Runs a test body in a new AppDomain, as at a new game start: the options core's static state, the loaded
    /// assemblies and the engine stand-in's objects start anew, in an empty game folder of their own.
    /// </summary>
    public sealed class FreshGame : MarshalByRefObject
    {
        /// <summary>All that the game logged so far.</summary>
        public static StringWriter Log;
        public static string Root { get { return KSPUtil.ApplicationRootPath; } }

        public static void Run(Action body)
        {
            var domain = AppDomain.CreateDomain("game", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var game = (FreshGame)domain.CreateInstanceAndUnwrap(typeof(FreshGame).Assembly.FullName, typeof(FreshGame).FullName);
                string failure = game.Start(body);
                if (failure != null) throw new XunitException(failure);
            }
            finally { AppDomain.Unload(domain); }
        }

        private string Start(Action body)
        {
            string root = Path.Combine(Path.GetTempPath(), "koe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "GameData"));
            KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
            // The game loads Harmony from GameData before any add-on starts.
            typeof(HarmonyLib.Harmony).ToString();
            Log = new StringWriter();
            Console.SetOut(Log);
            try { body(); return null; }
            catch (Exception exception) { return exception + Environment.NewLine + "Game log:" + Environment.NewLine + Log; }
            finally { Directory.Delete(root, true); }
        }
    }
}
