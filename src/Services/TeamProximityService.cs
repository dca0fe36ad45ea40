using System;
using DidYouSeeThatMod.Configuration;
using UnityEngine;

namespace DidYouSeeThatMod.Services
{
    /// <summary>
    /// Mide lo lejos que está el jugador local de su equipo y de ello saca los intervalos de los
    /// sustos: cuanto más aislado, más frecuentes.
    /// </summary>
    public sealed class TeamProximityService
    {
        private readonly ModConfig _config;

        public TeamProximityService(ModConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>The local avatar while a level runs and it is not disabled.</summary>
        public static bool TryGetActiveLocalPlayer(out PlayerAvatar? player)
        {
            player = null;
            if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsLobbyMenu() || SemiFunc.IsMainMenu() || SemiFunc.IsSplashScreen())
            {
                return false;
            }

            var local = SemiFunc.PlayerAvatarLocal();
            if (local == null || local.isDisabled)
            {
                return false;
            }

            player = local;
            return true;
        }

        /// <summary>
        /// 0 beside a teammate, 1 at the isolation distance or farther, or with no teammate left.
        /// Disabled avatars do not count as company.
        /// </summary>
        public float GetIsolationFactor(PlayerAvatar localPlayer)
        {
            float nearest = float.MaxValue;
            var players = SemiFunc.PlayerGetList();
            for (int i = 0; players != null && i < players.Count; i++)
            {
                var other = players[i];
                if (other == null || other == localPlayer || other.isDisabled)
                {
                    continue;
                }

                nearest = Mathf.Min(nearest, Vector3.Distance(localPlayer.transform.position, other.transform.position));
            }

            return nearest == float.MaxValue ? 1f : Mathf.Clamp01(nearest / _config.IsolationDistance.Value);
        }

        public float GetTargetAudioIntervalSeconds(float isolationFactor) =>
            Mathf.Lerp(_config.AudioIntervalSeconds.Value, _config.IsolatedAudioIntervalSeconds.Value, isolationFactor);

        public float GetTargetShadowIntervalSeconds(float isolationFactor) =>
            Mathf.Lerp(_config.ShadowIntervalSeconds.Value, _config.IsolatedShadowIntervalSeconds.Value, isolationFactor);
    }
}
