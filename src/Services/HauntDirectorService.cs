/*
 * Drives the timing of sound and shadow hallucinations for the local player and shares some of
 * them with other players through Photon events. The plugin's per-frame Tick advances two
 * fractional progress counters. Their interval lengths come from the proximity service times a
 * random jitter. When a counter reaches 1, a clip or a shadow path is picked and either played
 * only locally or also broadcast. OnNewLevelStarted must run before each level to reset the
 * per-level flags and counters, and NotifyPlayerSpawnedInVehicle arms the delayed welcome-sound
 * decision that Tick later resolves. Incoming events on the same event code replay what another
 * client broadcast and push back the local timers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using DidYouSeeThatMod.Configuration;

namespace DidYouSeeThatMod.Services
{
    /// <summary>
    /// Director central de Hauntings (DidYouSeeThat).
    /// Gestiona una temporización independiente para alucinaciones sonoras y visuales,
    /// utilizando sonidos .ogg locales y sincronizándolos vía Photon RaiseEvent en partidas multijugador.
    /// </summary>
    public sealed class HauntDirectorService : IDisposable
    {
        private readonly ModConfig _config;
        private readonly SoundLibraryService _soundLibrary;
        private readonly TeamProximityService _proximityService;
        private readonly ShadowHallucinationService _shadowService;
        private readonly ManualLogSource _logger;

        /// <summary>
        /// All three sub-events travel under this one Photon event code. The first element of the
        /// payload array is the sub-event byte that OnPhotonEventReceived switches on.
        /// </summary>
        private const byte HauntPhotonEventCode = 177;
        private const byte SubEventWelcomeDecision = 1;
        private const byte SubEventGroupSound = 2;
        private const byte SubEventGroupShadow = 3;

        /// <summary>
        /// The progress counters are fractions of the current interval. A value of 0 means a
        /// trigger just happened, and 1 or more means the event fires on this Tick.
        /// </summary>
        private float _audioNormalizedProgress = 0f;
        private float _shadowNormalizedProgress = 0f;
        private bool _levelWelcomeEvaluated = false;
        private bool _receivedHostWelcomeDecision = false;
        private float _audioJitterMultiplier = 1f;
        private float _shadowJitterMultiplier = 1f;
        /// <summary>
        /// Starts far in the past so the first crouch of a session is not held back by the wake-up
        /// cooldown.
        /// </summary>
        private float _lastWakeUpTime = -999f;
        /// <summary>
        /// A value of -1 means the local player has not yet been seen in the vehicle this level,
        /// and the welcome check stays idle until it is set.
        /// </summary>
        private float _levelSpawnTimestamp = -1f;

        public HauntDirectorService(
            ModConfig config,
            SoundLibraryService soundLibrary,
            TeamProximityService proximityService,
            ShadowHallucinationService shadowService,
            ManualLogSource logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _soundLibrary = soundLibrary ?? throw new ArgumentNullException(nameof(soundLibrary));
            _proximityService = proximityService ?? throw new ArgumentNullException(nameof(proximityService));
            _shadowService = shadowService ?? throw new ArgumentNullException(nameof(shadowService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            ResetJitterMultipliers();

            // The handler is attached only if a networking client exists at construction, and
            // Dispose detaches it under the same condition.
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEventReceived;
            }
        }

        /// <summary>Libera recursos.</summary>
        public void Dispose()
        {
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEventReceived;
            }
        }

        /// <summary>Llamado al comenzar un nivel nuevo.</summary>
        public void OnNewLevelStarted()
        {
            // Clearing both flags re-arms the welcome logic, so each level gets one fresh welcome
            // decision.
            _levelWelcomeEvaluated = false;
            _receivedHostWelcomeDecision = false;
            _levelSpawnTimestamp = -1f;

            // The counters start partway through their first interval rather than at zero. The
            // first sound therefore comes after 75–95% of a full interval, and the first shadow
            // after 65–90%.
            _audioNormalizedProgress = UnityEngine.Random.Range(0.05f, 0.25f);
            _shadowNormalizedProgress = UnityEngine.Random.Range(0.10f, 0.35f);
            ResetJitterMultipliers();
        }

        /// <summary>
        /// Llamado cuando el jugador local aparece físicamente sobre la plataforma del vehículo al inicio de un nuevo nivel.
        /// </summary>
        public void NotifyPlayerSpawnedInVehicle()
        {
            // The call is ignored once the welcome has been decided for this level, outside
            // levels, and in menus.
            if (!_config.Enabled.Value || _levelWelcomeEvaluated) return;
            if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsLobbyMenu() || SemiFunc.IsMainMenu()) return;

            // Only the first spawn notice of a level sets the timestamp. Later calls keep the
            // original time, so the welcome delay is measured from the first notice.
            if (_levelSpawnTimestamp < 0f)
            {
                _levelSpawnTimestamp = Time.time;
            }
        }

        /// <summary>
        /// Llamado cuando el jugador local entra en estado de agachado.
        /// Tiene una probabilidad configurable de activar "wake-up.ogg" con cooldown.
        /// </summary>
        public void OnLocalPlayerCrouched()
        {
            if (!_config.Enabled.Value) return;
            if (SemiFunc.IsMainMenu() || SemiFunc.IsSplashScreen() || SemiFunc.RunIsLobbyMenu()) return;

            float now = Time.time;
            // The cooldown counts from the last crouch that actually played the sound, not from
            // the last crouch. Crouches during the cooldown neither play nor roll.
            if (now - _lastWakeUpTime < _config.WakeUpCooldownSeconds.Value) return;

            // Because of the clamp, a configured chance above 1 plays on every crouch outside the
            // cooldown, and a negative one behaves like 0.
            float wakeUpChance = Mathf.Clamp01(_config.WakeUpCrouchChance.Value);
            if (UnityEngine.Random.value <= wakeUpChance)
            {
                _lastWakeUpTime = now;
                _soundLibrary.PlayWakeUpSound();
                _logger.LogDebug($"Activado sonido personal 'wake-up.ogg' al agacharse (10% chance).");
            }
        }

        /// <summary>Actualiza el progreso de los temporizadores en cada frame.</summary>
        public void Tick(float deltaTime)
        {
            if (!_config.Enabled.Value) return;

            // Without an active local player nothing advances, including the welcome check, so the
            // timers pause rather than accumulate.
            if (!TeamProximityService.TryGetActiveLocalPlayer(out PlayerAvatar? localPlayer))
            {
                return;
            }

            TickVehicleWelcomeCheck();

            float isolationFactor = _proximityService.GetIsolationFactor(localPlayer!);

            // 1. Progreso de Audio
            float audioTargetInterval = _proximityService.GetTargetAudioIntervalSeconds(isolationFactor);
            // The effective interval is the proximity-based target times the jitter, floored at 8
            // seconds. A 40 s target with jitter 1.1 gives 44 s, so at 60 fps each frame adds
            // about 0.0167/44 ≈ 0.00038. A 5 s target with jitter 0.9 would give 4.5 s and is
            // raised to 8 s.
            float activeAudioInterval = Mathf.Max(8.0f, audioTargetInterval * _audioJitterMultiplier);
            _audioNormalizedProgress += deltaTime / activeAudioInterval;

            if (_audioNormalizedProgress >= 1.0f)
            {
                // The counter and jitter reset before the trigger runs, so the cycle restarts even
                // when the library has no general sounds and nothing plays.
                _audioNormalizedProgress = 0f;
                _audioJitterMultiplier = UnityEngine.Random.Range(0.85f, 1.15f);
                TriggerRandomGeneralAudio(localPlayer!, isolationFactor);
            }

            // 2. Progreso de Sombras
            float shadowTargetInterval = _proximityService.GetTargetShadowIntervalSeconds(isolationFactor);
            float activeShadowInterval = Mathf.Max(8.0f, shadowTargetInterval * _shadowJitterMultiplier);
            _shadowNormalizedProgress += deltaTime / activeShadowInterval;

            if (_shadowNormalizedProgress >= 1.0f)
            {
                // Unlike audio, the shadow cycle only restarts when a trajectory was found and a
                // shadow spawned.
                bool triggered = TriggerShadowHallucination(localPlayer!, isolationFactor);
                if (triggered)
                {
                    _shadowNormalizedProgress = 0f;
                    _shadowJitterMultiplier = UnityEngine.Random.Range(0.85f, 1.15f);
                }
                else
                {
                    // On failure the counter drops to 0.92, so the next attempt comes after 8% of
                    // the interval instead of every frame. For a 50 s interval that is a retry
                    // after 4 seconds.
                    _shadowNormalizedProgress = 0.92f;
                }
            }
        }

        /// <summary>Chequea si ha transcurrido el tiempo de carga del vehículo para evaluar el sonido de bienvenida.</summary>
        private void TickVehicleWelcomeCheck()
        {
            if (_levelWelcomeEvaluated || _levelSpawnTimestamp < 0f) return;

            float elapsed = Time.time - _levelSpawnTimestamp;
            // The host decides after 1.4 s, while other clients wait until 2.6 s so the host's
            // decision event has time to arrive. If that event arrives first, the receive handler
            // has already set _levelWelcomeEvaluated and this method returns at the top.
            if (SemiFunc.IsMasterClientOrSingleplayer() && elapsed >= 1.4f)
            {
                _levelWelcomeEvaluated = true;
                EvaluateAndBroadcastWelcomeSound();
            }
            else if (!SemiFunc.IsMasterClientOrSingleplayer() && elapsed >= 2.6f)
            {
                _levelWelcomeEvaluated = true;
                // A client that has no decision from the host by this point rolls the welcome
                // chance by itself.
                if (!_receivedHostWelcomeDecision)
                {
                    float chance = Mathf.Clamp01(_config.WelcomeSoundChance.Value);
                    if (UnityEngine.Random.value <= chance)
                    {
                        _soundLibrary.PlayWelcomeSound();
                        _logger.LogDebug("Activado 'welcome.ogg' al iniciar partida en el vehículo (roll local 25%).");
                    }
                }
            }
        }

        /// <summary>Evalúa aleatoriedad personal/grupal de saludo de bienvenida y notifica vía Photon.</summary>
        private void EvaluateAndBroadcastWelcomeSound()
        {
            float chance = Mathf.Clamp01(_config.WelcomeSoundChance.Value);
            // One roll decides whether anyone hears the welcome. In multiplayer that roll chooses
            // between a random group of receivers and an empty receiver list.
            bool isGroupWelcome = UnityEngine.Random.value <= chance;

            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null)
            {
                if (isGroupWelcome)
                {
                    _soundLibrary.PlayWelcomeSound();
                    _logger.LogDebug("Activado 'welcome.ogg' al iniciar partida en el vehículo (Singleplayer 25%).");
                }
                return;
            }

            var players = PhotonNetwork.PlayerList;
            if (players == null || players.Length == 0) return;

            var receiverIds = new List<int>();
            if (isGroupWelcome)
            {
                // Random.Range with int bounds excludes the upper bound, so the count runs from 1
                // to the player count inclusive. With 4 players, anywhere from 1 to 4 distinct
                // actors are drawn, with no repeats because each pick is removed from the copy.
                int numReceivers = UnityEngine.Random.Range(1, players.Length + 1);
                var shuffledPlayers = new List<Player>(players);
                for (int i = 0; i < numReceivers && shuffledPlayers.Count > 0; i++)
                {
                    int index = UnityEngine.Random.Range(0, shuffledPlayers.Count);
                    receiverIds.Add(shuffledPlayers[index].ActorNumber);
                    shuffledPlayers.RemoveAt(index);
                }
            }

            // The decision is sent reliably even when the list is empty, so each receiving client
            // marks the welcome as decided and skips its own fallback roll.
            object[] eventData = new object[] { SubEventWelcomeDecision, receiverIds.ToArray() };
            var raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(HauntPhotonEventCode, eventData, raiseEventOptions, SendOptions.SendReliable);

            // A missing local player maps to -1, which no actor number in the list matches, so
            // nothing plays.
            int localActorNumber = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            if (receiverIds.Contains(localActorNumber))
            {
                _soundLibrary.PlayWelcomeSound();
                _logger.LogDebug($"Activado 'welcome.ogg' en el vehículo para {receiverIds.Count} jugador(es) del equipo.");
            }
        }

        private void TriggerRandomGeneralAudio(PlayerAvatar localPlayer, float isolationFactor)
        {
            if (!_soundLibrary.HasGeneralSounds) return;
            string clipKey = _soundLibrary.PickRandomGeneralClipKey();
            if (string.IsNullOrEmpty(clipKey)) return;

            bool triggerAsGroup = ShouldTriggerAsGroupEvent(isolationFactor);
            bool isEnvironmental = _soundLibrary.IsEnvironmentalClip(clipKey);

            if (triggerAsGroup)
            {
                // Group sounds use a slightly closer ring (3.5–9.5 m) than personal environmental
                // ones (4.5–11.5 m). The sender plays the same clip at the same world position and
                // volume that receivers use.
                Vector3 envPos = ComputeEnvironmentalAudioPosition(localPlayer, 3.5f, 9.5f);
                BroadcastGroupSound(clipKey, envPos);
                _soundLibrary.PlayWorldSpatialSound(clipKey, envPos, 0.95f);
                _logger.LogDebug($"Sonido grupal '{clipKey}.ogg' reproducido para el equipo.");
            }
            else
            {
                if (isEnvironmental)
                {
                    Vector3 envPos = ComputeEnvironmentalAudioPosition(localPlayer, 4.5f, 11.5f);
                    _soundLibrary.PlayWorldSpatialSound(clipKey, envPos, 0.92f);
                }
                else
                {
                    // Non-environmental clips get a small offset: within 0.55 sideways and a
                    // negative z between -0.35 and -0.75. The offset is passed as-is rather than
                    // added to the player position.
                    float relX = UnityEngine.Random.Range(-0.55f, 0.55f);
                    float relZ = UnityEngine.Random.Range(-0.75f, -0.35f);
                    Vector3 closePos = new Vector3(relX, UnityEngine.Random.Range(-0.1f, 0.15f), relZ);
                    _soundLibrary.PlayCloseHallucinationSound(clipKey, closePos, 0.9f);
                }
                _logger.LogDebug($"Sonido personal '{clipKey}.ogg' reproducido (aislamiento={isolationFactor:F2}).");
            }
        }

        private bool TriggerShadowHallucination(PlayerAvatar localPlayer, float isolationFactor)
        {
            if (!_shadowService.TryFindShadowTrajectory(localPlayer, out Vector3 startPos, out Vector3 endPos, out float duration))
            {
                return false;
            }

            // The model and its entity index are chosen once, and the same pair is both broadcast
            // and spawned locally.
            ShadowModelKind model = _shadowService.PickRandomModel(out int modelEntityIndex);
            bool triggerAsGroup = ShouldTriggerAsGroupEvent(isolationFactor);

            if (triggerAsGroup)
            {
                BroadcastGroupShadow(model, modelEntityIndex, startPos, endPos, duration);
            }

            _shadowService.SpawnShadow(model, modelEntityIndex, startPos, endPos, duration);
            _logger.LogDebug($"Sombra ({model}, grupal={triggerAsGroup}) generada por {duration:F1}s (aislamiento={isolationFactor:F2}).");
            return true;
        }

        private bool ShouldTriggerAsGroupEvent(float isolationFactor)
        {
            // Group events need a multiplayer room with more than one player; otherwise the result
            // is always a personal event.
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1)
            {
                return false;
            }

            float baseGroupChance = Mathf.Clamp01(_config.GroupEventChance.Value);
            // High isolation lowers the group chance to 40% of the configured value. For example,
            // a base of 0.3 becomes 0.12 once the factor exceeds 0.75.
            float groupChance = isolationFactor > 0.75f ? baseGroupChance * 0.4f : baseGroupChance;

            return UnityEngine.Random.value <= groupChance;
        }

        private static Vector3 ComputeEnvironmentalAudioPosition(PlayerAvatar localPlayer, float minDistance, float maxDistance)
        {
            // The listener transform is preferred for facing, with the avatar transform as
            // fallback. The returned position itself always starts from the avatar.
            Transform? listener = SoundLibraryService.ResolveLocalListenerTransform() ?? localPlayer.transform;
            Vector3 localForward = Vector3.ProjectOnPlane(listener.forward, Vector3.up).normalized;
            // Looking almost straight up or down leaves a near-zero horizontal forward, so world
            // forward is used instead to keep the direction defined.
            if (localForward.sqrMagnitude < 0.01f)
            {
                localForward = Vector3.forward;
            }

            // Rotating the flattened forward by 95–265 degrees about the vertical axis places the
            // source in the rear half around the listener, with 180 directly behind. The result
            // sits 1.2 m above the avatar's position at the chosen distance.
            float angle = UnityEngine.Random.Range(95f, 265f);
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * localForward;
            float distance = UnityEngine.Random.Range(minDistance, maxDistance);

            return localPlayer.transform.position + (Vector3.up * 1.2f) + (dir * distance);
        }

        private static void BroadcastGroupSound(string clipKey, Vector3 worldPos)
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null) return;
            object[] eventData = new object[] { SubEventGroupSound, clipKey, worldPos };
            var raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // Group sounds and shadows are sent unreliably, so a receiver may miss one; only the
            // welcome decision is sent reliably.
            PhotonNetwork.RaiseEvent(HauntPhotonEventCode, eventData, raiseEventOptions, SendOptions.SendUnreliable);
        }

        private static void BroadcastGroupShadow(ShadowModelKind modelKind, int entityIndex, Vector3 startPos, Vector3 endPos, float duration)
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null) return;
            // The model kind is sent as a byte and cast back on receipt. The receiver accepts the
            // payload only when each element has exactly the types listed here.
            object[] eventData = new object[] { SubEventGroupShadow, (byte)modelKind, entityIndex, startPos, endPos, duration };
            var raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(HauntPhotonEventCode, eventData, raiseEventOptions, SendOptions.SendUnreliable);
        }

        private void OnPhotonEventReceived(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != HauntPhotonEventCode) return;
            if (!_config.Enabled.Value) return;

            // Any payload that is not an object array, is empty, or does not start with a byte is
            // ignored without logging.
            object[] data = photonEvent.CustomData as object[] ?? Array.Empty<object>();
            if (data.Length == 0) return;

            if (!(data[0] is byte subEventCode)) return;

            switch (subEventCode)
            {
                case SubEventWelcomeDecision:
                    if (data.Length >= 2 && data[1] is int[] receiverIds)
                    {
                        // Receiving the decision marks the welcome as settled whether or not this
                        // client is in the list, so the 2.6 s fallback roll does not happen.
                        _receivedHostWelcomeDecision = true;
                        _levelWelcomeEvaluated = true;

                        int localActorNumber = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
                        for (int i = 0; i < receiverIds.Length; i++)
                        {
                            if (receiverIds[i] == localActorNumber)
                            {
                                _soundLibrary.PlayWelcomeSound();
                                return;
                            }
                        }
                    }
                    break;

                case SubEventGroupSound:
                    if (data.Length >= 3 && data[1] is string clipKey && data[2] is Vector3 worldPos)
                    {
                        _soundLibrary.PlayWorldSpatialSound(clipKey, worldPos, 0.95f);
                        // Hearing a shared sound caps the local counter at 0.45, so a personal
                        // sound cannot follow right after it. A counter at 0.9 drops to 0.45,
                        // while one at 0.2 is left alone.
                        _audioNormalizedProgress = Mathf.Min(_audioNormalizedProgress, 0.45f);
                    }
                    break;

                case SubEventGroupShadow:
                    if (data.Length >= 6 && data[1] is byte modelVal && data[2] is int entityIdx &&
                        data[3] is Vector3 start && data[4] is Vector3 end && data[5] is float dur)
                    {
                        _shadowService.SpawnShadow((ShadowModelKind)modelVal, entityIdx, start, end, dur);
                        _shadowNormalizedProgress = Mathf.Min(_shadowNormalizedProgress, 0.45f);
                    }
                    break;
            }
        }

        private void ResetJitterMultipliers()
        {
            // These initial jitters use a narrower range (0.88–1.12) than the 0.85–1.15 range
            // drawn after each trigger.
            _audioJitterMultiplier = UnityEngine.Random.Range(0.88f, 1.12f);
            _shadowJitterMultiplier = UnityEngine.Random.Range(0.88f, 1.12f);
        }
    }
}
