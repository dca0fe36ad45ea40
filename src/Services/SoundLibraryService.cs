using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DidYouSeeThatMod.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace DidYouSeeThatMod.Services
{
    /// <summary>
    /// Carga los .ogg de la carpeta Sounds junto al plugin y los reproduce: los personales
    /// (wake-up, welcome) en el oyente, y los generales cerca de la cabeza o en el mundo.
    /// </summary>
    public sealed class SoundLibraryService
    {
        private const string WakeUpClipKey = "wake-up";
        private const string WelcomeClipKey = "welcome";
        private const string EnvironmentalPrefix = "env_";

        private readonly ModConfig _config;
        private readonly ManualLogSource _logger;
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private readonly List<string> _generalClipKeys = new List<string>();

        public SoundLibraryService(ModConfig config, ManualLogSource logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool HasGeneralSounds => _generalClipKeys.Count > 0;

        /// <summary>
        /// Loads every .ogg in the Sounds folder beside the plugin DLL, keyed by file name without
        /// extension. A file that fails is skipped.
        /// </summary>
        public IEnumerator LoadAllSoundsCoroutine(string pluginLocation)
        {
            string soundsFolder = Path.Combine(Path.GetDirectoryName(pluginLocation) ?? string.Empty, "Sounds");
            if (!Directory.Exists(soundsFolder))
            {
                _logger.LogWarning($"No existe la carpeta de sonidos: {soundsFolder}");
                yield break;
            }

            string[] files = Directory.GetFiles(soundsFolder, "*.ogg");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string key = Path.GetFileNameWithoutExtension(file);
                using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        _logger.LogWarning($"No se pudo cargar '{Path.GetFileName(file)}': {request.error}");
                        continue;
                    }

                    var clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = key;
                    _clips[key] = clip;
                    if (key != WakeUpClipKey && key != WelcomeClipKey)
                    {
                        _generalClipKeys.Add(key);
                    }
                }
            }

            _logger.LogInfo($"{_clips.Count} sonido(s) .ogg cargado(s) desde {soundsFolder}.");
        }

        /// <summary>A random general clip key, or an empty string when none is loaded.</summary>
        public string PickRandomGeneralClipKey() =>
            _generalClipKeys.Count == 0 ? string.Empty : _generalClipKeys[UnityEngine.Random.Range(0, _generalClipKeys.Count)];

        public bool IsEnvironmentalClip(string clipKey) =>
            clipKey != null && clipKey.StartsWith(EnvironmentalPrefix, StringComparison.OrdinalIgnoreCase);

        public void PlayWakeUpSound() => PlayAtListener(WakeUpClipKey);

        public void PlayWelcomeSound() => PlayAtListener(WelcomeClipKey);

        /// <summary>A fully 3D sound at a fixed world position.</summary>
        public void PlayWorldSpatialSound(string clipKey, Vector3 worldPos, float volume) =>
            PlayClip(clipKey, null, worldPos, volume, 1f);

        /// <summary>A fully 3D sound at an offset from the listener that moves with the head.</summary>
        public void PlayCloseHallucinationSound(string clipKey, Vector3 localOffset, float volume)
        {
            var listener = ResolveLocalListenerTransform();
            if (listener == null)
            {
                _logger.LogDebug($"Sin AudioListener para '{clipKey}'.");
                return;
            }

            PlayClip(clipKey, listener, localOffset, volume, 1f);
        }

        public static Transform? ResolveLocalListenerTransform()
        {
            var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            return listener != null ? listener.transform : null;
        }

        private void PlayAtListener(string clipKey) => PlayClip(clipKey, ResolveLocalListenerTransform(), Vector3.zero, 1f, 0f);

        /// <summary>
        /// Plays on a new GameObject, under the parent when there is one, destroyed when the clip
        /// ends.
        /// </summary>
        private void PlayClip(string clipKey, Transform? parent, Vector3 position, float volume, float spatialBlend)
        {
            if (!_config.Enabled.Value)
            {
                return;
            }

            if (!_clips.TryGetValue(clipKey, out var clip) || clip == null)
            {
                _logger.LogDebug($"Sonido '{clipKey}' no cargado.");
                return;
            }

            var soundObject = new GameObject($"DYST_Sound_{clipKey}");
            if (parent != null)
            {
                soundObject.transform.SetParent(parent, false);
                soundObject.transform.localPosition = position;
            }
            else
            {
                soundObject.transform.position = position;
            }

            var source = soundObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = spatialBlend;
            source.Play();
            UnityEngine.Object.Destroy(soundObject, clip.length + 0.1f);
        }
    }
}
