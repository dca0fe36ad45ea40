/*
 * Binds thirteen settings in four sections (General, Sounds, Intervals, Shadows) and keeps each
 * returned ConfigEntry. Other code reads the entry's Value each time it needs it, as the patches
 * do with Enabled on every hook, rather than a copy taken at load.
 */
using BepInEx.Configuration;

namespace DidYouSeeThatMod.Configuration
{
    /// <summary>
    /// Valores del archivo .cfg del mod. BepInEx lee lo que el jugador escribió y guarda cada
    /// entrada con su descripción y su valor por defecto.
    /// </summary>
    public sealed class ModConfig
    {
        /// <summary>
        /// Section and key together name a stored value, so renaming either leaves a player's
        /// existing setting unread and the default applies.
        /// </summary>
        public ModConfig(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Activa o desactiva todas las alucinaciones.");
            // The 0-1 range for this and the other chances appears only in the description: no
            // range is passed to Bind, so a value is taken as written.
            GroupEventChance = config.Bind("General", "GroupEventChance", 0.5f, "Probabilidad (0-1) de que un susto se comparta con el equipo en multijugador.");

            WakeUpCrouchChance = config.Bind("Sounds", "WakeUpCrouchChance", 0.10f, "Probabilidad (0-1) de oír wake-up.ogg al agacharse.");
            WakeUpCooldownSeconds = config.Bind("Sounds", "WakeUpCooldownSeconds", 60f, "Segundos mínimos entre dos wake-up.ogg.");
            WelcomeSoundChance = config.Bind("Sounds", "WelcomeSoundChance", 0.25f, "Probabilidad (0-1) de oír welcome.ogg en el vehículo al empezar un nivel.");

            // Each interval comes in a near-team and an isolated form; with the defaults the
            // isolated one is shorter, 20 s against 45 s for sounds and 35 s against 90 s for
            // shadows.
            AudioIntervalSeconds = config.Bind("Intervals", "AudioIntervalSeconds", 45f, "Segundos entre sonidos cerca del equipo.");
            IsolatedAudioIntervalSeconds = config.Bind("Intervals", "IsolatedAudioIntervalSeconds", 20f, "Segundos entre sonidos estando aislado.");
            ShadowIntervalSeconds = config.Bind("Intervals", "ShadowIntervalSeconds", 90f, "Segundos entre sombras cerca del equipo.");
            IsolatedShadowIntervalSeconds = config.Bind("Intervals", "IsolatedShadowIntervalSeconds", 35f, "Segundos entre sombras estando aislado.");
            IsolationDistance = config.Bind("Intervals", "IsolationDistance", 12f, "Metros hasta el compañero más cercano a partir de los cuales el jugador está aislado del todo.");

            ShadowDurationMinSeconds = config.Bind("Shadows", "ShadowDurationMinSeconds", 1.5f, "Duración mínima de una sombra en segundos.");
            ShadowDurationMaxSeconds = config.Bind("Shadows", "ShadowDurationMaxSeconds", 3.5f, "Duración máxima de una sombra en segundos.");
            ShadowDirectGazeHoldSeconds = config.Bind("Shadows", "ShadowDirectGazeHoldSeconds", 0.6f, "Segundos que una sombra aguanta la mirada directa.");
        }

        /// <summary>
        /// Read through Value on every call by IsActive in the patches, so switching it off stops
        /// all three hooks without rebinding.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> GroupEventChance { get; }
        public ConfigEntry<float> WakeUpCrouchChance { get; }
        public ConfigEntry<float> WakeUpCooldownSeconds { get; }
        public ConfigEntry<float> WelcomeSoundChance { get; }
        public ConfigEntry<float> AudioIntervalSeconds { get; }
        public ConfigEntry<float> IsolatedAudioIntervalSeconds { get; }
        public ConfigEntry<float> ShadowIntervalSeconds { get; }
        public ConfigEntry<float> IsolatedShadowIntervalSeconds { get; }
        public ConfigEntry<float> IsolationDistance { get; }
        public ConfigEntry<float> ShadowDurationMinSeconds { get; }
        public ConfigEntry<float> ShadowDurationMaxSeconds { get; }
        public ConfigEntry<float> ShadowDirectGazeHoldSeconds { get; }
    }
}
