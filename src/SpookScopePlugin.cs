/*
 * Acts as the BepInEx plugin entry point and starts the runtime twice: the static constructor
 * bootstraps without Harmony, and Awake sets up the logger and config before bootstrapping again
 * with Harmony patching enabled.
 */
using BepInEx;
using SpookScope.Config;

namespace SpookScope
{
    [ContentWarningPlugin("com.obdenex.contentwarning.spookscope", "1.0.1", true)]
    [BepInPlugin("com.obdenex.contentwarning.spookscope", "SpookScope", "1.0.1")]
    public sealed class SpookScopePlugin : BaseUnityPlugin
    {
        static SpookScopePlugin()
        {
            SpookScopeRuntime.Bootstrap(applyHarmonyManually: false);
        }

        private void Awake()
        {
            SpookScopeLog.BepLogger = Logger;
            ModSettings.BindBepInExConfig(Config);
            SpookScopeRuntime.Bootstrap(applyHarmonyManually: true);
        }
    }
}
