/*
 * End-to-end checks that drive the plugin as the loader and the game would and watch only its
 * visible effects: playing sources by clip name, objects named DYST_Shadow_, events recorded by
 * PhotonNetwork, Harmony's patch owners and the captured log. Team messages use event code 177,
 * and the first element of the content names the kind: 1 the welcome decision, 2 a sound, 3 a
 * shadow figure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DidYouSeeThatMod.Tests
{
    /// <summary>One test a job, run from the plugin as the loader and the game start it.</summary>
    public sealed class JobTests : HostScene
    {
        private static readonly System.Reflection.MethodInfo CrouchMethod = typeof(PlayerAvatar).GetMethod(nameof(PlayerAvatar.StartCrouch))!;

        [Fact]
        public void Load_WritesConfigPatchesTheGameAndLoadsTheSounds()
        {
            LoadPlugin();

            string cfg = File.ReadAllText(ConfigPath);
            // The defaults must be written into the file on first load; the log is matched on the
            // plugin's Spanish text, so rewording those messages breaks this test.
            Assert.Contains("WakeUpCrouchChance = 0.1", cfg);
            Assert.Contains("# Default value: 12", cfg);
            Assert.Contains("com.user.repo.didyouseethat", Harmony.GetPatchInfo(CrouchMethod)!.Owners);
            Assert.Contains("cargado correctamente", Log.ToString());
            Assert.Contains("4 sonido(s) .ogg cargado(s)", Log.ToString());
        }

        [Fact]
        public void Settings_TheNextStartUsesWhatThePlayerWrote()
        {
            LoadPlugin();
            string edited = File.ReadAllText(ConfigPath).Replace("WakeUpCrouchChance = 0.1", "WakeUpCrouchChance = 1");
            // The first plugin is destroyed before the second loads, so only the edited file
            // decides the value, and the file must keep the player's 1 rather than be reset.
            UnityEngine.Object.Destroy(Plugin.gameObject);

            LoadPlugin(edited);
            StartLevel();
            Local.StartCrouch();

            Assert.Equal(1f, Plugin.ModConfig.WakeUpCrouchChance.Value);
            Assert.Contains("WakeUpCrouchChance = 1", File.ReadAllText(ConfigPath));
            Assert.Single(Playing("wake-up"));
        }

        [Fact]
        public void Crouch_PlaysWakeUpAtTheListenerForTheLocalPlayerOnly()
        {
            LoadPlugin("[Sounds]\nWakeUpCrouchChance = 1\n");
            StartLevel();
            // A crouching teammate must not wake anyone; only the local avatar's crouch plays the
            // sound.
            AddAvatar(false, Vector3.one).StartCrouch();
            Assert.Empty(Playing("wake-up"));

            Local.StartCrouch();

            var source = Assert.Single(Playing("wake-up"));
            // Blend 0 makes the sound fully 2D, and the head as parent keeps it at the listener.
            Assert.Equal(0f, source.spatialBlend);
            Assert.Same(Head, source.transform.parent);
        }

        [Fact]
        public void Welcome_SinglePlayerHearsItAfterTheSpawnDelay()
        {
            LoadPlugin("[Sounds]\nWelcomeSoundChance = 1\n");
            StartLevel();

            // The welcome must land between 1.3 and 1.5 seconds after spawn.
            Run(1.3f);
            Assert.Empty(Playing("welcome"));
            Run(0.2f);
            Assert.Single(Playing("welcome"));
        }

        [Fact]
        public void Welcome_HostSendsItsDecisionAndPlaysWhenAmongTheReceivers()
        {
            // The asserts below treat this client as the host with actor number 1, since it plays
            // exactly when 1 is among the sent receivers.
            PhotonNetwork.JoinRoom(2, 1, true);
            LoadPlugin("[Sounds]\nWelcomeSoundChance = 1\n");
            StartLevel();
            Run(1.5f);

            var sent = Assert.Single(PhotonNetwork.SentEvents);
            var data = (object[])sent.Content;
            var receivers = (int[])data[1];
            Assert.Equal((byte)177, sent.Code);
            Assert.Equal((byte)1, data[0]);
            Assert.True(sent.Reliable);
            Assert.NotEmpty(receivers);
            Assert.Equal(receivers.Contains(1), Playing("welcome").Length == 1);
        }

        [Fact]
        public void Welcome_ClientPlaysWhenNamedAndRollsItselfOnlyWithoutADecision()
        {
            // As client actor 2 with no decision arriving, the plugin waits past the host's 1.5
            // seconds and rolls its own welcome between 2.5 and 2.7 seconds.
            PhotonNetwork.JoinRoom(2, 2, false);
            LoadPlugin("[Sounds]\nWelcomeSoundChance = 1\n");
            StartLevel();
            Run(2.5f);
            Assert.Empty(Playing("welcome"));
            Run(0.2f);
            Assert.Single(Playing("welcome"));

            Run(2f);
            StartLevel();
            // In the next level a decision naming actor 2 plays at once, and 3 seconds on, past
            // the self-roll window, no welcome is playing.
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 177, CustomData = new object[] { (byte)1, new[] { 2 } } });
            Assert.Single(Playing("welcome"));
            Run(3f);
            Assert.Empty(Playing("welcome"));
        }

        [Fact]
        public void SoundHaunt_ALonePlayerHearsGeneralSoundsBehindTheHeadAboutEveryTwentySeconds()
        {
            LoadPlugin("[Sounds]\nWelcomeSoundChance = 0\n");
            StartLevel();

            var heard = new Dictionary<AudioSource, Vector3>();
            // Two minutes at 60 frames a second; each source is recorded once, with its offset
            // from the head in the frame it first appears.
            for (int frame = 0; frame < 120 * 60; frame++)
            {
                EngineLoop.Step(Frame);
                foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => !heard.ContainsKey(s)))
                {
                    heard[source] = source.transform.position - Head.position;
                }
            }

            // Five to eight sources in 120 seconds matches about one every twenty seconds, with
            // slack for the random intervals.
            Assert.InRange(heard.Count, 5, 8);
            foreach (var (source, fromHead) in heard)
            {
                bool environmental = source.clip.name.StartsWith("env_");
                Assert.True(fromHead.z < 0f, $"{source.clip.name} at {fromHead} is not behind the head");
                // Sources named env_ must sit 4.5 to 11.6 m away and the rest 0.3 to 1 m, all at
                // negative z from a head facing +z, so behind it.
                Assert.InRange(fromHead.magnitude, environmental ? 4.5f : 0.3f, environmental ? 11.6f : 1f);
            }
        }

        [Fact]
        public void ShadowHaunt_ALonePlayerSeesAFigureAheadThatFadesInAndIsGoneAfterItsDuration()
        {
            LoadPlugin("[Sounds]\nWelcomeSoundChance = 0\n");
            StartLevel();

            Transform? shadow = null;
            for (float t = 0f; t < 45f && shadow == null; t += Frame)
            {
                EngineLoop.Step(Frame);
                shadow = Shadows().FirstOrDefault();
            }

            Assert.NotNull(shadow);
            Assert.InRange(shadow!.position.z, 5f, 16.5f);
            var renderer = shadow.GetComponentsInChildren<MeshRenderer>(true).First();
            Run(0.3f);
            // The figure must be more than half opaque 0.3 seconds in, and gone 3.5 seconds after
            // that.
            Assert.True(renderer.sharedMaterial.color.a > 0.5f);
            Run(3.5f);
            Assert.Empty(Shadows());
        }

        [Fact]
        public void TeamEvents_AGroupSoundAndAGroupShadowPlayHere()
        {
            PhotonNetwork.JoinRoom(2, 2, false);
            LoadPlugin();
            StartLevel();
            var soundAt = new Vector3(3f, 1.2f, -6f);
            var shadowAt = new Vector3(0f, 0f, 10f);

            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 177, CustomData = new object[] { (byte)2, "whisper", soundAt } });
            // A sound is [2, clip name, position]; a shadow is [3, a byte, an int, two positions,
            // a number], here with both positions equal so the figure stands at one spot.
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 177, CustomData = new object[] { (byte)3, (byte)0, -1, shadowAt, shadowAt, 2f } });

            var source = Assert.Single(Playing("whisper"));
            Assert.Equal(soundAt, source.transform.position);
            Assert.Equal(1f, source.spatialBlend);
            Assert.Equal(shadowAt, Assert.Single(Shadows()).position);
        }

        [Fact]
        public void Unload_RemovesThePatchesAndStopsListeningToTheTeam()
        {
            LoadPlugin("[Sounds]\nWakeUpCrouchChance = 1\n");
            StartLevel();

            UnityEngine.Object.Destroy(Plugin.gameObject);
            Local.StartCrouch();
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 177, CustomData = new object[] { (byte)2, "whisper", Vector3.zero } });

            // After the plugin object is destroyed neither the crouch nor a team event makes a
            // source; GetPatchInfo may give null once no patch is left, hence the empty fallback.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioSource>());
            Assert.DoesNotContain("com.user.repo.didyouseethat", Harmony.GetPatchInfo(CrouchMethod)?.Owners ?? (IEnumerable<string>)new string[0]);
        }
    }
}
