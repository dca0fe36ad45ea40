/*
 * Base fixture that rebuilds, before every test, the scene the plugin runs in: a floor and two
 * side walls as box colliders along +z, level points ahead of the origin, and a local avatar whose
 * child head carries the AudioListener. The constructor captures console output into Log so tests
 * can read the plugin's messages. Tests then call LoadPlugin, which writes the .cfg before the
 * plugin component exists, and StartLevel, and they move time only through Run or EngineLoop.Step.
 * Parallel runs are off because the console, the config file, the engine loop and the Photon state
 * are shared statics, which Dispose partly resets.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DidYouSeeThatMod;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DidYouSeeThatMod.Tests
{
    /// <summary>
    /// What the loader and the game do around the plugin: a corridor with level points ahead of
    /// the local player, the player's listener at head height, and the plugin loaded from a .cfg.
    /// </summary>
    public abstract class HostScene : IDisposable
    {
        public const float Frame = 1f / 60f;
        public static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, "com.user.repo.didyouseethat.cfg");

        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected DidYouSeeThatPlugin Plugin = null!;
        protected PlayerAvatar Local = null!;
        protected Transform Head = null!;

        protected HostScene()
        {
            Console.SetOut(Log);
            // A fixed seed makes every chance roll and haunt timing repeat from run to run, which
            // the narrow timing windows in the tests depend on.
            UnityEngine.Random.InitState(7);
            SemiFunc.CurrentScreen = GameScreen.Level;
            // Each test starts outside any room with an empty record of sent events; tests that
            // need a room join it before loading the plugin.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.SentEvents.Clear();
            // Floor top at y 0, spanning x from -5 to 5 and z from -10 to 70; the walls at x ±5.5
            // are 4 high, so the corridor runs along +z ahead of the player.
            AddBox(new Vector3(0f, -0.5f, 30f), new Vector3(10f, 1f, 80f));
            AddBox(new Vector3(-5.5f, 2f, 30f), new Vector3(1f, 4f, 80f));
            AddBox(new Vector3(5.5f, 2f, 30f), new Vector3(1f, 4f, 80f));
            for (int z = 9; z <= 15; z += 3)
            {
                new GameObject("LevelPoint").AddComponent<LevelPoint>().transform.position = new Vector3(0f, 0f, z);
            }

            Local = AddAvatar(true, Vector3.zero);
            Head = new GameObject("Head").transform;
            Head.SetParent(Local.transform, false);
            Head.localPosition = new Vector3(0f, 1.6f, 0f);
            Head.gameObject.AddComponent<AudioListener>();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            Console.SetOut(_console);
        }

        /// <summary>Writes the .cfg lines a player would, loads the plugin and lets its sounds load.</summary>
        protected void LoadPlugin(string config = "")
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, config);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DidYouSeeThatPlugin>();
            // A tenth of a second of frames gives the plugin's startup time to load the sounds
            // that the tests check for.
            Run(0.1f);
        }

        /// <summary>The game's level start: the level is generated and the local avatar spawns.</summary>
        protected void StartLevel()
        {
            new GameObject("LevelGenerator").AddComponent<LevelGenerator>().GenerateDone();
            Local.Spawn(Local.transform.position, Quaternion.identity);
        }

        protected static void Run(float seconds)
        {
            // Steps whole frames until the summed time reaches the span, so a span that is not a
            // multiple of Frame gets up to one extra frame; Run(1.3f) is about 78 steps.
            for (float t = 0f; t < seconds; t += Frame)
            {
                EngineLoop.Step(Frame);
            }
        }

        protected static AudioSource[] Playing(string clip) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.clip.name == clip).ToArray();

        protected static Transform[] Shadows() =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("DYST_Shadow_")).ToArray();

        protected static PlayerAvatar AddAvatar(bool isLocal, Vector3 position)
        {
            var avatar = new GameObject(isLocal ? "Local" : "Teammate").AddComponent<PlayerAvatar>();
            avatar.transform.position = position;
            avatar.isLocal = isLocal;
            return avatar;
        }

        protected static void AddBox(Vector3 center, Vector3 size)
        {
            var box = new GameObject("Wall").AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }
    }
}
