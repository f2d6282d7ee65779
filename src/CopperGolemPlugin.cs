/*
 * Registers the mod's Harmony patches on load and removes them on destroy, and exposes the golem
 * range read from the core plugin. Each frame it checks the game's selected language and, when it
 * changes, registers French or English display texts for the withdrawal chest through
 * Localization's AddWord, found by reflection.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using AllaRio.ValheimCore;
namespace AllaRio.CopperGolem {
    [BepInPlugin(Guid, Name, Version), BepInDependency("allario.valheimcore", "1.0.8")]
    public sealed class CopperGolemPlugin : BaseUnityPlugin { public const string Guid="allario.coppergolem", Name="CopperGolem", Version="0.2.4"; Harmony harmony; internal static ManualLogSource Log; string localizedLanguage;
        internal static float Range => CorePlugin.CopperGolemRange;
        /// <summary>
        /// PatchAll applies every Harmony patch in this assembly under the Guid id, so
        /// UnpatchAll(Guid) in OnDestroy removes only this mod's patches.
        /// </summary>
        void Awake() { Log=Logger; harmony=new Harmony(Guid); harmony.PatchAll(); Logger.LogInfo("CopperGolem "+Version+" chargé avec ValheimCore 1.0.8."); }
        /// <summary>
        /// localizedLanguage starts null, so the first frame with a Localization instance registers
        /// the texts. After that AddWord runs again only when the language changes, even if the
        /// method lookup failed.
        /// </summary>
        void Update() { if(Localization.instance==null) return; string language=Localization.instance.GetSelectedLanguage(); if(language==localizedLanguage) return; localizedLanguage=language; var add=AccessTools.Method(typeof(Localization),"AddWord",new[]{typeof(string),typeof(string)}); if(add==null) return; bool french=language.StartsWith("French",StringComparison.OrdinalIgnoreCase); add.Invoke(Localization.instance,new object[]{"piece_withdrawer",french?"Coffre de retrait":"Withdrawal Chest"}); add.Invoke(Localization.instance,new object[]{"piece_withdrawer_description",french?"Affiche et retire les objets des stockages accessibles proches.":"Views and withdraws items from nearby accessible storage."}); } void OnDestroy(){harmony?.UnpatchAll(Guid);}
    }
}
