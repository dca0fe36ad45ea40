// The host's part: what the loader and the game do around the plugin, and no more. It builds a
// small level, sits the player in a room of two as host, loads the plugin, starts the level and
// runs three simulated minutes at 60 frames a second.
using System;
using DidYouSeeThatMod;
using Photon.Pun;
using UnityEngine;

namespace DidYouSeeThatMod.Example
{
    public static class Program
    {
        /// <summary>
        /// One frame of 1/60 s, passed to EngineLoop.Step and used to scale the walking speed; the
        /// 180 * 60 = 10800 steps make 180 simulated seconds.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;

        public static void Main()
        {
            // A corridor 10 m wide and 80 m long, its floor top at y = 0, with level points every 4 m.
            AddBox("Floor", new Vector3(0f, -0.5f, 35f), new Vector3(10f, 1f, 80f));
            // The walls are 1 m thick and centred at x = ±5.5, so their inner faces sit at x = ±5,
            // flush with the floor's edges; floor and walls all span z = -5 to 75.
            AddBox("WallLeft", new Vector3(-5.5f, 2f, 35f), new Vector3(1f, 4f, 80f));
            AddBox("WallRight", new Vector3(5.5f, 2f, 35f), new Vector3(1f, 4f, 80f));
            // Places 17 points at z = 4, 8, … 68 on alternating sides: z = 8 gives 8 % 8 == 0, so
            // x = 2, while z = 4 or 12 gives x = -2.
            for (int z = 4; z < 72; z += 4)
            {
                new GameObject($"LevelPoint_{z}").AddComponent<LevelPoint>().transform.position = new Vector3(z % 8 == 0 ? 2f : -2f, 0f, z);
            }

            PlayerAvatar local = AddAvatar("LocalPlayer", true, new Vector3(0f, 0f, 0f));
            // Parented with worldPositionStays false, so the 1.6 m local offset is the height
            // above the avatar's origin and the head follows the avatar as it walks.
            var head = new GameObject("Head");
            head.transform.SetParent(local.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            head.AddComponent<AudioListener>();
            AddAvatar("Teammate", false, new Vector3(2f, 0f, -1f));

            var enemy = new GameObject("Enemy").AddComponent<EnemyParent>();
            // The stub capsule is 2 units tall, so a y scale of 1.5 makes a 3 m body centred at y
            // = 1.5, standing on the floor 60 m down the corridor.
            enemy.EnableObject = MeshWithoutCollider(new Vector3(0f, 1.5f, 60f), new Vector3(1.2f, 1.5f, 1.2f));
            new GameObject("EnemyDirector").AddComponent<EnemyDirector>().enemiesSpawned.Add(enemy);

            PhotonNetwork.JoinRoom(2, 1, true);
            SemiFunc.CurrentScreen = GameScreen.LobbyMenu;
            // AddComponent runs the plugin's Awake at once, so the plugin is in place before the
            // GenerateDone and Spawn calls below.
            new GameObject("BepInEx_Manager").AddComponent<DidYouSeeThatPlugin>();

            new GameObject("LevelGenerator").AddComponent<LevelGenerator>().GenerateDone();
            local.Spawn(Vector3.zero, Quaternion.identity);

            int eventsShown = 0;
            for (int frame = 1; frame <= 180 * 60; frame++)
            {
                // Walks down the corridor, away from the teammate, and crouches every 25 s.
                local.transform.position += Vector3.forward * (0.35f * FrameSeconds);
                // 1500 frames is 25 s, so the crouch fires at 25, 50, … 175 s: seven times in the
                // run.
                if (frame % (25 * 60) == 0)
                {
                    Console.WriteLine($"[host {Time.time:F1}s] el jugador se agacha");
                    local.StartCrouch();
                }

                EngineLoop.Step(FrameSeconds);
                // eventsShown persists across frames, so each entry in SentEvents is printed once,
                // in the frame whose step sent it.
                for (; eventsShown < PhotonNetwork.SentEvents.Count; eventsShown++)
                {
                    var sent = PhotonNetwork.SentEvents[eventsShown];
                    string content = sent.Content is object[] data ? string.Join(", ", Array.ConvertAll(data, Describe)) : Describe(sent.Content);
                    Console.WriteLine($"[host {Time.time:F1}s] evento Photon {sent.Code} a {sent.Receivers} (fiable={sent.Reliable}): {content}");
                }
            }

            Console.WriteLine($"[host] {Time.time:F0} s simulados, {PhotonNetwork.SentEvents.Count} eventos enviados.");
        }

        /// <summary>
        /// An int array prints as a bracketed list, so {3, 7} gives "[3, 7]"; anything else goes
        /// through interpolation, where null gives an empty string.
        /// </summary>
        private static string Describe(object? value) => value is int[] ids ? $"[{string.Join(", ", ids)}]" : $"{value}";

        private static void AddBox(string name, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }

        private static PlayerAvatar AddAvatar(string name, bool isLocal, Vector3 position)
        {
            var avatar = new GameObject(name).AddComponent<PlayerAvatar>();
            avatar.transform.position = position;
            avatar.isLocal = isLocal;
            avatar.playerAvatarVisuals = new GameObject("Visuals").AddComponent<PlayerAvatarVisuals>();
            avatar.playerAvatarVisuals.transform.SetParent(avatar.transform, false);
            // Built at the avatar's world position, then moved under Visuals with
            // worldPositionStays true so it keeps that place; the 2-unit capsule scaled 0.9 spans
            // 1.8 m from the feet up.
            avatar.playerAvatarVisuals.meshParent = MeshWithoutCollider(position + new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 0.9f, 0.4f));
            avatar.playerAvatarVisuals.meshParent.transform.SetParent(avatar.playerAvatarVisuals.transform, true);
            return avatar;
        }

        private static GameObject MeshWithoutCollider(Vector3 position, Vector3 scale)
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.position = position;
            body.transform.localScale = scale;
            return body;
        }
    }
}
