using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SpookScope.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpookScope.Tests
{
    /// <summary>
    /// One BepInEx load of the plug-in for the whole test process, in a fresh working directory;
    /// each scenario starts from a reset world. Child runs of the built example cover what needs a
    /// new process: the game's own loader and a config file edited before the start.
    /// </summary>
    internal static class Harness
    {
        private static readonly string BootLog;
        private static readonly ScenarioRunner Runner;

        static Harness()
        {
            Directory.SetCurrentDirectory(NewDirectory());
            ScenarioRunner runner = null;
            BootLog = Capture(() => runner = ScenarioRunner.Boot("bepinex"));
            Runner = runner;
        }

        public static string Boot => BootLog;

        public static string Play(string script)
        {
            return Capture(() =>
            {
                Runner.ResetWorld();
                Runner.Run(new StringReader(script));
            });
        }

        public static (string Output, string Dir) RunChild(string loader, string script, string configText = null)
        {
            string dir = NewDirectory();
            if (configText != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                File.WriteAllText(ConfigPath(dir), configText);
            }
            File.WriteAllText(Path.Combine(dir, "scenario.txt"), script);
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "SpookScope.Example.dll")}\" --loader {loader} scenario.txt")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, dir);
        }

        /// <summary>
        /// The blocks that each show printed, in order.
        /// </summary>
        public static string[] Shows(string output) => output.Split("-- frame").Skip(1).ToArray();

        public static string ConfigPath(string dir = ".") => Path.Combine(dir, "BepInEx", "config", "com.obdenex.contentwarning.spookscope.cfg");

        private static string NewDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "spookscope-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }
    }
}
