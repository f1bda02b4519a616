using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace ZenviLor.TF2MinigunMod
{
    #region plugin

    [BepInPlugin("com.zenvilor.repo.tf2minigunmod", "TF2 Minigun Mod", "1.1.0")]
    public class TF2MinigunPlugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new("com.zenvilor.repo.tf2minigunmod");

        private void Awake()
        {
            // Applies every [HarmonyPatch] class in this assembly; both ItemGun prefixes depend on
            // this running before any gun updates.
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // Lists what was actually patched, so a renamed ShootLogic or Misfire shows up as a
            // missing log line.
            foreach (var method in harmony.GetPatchedMethods())
            {
                Logger.LogInfo($"Patched: {method.DeclaringType.Name}.{method.Name}");
            }
        }
    }

    #endregion
}

namespace ZenviLor.TF2MinigunMod.Patches
{
    #region patches

    /// <summary>
    /// While the Minigun logic is present on an ItemGun, the game's own click-to-fire path must do
    /// nothing; firing is driven by the Minigun logic instead.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootLogic")]
    static class ItemGun_ShootLogic_Patch
    {
        static bool Prefix(ItemGun __instance)
        {
            // Returning false skips the original ShootLogic, so any ItemGun carrying the Minigun
            // component never fires through the game's click path.
            return __instance.GetComponent<Behaviours.MinigunContinuousFireLogic>() == null;
        }
    }

    /// <summary>
    /// Same gate for the Minigun's misfire.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "Misfire")]
    static class ItemGun_Misfire_Patch
    {
        static bool Prefix(ItemGun __instance)
        {
            // Returning false skips the original Misfire; guns without the Minigun component keep
            // their normal misfire behaviour.
            return __instance.GetComponent<Behaviours.MinigunContinuousFireLogic>() == null;
        }
    }

    #endregion
}
