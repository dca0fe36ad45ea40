/*
 * Narrower checks of the rules the jobs rest on: the crouch cooldown, silence when the plugin is
 * off or the player is dead, the isolation math, group haunts in a room, the shadow figure's
 * reactions and shape, the trajectory fallback and sound loading errors. Some tests build
 * TeamProximityService, ShadowHallucinationService or SoundLibraryService directly with the loaded
 * plugin's ModConfig, to call one method without waiting for the plugin's timers.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DidYouSeeThatMod.Services;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DidYouSeeThatMod.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public sealed class RuleTests : HostScene
    {
        [Fact]
        public void Crouch_CooldownKeepsASecondWakeUpAwayForTheConfiguredSeconds()
        {
            LoadPlugin("[Sounds]\nWakeUpCrouchChance = 1\nWakeUpCooldownSeconds = 10\n");
            StartLevel();
            // First wake-up at spawn; a crouch 2 seconds later is blocked, and one at about 10.1
            // seconds, past the 10-second cooldown, plays again.
            Local.StartCrouch();
            Run(2f);

            Local.StartCrouch();
            Assert.Empty(Playing("wake-up"));
            Run(8.1f);
            Local.StartCrouch();
            Assert.Single(Playing("wake-up"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoHaunts_WhenThePlayerTurnedThemOffOrIsDead(bool dead)
        {
            // With dead false the plugin is turned off in the file; with dead true it is on, but
            // the avatar is disabled right after spawn, before the welcome's delay runs out.
            LoadPlugin(dead ? "[Sounds]\nWelcomeSoundChance = 1\n" : "[General]\nEnabled = false\n[Sounds]\nWakeUpCrouchChance = 1\nWelcomeSoundChance = 1\n");
            StartLevel();
            Local.isDisabled = dead;
            if (!dead)
            {
                Local.StartCrouch();
                // A team sound that arrives while the plugin is off must stay silent as well.
                PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 177, CustomData = new object[] { (byte)2, "whisper", Vector3.zero } });
            }

            Run(60f);

            Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioSource>());
            Assert.Empty(Shadows());
        }

        [Fact]
        public void Isolation_ShortensTheIntervalsAsTheNearestLiveTeammateGetsFarther()
        {
            LoadPlugin();
            var proximity = new TeamProximityService(Plugin.ModConfig);
            var teammate = AddAvatar(false, new Vector3(6f, 0f, 0f));
            // This closer teammate is disabled and must be ignored, so the one 6 m away sets the
            // factor.
            AddAvatar(false, new Vector3(1f, 0f, 0f)).isDisabled = true;

            float isolation = proximity.GetIsolationFactor(Local);
            Assert.Equal(0.5f, isolation, 3);
            // With the default settings, an isolation of 0.5 gives these audio and shadow
            // intervals; at 30 m below the factor reaches its top of 1.
            Assert.Equal(32.5f, proximity.GetTargetAudioIntervalSeconds(isolation), 3);
            Assert.Equal(62.5f, proximity.GetTargetShadowIntervalSeconds(isolation), 3);

            teammate.transform.position = new Vector3(30f, 0f, 0f);
            Assert.Equal(1f, proximity.GetIsolationFactor(Local));
        }

        [Fact]
        public void Haunts_BesideATeammateInARoomAreSentToTheTeamAndPlayedAtTheSameSpot()
        {
            PhotonNetwork.JoinRoom(2, 1, true);
            // GroupEventChance 1 sends every haunt to the team while a teammate stands 1 m away.
            LoadPlugin("[General]\nGroupEventChance = 1\n[Sounds]\nWelcomeSoundChance = 0\n");
            AddAvatar(false, new Vector3(1f, 0f, 0f));
            StartLevel();

            // The first sent event of the given kind, or null while none has gone out.
            object[] SentHaunt(byte kind) => PhotonNetwork.SentEvents.Select(e => (object[])e.Content).FirstOrDefault(d => (byte)d[0] == kind)!;
            // Capped at 120 seconds of game time, so a haunt that never comes fails the asserts
            // instead of hanging the test.
            while (SentHaunt(2) == null && Time.time < 120f)
            {
                EngineLoop.Step(Frame);
            }

            var sound = SentHaunt(2);
            // The host plays its own sent sound at the sent spot: element 1 is the clip name,
            // element 2 the position.
            Assert.Equal((Vector3)sound[2], Assert.Single(Playing((string)sound[1])).transform.position);
            while (SentHaunt(3) == null && Time.time < 120f)
            {
                EngineLoop.Step(Frame);
            }

            Assert.Equal((Vector3)SentHaunt(3)[3], Assert.Single(Shadows()).position);
        }

        [Fact]
        public void ShadowFigure_VanishesFastWhenThePlayerWalksUpToIt()
        {
            LoadPlugin();
            StartLevel();
            var at = new Vector3(0f, 0f, 10f);
            // A figure 10 m ahead lasting 3 seconds; stepping to z 8, 2 m from it, must make it
            // vanish within 0.3 seconds rather than at its end.
            PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 177, CustomData = new object[] { (byte)3, (byte)0, -1, at, at, 3f } });
            Run(0.5f);
            Assert.Single(Shadows());

            Local.transform.position = new Vector3(0f, 0f, 8f);
            Run(0.3f);
            Assert.Empty(Shadows());
        }

        [Fact]
        public void ShadowFigure_CopiesASpawnedEnemyWithItsFeetOnTheFloorAndNoTallerThanTheLimit()
        {
            LoadPlugin();
            var enemy = new GameObject("Enemy").AddComponent<EnemyParent>();
            enemy.EnableObject = new GameObject("EnableObject");
            // The enemy body sits raised at y 3 and 30 m away, stretched to 1.95 on y; the copy
            // must stand on the floor at the given spot with its height ending at 2.6.
            enemy.EnableObject.transform.position = new Vector3(0f, 3f, 30f);
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.transform.SetParent(enemy.EnableObject.transform, false);
            body.transform.localScale = new Vector3(1f, 1.95f, 1f);
            new GameObject("EnemyDirector").AddComponent<EnemyDirector>().enemiesSpawned.Add(enemy);
            var at = new Vector3(0f, 0f, 10f);

            PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 177, CustomData = new object[] { (byte)3, (byte)1, 0, at, at, 3f } });

            var parts = Assert.Single(Shadows()).GetComponentsInChildren<MeshRenderer>(true);
            var figure = parts.Select(p => p.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
            Assert.Single(parts);
            Assert.Equal(0f, figure.min.y, 3);
            Assert.Equal(2.6f, figure.size.y, 3);
        }

        [Fact]
        public void ShadowTrajectory_FallsBackToRaysAheadAndFailsWhenAWallBlocksTheView()
        {
            LoadPlugin();
            var shadows = new ShadowHallucinationService(Plugin.ModConfig, new ManualLogSource("test"));
            // Without level points the service has to fall back on rays cast ahead.
            foreach (var point in UnityEngine.Object.FindObjectsOfType<LevelPoint>())
            {
                UnityEngine.Object.Destroy(point.gameObject);
            }

            Assert.True(shadows.TryFindShadowTrajectory(Local, out var start, out var end, out _));
            Assert.True(start.z > 5f && end.z > 5f, $"{start} to {end} is not ahead");

            // A full-width wall 3 m ahead, from y 0 to 4, hides every point ahead from the head at
            // 1.6 m, so the search must fail.
            AddBox(new Vector3(0f, 2f, 3f), new Vector3(10f, 4f, 0.5f));
            Assert.False(shadows.TryFindShadowTrajectory(Local, out _, out _, out _));
        }

        [Fact]
        public void LoadSounds_SkipsAFileThatFailsWithAWarningAndKeepsTheRest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dyst-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Sounds"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Sounds", "whisper.ogg"), Path.Combine(folder, "Sounds", "whisper.ogg"));
            // A text file named .ogg cannot decode, giving one failing file beside one good clip
            // copied from the test output.
            File.WriteAllText(Path.Combine(folder, "Sounds", "broken.ogg"), "not an ogg stream");
            LoadPlugin();
            var library = new SoundLibraryService(Plugin.ModConfig, new ManualLogSource("test"));

            var loading = library.LoadAllSoundsCoroutine(Path.Combine(folder, "DidYouSeeThatMod.dll"));
            while (loading.MoveNext())
            {
            }

            Assert.Contains("No se pudo cargar 'broken.ogg'", Log.ToString());
            // Only the good clip is left, so a random general pick can only return whisper.
            Assert.Equal("whisper", library.PickRandomGeneralClipKey());
        }
    }
}
