/*
 * Loads as a BepInEx plug-in. Awake binds the range setting read through CopperGolemRange, default
 * 20, then applies every Harmony patch in this assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
namespace AllaRio.ValheimCore {
    [BepInPlugin("allario.valheimcore", "ValheimCore", "1.0.8")]
    public sealed class CorePlugin : BaseUnityPlugin { static ConfigEntry<float> range;
        public static float CopperGolemRange => range.Value;
        void Awake() { range=Config.Bind("CopperGolem","Range",20f,"Portée (m) des stockages que le Coffre de retrait affiche et vide."); new Harmony("allario.valheimcore").PatchAll(); Logger.LogInfo("ValheimCore 1.0.8 chargé."); }
    }
}
