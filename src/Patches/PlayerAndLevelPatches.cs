/*
 * Harmony postfixes forward three game events to the haunt director: the level generator
 * finishing, a player avatar spawning and an avatar starting to crouch. The spawn and crouch hooks
 * act only for the local avatar. All three do nothing until Initialize has stored the director and
 * config, and nothing while Enabled is false.
 */
using DidYouSeeThatMod.Configuration;
using DidYouSeeThatMod.Internal;
using DidYouSeeThatMod.Services;
using HarmonyLib;

namespace DidYouSeeThatMod.Patches
{
    /// <summary>
    /// Parches de Harmony que llevan al director el fin de la generación del nivel, la aparición
    /// del jugador local y el inicio de su agachado.
    /// </summary>
    [HarmonyPatch]
    public static class PlayerAndLevelPatches
    {
        private static HauntDirectorService? _director;
        private static ModConfig? _config;

        /// <summary>
        /// Must run before the hooked game methods are reached; until then IsActive is false and
        /// every postfix returns without effect.
        /// </summary>
        public static void Initialize(HauntDirectorService director, ModConfig config)
        {
            _director = director;
            _config = config;
        }

        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDone))]
        [HarmonyPostfix]
        private static void LevelGenerateDonePostfix()
        {
            if (IsActive())
            {
                _director!.OnNewLevelStarted();
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn))]
        [HarmonyPostfix]
        private static void PlayerAvatarSpawnPostfix(PlayerAvatar __instance)
        {
            if (IsActive() && PlayerAvatarAccess.IsLocal(__instance))
            {
                _director!.NotifyPlayerSpawnedInVehicle();
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.StartCrouch))]
        [HarmonyPostfix]
        private static void PlayerAvatarStartCrouchPostfix(PlayerAvatar __instance)
        {
            if (IsActive() && PlayerAvatarAccess.IsLocal(__instance))
            {
                _director!.OnLocalPlayerCrouched();
            }
        }

        private static bool IsActive() => _director != null && _config != null && _config.Enabled.Value;
    }
}
