/*
 * Registers the plugin with the BepInEx loader for valheim.exe, binds three settings (an enabled
 * flag, a search radius clamped to 2–128 m with a default of 50, and a privacy switch) into static
 * fields that the patches read, then applies every Harmony patch in the assembly under the
 * plugin's id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace McCraftReach;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("valheim.exe")]
public class McCraftReachPlugin : BaseUnityPlugin
{
    public const string Guid = "fenbelia.valheim.mccraftreach";
    public const string Name = "McCraftReach";
    public const string Version = "1.0.0";

    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ConfigEntry<bool> ModEnabled;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<bool> RespectPrivacy;

    private void Awake()
    {
        Log = Logger;
        ModEnabled = Config.Bind("1 - General", "Enabled", true,
            "Craft and upgrade using materials from nearby containers, without pulling them out first.");
        Range = Config.Bind("1 - General", "Range", 50f,
            new ConfigDescription("Radius searched for containers, in meters.",
                new AcceptableValueRange<float>(2f, 128f)));
        RespectPrivacy = Config.Bind("1 - General", "RespectPrivacy", true,
            "Skip warded areas, private containers and group containers you don't own.");

        // Patching comes after the bindings because the patched methods read these static entries.
        new Harmony(Guid).PatchAll();
        Log.LogInfo($"{Name} {Version} loaded. Range: {Range.Value}m");
    }
}
