using BepInEx;
using HarmonyLib;
using UnityEngine;
using DidYouSeeThatMod.Configuration;
using DidYouSeeThatMod.Services;
using DidYouSeeThatMod.Patches;

namespace DidYouSeeThatMod
{
    /// <summary>
    /// Punto de entrada principal de Did You See That? para REPO.
    /// Orquesta ciclos de alucinaciones psicológicas atmosféricas en armonía con los sonidos
    /// .ogg de carga local (PC) y soporta la reproducción espacial de eventos en partida multijugador mediante Photon RaiseEvent.
    /// </summary>
    [BepInPlugin("com.user.repo.didyouseethat", "Did You See That?", "1.0.0")]
    public sealed class DidYouSeeThatPlugin : BaseUnityPlugin
    {
        private Harmony? _harmony;

        /// <summary>Instancia global del plugin.</summary>
        public static DidYouSeeThatPlugin? Instance { get; private set; }

        /// <summary>Configuración cargada del mod.</summary>
        public ModConfig ModConfig { get; private set; } = null!;

        // Servicios del mod
        private HauntDirectorService? _director;

        private void Awake()
        {
            // Set before the services and patches are built, so the static instance is already
            // available while they are constructed.
            Instance = this;

            // 1. Inicializar Configuración
            ModConfig = new ModConfig(Config);

            // 2. Inicializar Servicios
            var soundLibrary = new SoundLibraryService(ModConfig, Logger);
            var proximityService = new TeamProximityService(ModConfig);
            var shadowService = new ShadowHallucinationService(ModConfig, Logger);
            _director = new HauntDirectorService(ModConfig, soundLibrary, proximityService, shadowService, Logger);

            // 3. Inicializar Parches de Harmony
            PlayerAndLevelPatches.Initialize(_director, ModConfig);
            // This id matches the plugin GUID. UnpatchSelf in OnDestroy removes only the patches
            // registered under it.
            _harmony = new Harmony("com.user.repo.didyouseethat");
            // The patches receive the director before PatchAll, so a patched method never runs
            // without one.
            _harmony.PatchAll(typeof(PlayerAndLevelPatches));

            // 4. Cargar archivos .ogg locales de forma asíncrona
            StartCoroutine(soundLibrary.LoadAllSoundsCoroutine(Info.Location));

            Logger.LogInfo("Did You See That? v1.0.0 cargado correctamente.");
        }

        /// <summary>
        /// The director's timers advance only through this per-frame call.
        /// </summary>
        private void Update()
        {
            // Registrar el paso de tiempo en cada frame en el director de hauntings
            _director?.Tick(Time.deltaTime);
        }

        private void OnDestroy()
        {
            // Disposing removes the Photon event handler before the patches are removed.
            _director?.Dispose();
            _harmony?.UnpatchSelf();
        }
    }
}
