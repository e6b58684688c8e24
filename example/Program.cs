/*
 * Reads the command line, boots a ScenarioRunner with the chosen loader and feeds it every line of
 * the scenario file, or of standard input when no file is named. It returns 2 on bad arguments or
 * a missing file, before anything is booted, and 0 after the input runs out.
 */
using System;
using System.IO;

namespace SpookScope.Example
{
    /// <summary>
    /// dotnet run --project example -- [--loader bepinex|vanilla] [SCENARIO]: boots the plug-in
    /// as the chosen host does and plays the scenario file, or standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string loader = "bepinex";
            string scenario = null;
            for (int i = 0; i < args.Length; i++)
            {
                // The word after --loader is taken only when it is bepinex or vanilla. Any other
                // value, a second scenario path or an unknown option falls to the usage line, so
                // "--loader foo" exits with 2.
                if (args[i] == "--loader" && i + 1 < args.Length && (args[i + 1] == "bepinex" || args[i + 1] == "vanilla"))
                {
                    loader = args[++i];
                }
                else if (scenario == null && !args[i].StartsWith("--"))
                {
                    scenario = args[i];
                }
                else
                {
                    Console.Error.WriteLine("usage: [--loader bepinex|vanilla] [SCENARIO]");
                    return 2;
                }
            }

            if (scenario != null && !File.Exists(scenario))
            {
                Console.Error.WriteLine("no scenario file " + scenario);
                return 2;
            }

            ScenarioRunner runner = ScenarioRunner.Boot(loader);
            using (TextReader reader = scenario != null ? File.OpenText(scenario) : Console.In)
            {
                runner.Run(reader);
            }
            return 0;
        }
    }
}
