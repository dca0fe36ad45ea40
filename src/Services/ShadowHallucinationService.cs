/*
 * Places a brief dark silhouette in the local player's view and animates it until it disappears.
 * PickRandomModel and TryFindShadowTrajectory produce the model kind, entity index, endpoints and
 * duration that SpawnShadow takes. SpawnShadow builds a container with a "Visuals" child, filled
 * by trying an enemy snapshot, then a player snapshot, then two primitives. Every part shares one
 * material copied from a template that is created once and cached, and ShadowFigureBehaviour moves
 * the figure, fades that material's alpha and destroys the figure. Its OnDestroy frees the
 * material, and BakedMeshCleaner frees each baked mesh.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DidYouSeeThatMod.Configuration;
using DidYouSeeThatMod.Internal;
using UnityEngine;

namespace DidYouSeeThatMod.Services
{
    /// <summary>
    /// Holds the config and logger and caches the shadow material template; every other piece of
    /// state belongs to each spawned figure.
    /// </summary>
    public sealed class ShadowHallucinationService
    {
        private readonly ModConfig _config;
        private readonly ManualLogSource _logger;

        /// <summary>
        /// Created on the first CreateShadowMaterialInstance call and reused by every later spawn;
        /// each shadow gets its own copy of it.
        /// </summary>
        private Material _shadowMaterialTemplate;

        /// <summary>
        /// Both dependencies are required, and a null for either throws ArgumentNullException.
        /// </summary>
        public ShadowHallucinationService(ModConfig config, ManualLogSource logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Chooses Entity only when the enemy director exists and has spawned enemies, and then on
        /// a 50% coin flip; otherwise it returns Player with the index left at -1.
        /// </summary>
        public ShadowModelKind PickRandomModel(out int entityIndex)
        {
            entityIndex = -1;

            var enemyDirector = EnemyDirector.instance;
            var entities = enemyDirector != null ? enemyDirector.enemiesSpawned : null;
            if (entities != null && entities.Count > 0 && UnityEngine.Random.value < 0.5f)
            {
                // The int overload of Random.Range excludes its upper bound, so with 4 enemies the
                // index is 0 to 3; TryBuildEntityVisuals still clamps it to the list it sees at
                // spawn time.
                entityIndex = UnityEngine.Random.Range(0, entities.Count);
                return ShadowModelKind.Entity;
            }

            return ShadowModelKind.Player;
        }

        /// <summary>
        /// Finds a visible spot in front of the player (8.5 m up to a fog-dependent limit) and, unless the
        /// shadow stands still, a path that crosses the player's view between the nearby walls.
        /// </summary>
        public bool TryFindShadowTrajectory(PlayerAvatar localPlayer, out Vector3 startPos, out Vector3 endPos, out float duration)
        {
            startPos = Vector3.zero;
            endPos = Vector3.zero;

            // The minimum is floored at 1.5 s and the maximum is never below the minimum, so
            // config values of 1 and 0.5 both become 1.5.
            float configuredMin = Mathf.Max(1.5f, _config.ShadowDurationMinSeconds.Value);
            float configuredMax = Mathf.Max(configuredMin, _config.ShadowDurationMaxSeconds.Value);

            bool isStatic = UnityEngine.Random.value < 0.5f; // 50/50 still vs walking
            // Duration is set before any early return, so it holds a value even when the method
            // returns false; a still shadow always uses the shortest duration.
            duration = isStatic ? configuredMin : UnityEngine.Random.Range(configuredMin, configuredMax);

            // The audio listener stands in for the player's eyes, and without it or a player no
            // spot can be found.
            var listener = SoundLibraryService.ResolveLocalListenerTransform();
            if (listener == null || localPlayer == null)
            {
                return false;
            }

            Vector3 eyePosition = listener.position;
            Vector3 viewDirection = Vector3.ProjectOnPlane(listener.forward, Vector3.up).normalized;
            // When the camera looks almost straight up or down, the flattened forward vector
            // collapses to near zero, so the body's forward is used instead.
            if (viewDirection.sqrMagnitude < 0.01f)
            {
                viewDirection = localPlayer.transform.forward;
            }

            var obstructMask = SemiFunc.LayerMaskGetVisionObstruct();
            const float MinCenterDistance = 8.5f;
            float fogEnd = RenderSettings.fog ? RenderSettings.fogEndDistance : 20f;
            // The upper distance is 84% of the fog end, kept between 11.5 and 16.5 m. With fog
            // off, 20 × 0.84 = 16.8 gives 16.5; with a fog end of 10, 8.4 gives 11.5; with 15 it
            // gives 12.6.
            float maxCenterDistance = Mathf.Clamp(fogEnd * 0.84f, 11.5f, 16.5f);

            // The query is centred on the player's body, so each point is checked again below as a
            // flat distance from the listener.
            var pointsInRange = SemiFunc.LevelPointGetWithinDistance(localPlayer.transform.position, MinCenterDistance, maxCenterDistance);
            if (pointsInRange != null && pointsInRange.Count > 0)
            {
                // Starting at a random index and wrapping around tries every point once in a
                // shifted order; with 5 points and a start of 3 the order is 3, 4, 0, 1, 2.
                int startIndex = UnityEngine.Random.Range(0, pointsInRange.Count);
                for (int offset = 0; offset < pointsInRange.Count; offset++)
                {
                    var candidatePoint = pointsInRange[(startIndex + offset) % pointsInRange.Count];
                    if (candidatePoint == null)
                    {
                        continue;
                    }

                    Vector3 candidateFloor = candidatePoint.transform.position;
                    Vector3 toCandidateFlat = Vector3.ProjectOnPlane(candidateFloor - eyePosition, Vector3.up);
                    float distToCandidate = toCandidateFlat.magnitude;
                    if (distToCandidate < MinCenterDistance || distToCandidate > maxCenterDistance)
                    {
                        continue;
                    }

                    // Keeps only points within 44° of the flat view direction, so the figure
                    // appears roughly ahead.
                    if (Vector3.Angle(viewDirection, toCandidateFlat.normalized) > 44f)
                    {
                        continue;
                    }

                    // A line from the eye to 1.15 m above the point must be unobstructed, so the
                    // figure's head is visible.
                    Vector3 candidateEye = candidateFloor + Vector3.up * 1.15f;
                    if (Physics.Linecast(eyePosition, candidateEye, obstructMask))
                    {
                        continue;
                    }

                    // Snapping lets the figure stand on the surface under the level point rather
                    // than at the point's own height.
                    Vector3 safeFloor = SnapToFloor(candidateFloor, obstructMask);
                    // Equal endpoints are what ShadowFigureBehaviour later reads as a figure that
                    // stands still.
                    if (isStatic)
                    {
                        startPos = safeFloor;
                        endPos = safeFloor;
                        return true;
                    }

                    // The walk is laid out across the line of sight to the chosen point, so the
                    // figure moves sideways through the view.
                    BuildCorridorCrossingEndpoints(safeFloor, toCandidateFlat.normalized, obstructMask, out startPos, out endPos);
                    return true;
                }
            }

            // When no level point qualifies, up to 6 random rays within ±26° of the view direction
            // are tried.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float directionSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                float sideDeviation = directionSign * UnityEngine.Random.Range(0f, 26f);
                Vector3 sideDirection = Quaternion.Euler(0f, sideDeviation, 0f) * viewDirection;
                // Candidate distances run from 9 m up to the fog-based maximum.
                float distance = UnityEngine.Random.Range(MinCenterDistance + 0.5f, maxCenterDistance);

                // A wall closer than 9 m rejects the attempt; a farther wall moves the spot 1 m in
                // front of it. With a 14 m roll and a hit at 11 m, the spot lands at 10 m.
                if (Physics.Raycast(eyePosition, sideDirection, out var hit, distance, obstructMask))
                {
                    if (hit.distance < MinCenterDistance + 0.5f)
                    {
                        continue;
                    }

                    distance = hit.distance - 1f;
                }

                // The offset starts from the body position, while visibility is still tested from
                // the eye.
                Vector3 safeFloor = SnapToFloor(localPlayer.transform.position + sideDirection * distance, obstructMask);
                Vector3 headTarget = safeFloor + Vector3.up * 1.15f;
                if (Physics.Linecast(eyePosition, headTarget, obstructMask))
                {
                    continue;
                }

                if (isStatic)
                {
                    startPos = safeFloor;
                    endPos = safeFloor;
                    return true;
                }

                BuildCorridorCrossingEndpoints(safeFloor, sideDirection, obstructMask, out startPos, out endPos);
                return true;
            }

            // On failure both endpoints stay at Vector3.zero, and the duration chosen above is
            // still returned.
            return false;
        }

        /// <summary>
        /// Computes a walk across a corridor through centerFloorPos, measuring free space on both
        /// sides of the view direction.
        /// </summary>
        private static void BuildCorridorCrossingEndpoints(
            Vector3 centerFloorPos,
            Vector3 viewDirFlat,
            LayerMask obstructMask,
            out Vector3 startPos,
            out Vector3 endPos)
        {
            float lateralSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // Cross(up, dir) gives a horizontal vector perpendicular to the view, and the random
            // sign decides which side the walk starts from.
            Vector3 lateral = Vector3.Cross(Vector3.up, viewDirFlat).normalized * lateralSign;

            // Wall probes are cast 1 m above the floor, so low clutter on the ground does not
            // shorten the span.
            Vector3 rayOrigin = centerFloorPos + Vector3.up * 1f;
            float leftSpan = 2.4f;
            if (Physics.Raycast(rayOrigin, -lateral, out var leftHit, 2.8f, obstructMask))
            {
                // The start side defaults to 2.4 m and otherwise stops 0.35 m short of a wall
                // within 2.8 m, never less than 0.4 m. A hit at 1.0 m gives 0.65 m, and a hit at
                // 0.5 m gives 0.4 m.
                leftSpan = Mathf.Max(0.4f, leftHit.distance - 0.35f);
            }

            float rightSpan = 3.8f;
            if (Physics.Raycast(rayOrigin, lateral, out var rightHit, 4.5f, obstructMask))
            {
                // The exit side defaults to 3.8 m and otherwise stops 0.25 m before a wall within
                // 4.5 m, never less than 1.8 m. A hit at 3 m gives 2.75 m, so a full walk is at
                // most 6.2 m.
                rightSpan = Mathf.Max(1.8f, rightHit.distance - 0.25f);
            }

            // Entra cerca de una pared y sale hacia la otra (cruza el campo de vision del jugador).
            startPos = SnapToFloor(centerFloorPos - lateral * leftSpan, obstructMask);
            endPos = SnapToFloor(centerFloorPos + lateral * rightSpan, obstructMask);
        }

        /// <summary>
        /// Does nothing while the mod is disabled; otherwise every path through it ends with an
        /// initialized ShadowFigureBehaviour on a new container.
        /// </summary>
        public void SpawnShadow(ShadowModelKind modelKind, int entityIndex, Vector3 startPos, Vector3 endPos, float duration)
        {
            if (!_config.Enabled.Value)
            {
                return;
            }

            var shadowContainer = new GameObject($"DYST_Shadow_{modelKind}");
            shadowContainer.transform.position = startPos;

            Vector3 lookDir = endPos - startPos;
            lookDir.y = 0f;
            // A walking figure faces along its path. The 0.05 threshold matches the one Initialize
            // uses to treat a figure as still, and a still figure faces the listener instead.
            if (lookDir.sqrMagnitude > 0.05f)
            {
                shadowContainer.transform.rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);
            }
            else
            {
                var listenerForFacing = SoundLibraryService.ResolveLocalListenerTransform();
                if (listenerForFacing != null)
                {
                    Vector3 facing = listenerForFacing.position - startPos;
                    facing.y = 0f;
                    if (facing.sqrMagnitude > 0.01f)
                    {
                        shadowContainer.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
                    }
                }
            }

            // The separate child holds every visual part, so the walking bob and the height
            // scaling never touch the container's path position.
            var targetRoot = new GameObject("Visuals");
            targetRoot.transform.SetParent(shadowContainer.transform, false);

            // One material instance is shared by all parts of this figure, so a single alpha write
            // fades the whole silhouette together.
            var shadowMaterial = CreateShadowMaterialInstance();
            bool built = false;

            // The fallback chain is enemy snapshot, then player snapshot, then two primitives, so
            // the figure always has visuals.
            if (modelKind == ShadowModelKind.Entity)
            {
                built = TryBuildEntityVisuals(entityIndex, targetRoot.transform, shadowMaterial);
            }

            if (!built)
            {
                built = TryBuildPlayerVisuals(targetRoot.transform, shadowMaterial);
            }

            if (!built)
            {
                BuildFallbackHumanoidVisuals(targetRoot.transform, shadowMaterial);
            }

            var behaviour = shadowContainer.AddComponent<ShadowFigureBehaviour>();
            behaviour.Initialize(
                startPos,
                endPos,
                duration,
                _config.ShadowDirectGazeHoldSeconds.Value,
                shadowMaterial,
                targetRoot.transform);
        }

        /// <summary>
        /// Casts down from 1.8 m above the position over 5.5 m, so it finds surfaces from 1.8 m
        /// above to 3.7 m below; on a miss the input is returned unchanged.
        /// </summary>
        private static Vector3 SnapToFloor(Vector3 position, LayerMask floorMask)
        {
            if (Physics.Raycast(position + Vector3.up * 1.8f, Vector3.down, out var floorHit, 5.5f, floorMask))
            {
                return floorHit.point;
            }

            return position;
        }

        /// <summary>
        /// Copies one spawned enemy's meshes into the silhouette, limited to 2.6 m tall, and
        /// returns false so the caller falls back to a player silhouette.
        /// </summary>
        private bool TryBuildEntityVisuals(int entityIndex, Transform targetRoot, Material shadowMaterial)
        {
            try
            {
                var enemyDirector = EnemyDirector.instance;
                if (enemyDirector == null || enemyDirector.enemiesSpawned == null || enemyDirector.enemiesSpawned.Count == 0)
                {
                    return false;
                }

                // Clamping handles an index taken from a list of a different size: 7 with 4
                // enemies becomes 3, and -1 becomes 0.
                int safeIndex = Mathf.Clamp(entityIndex, 0, enemyDirector.enemiesSpawned.Count - 1);
                var entity = enemyDirector.enemiesSpawned[safeIndex];
                if (entity == null)
                {
                    return false;
                }

                // Copies from EnableObject when it exists, otherwise from the enemy's own
                // transform.
                var sourceRoot = entity.EnableObject != null ? entity.EnableObject.transform : entity.transform;
                return CopyRenderersAsShadowSnapshot(sourceRoot, targetRoot, shadowMaterial, maxHeightMeters: 2.6f);
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Fallback a silueta de jugador al clonar entidad: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prefers the first non-local player that has avatar visuals; otherwise it uses the local
        /// player, or the first list entry when there is no local player.
        /// </summary>
        private bool TryBuildPlayerVisuals(Transform targetRoot, Material shadowMaterial)
        {
            try
            {
                PlayerAvatar sourcePlayer = null;
                var playerList = SemiFunc.PlayerGetList();
                if (playerList != null && playerList.Count > 0)
                {
                    for (int i = 0; i < playerList.Count; i++)
                    {
                        var candidate = playerList[i];
                        if (candidate == null)
                        {
                            continue;
                        }

                        if (PlayerAvatarAccess.IsLocal(candidate) || candidate.playerAvatarVisuals == null)
                        {
                            continue;
                        }

                        sourcePlayer = candidate;
                        break;
                    }

                    if (sourcePlayer == null)
                    {
                        sourcePlayer = SemiFunc.PlayerAvatarLocal() ?? playerList[0];
                    }
                }
                else
                {
                    sourcePlayer = SemiFunc.PlayerAvatarLocal();
                }

                // The fallback choice can still lack visuals, which is why this check runs again.
                if (sourcePlayer == null || sourcePlayer.playerAvatarVisuals == null)
                {
                    return false;
                }

                var sourceRoot = sourcePlayer.playerAvatarVisuals.meshParent != null
                    ? sourcePlayer.playerAvatarVisuals.meshParent.transform
                    : sourcePlayer.playerAvatarVisuals.transform;

                // Player silhouettes are capped at 2.1 m, lower than the 2.6 m used for enemies.
                return CopyRenderersAsShadowSnapshot(sourceRoot, targetRoot, shadowMaterial, maxHeightMeters: 2.1f);
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Fallback a silueta procedural al clonar jugador: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds every mesh under sourceRoot, including inactive children, as unlit parts under
        /// targetRoot. It then stands the result on targetRoot's position and scales it down to
        /// maxHeightMeters.
        /// </summary>
        private static bool CopyRenderersAsShadowSnapshot(Transform sourceRoot, Transform targetRoot, Material shadowMaterial, float maxHeightMeters)
        {
            if (sourceRoot == null)
            {
                return false;
            }

            var renderers = sourceRoot.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return false;
            }

            // Mapping each renderer into sourceRoot's local space keeps the parts in the same
            // arrangement relative to each other under targetRoot.
            var converterMatrix = sourceRoot.worldToLocalMatrix;
            bool createdAnyPart = false;
            Bounds combinedBounds = default;
            bool hasBounds = false;
            var meshFilters = new List<MeshFilter>();

            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer))
                {
                    continue;
                }

                string rendererName = renderer.gameObject.name;
                // "Debug", "Canvas" and "Shadow" match in any case, but "UI" matches only in
                // capitals, so a name like "Build" is not skipped.
                if (rendererName.IndexOf("Debug", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("Canvas", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("UI", StringComparison.Ordinal) >= 0 ||
                    rendererName.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                Mesh mesh = null;
                bool usedBakedMesh = false;

                // Baking captures the skinned pose as a static mesh, so the silhouette freezes the
                // source's current posture.
                if (renderer is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                {
                    var bakedMesh = new Mesh { name = "DYST_Baked_" + smr.sharedMesh.name };
                    smr.BakeMesh(bakedMesh);
                    mesh = bakedMesh;
                    usedBakedMesh = true;
                }
                else if (renderer is MeshRenderer)
                {
                    var sourceMeshFilter = renderer.GetComponent<MeshFilter>();
                    if (sourceMeshFilter != null && sourceMeshFilter.sharedMesh != null)
                    {
                        // Plain meshes are referenced, not copied, so only baked meshes are ever
                        // destroyed here.
                        mesh = sourceMeshFilter.sharedMesh;
                    }
                }

                if (mesh == null || mesh.vertexCount == 0)
                {
                    // A baked mesh with no vertices has no owner, so it is destroyed right away.
                    if (usedBakedMesh && mesh != null)
                    {
                        UnityEngine.Object.Destroy(mesh);
                    }
                    continue;
                }

                var partGo = new GameObject($"Part_{i}");
                partGo.layer = 0;
                partGo.transform.SetParent(targetRoot, false);

                var localMatrix = converterMatrix * renderer.transform.localToWorldMatrix;
                // Column 3 of the matrix holds the translation, and the rotation and scale come
                // from the same matrix. Baked meshes get unit scale and other meshes copy the
                // source's scale.
                partGo.transform.localPosition = localMatrix.GetColumn(3);
                partGo.transform.localRotation = localMatrix.rotation;
                partGo.transform.localScale = usedBakedMesh ? Vector3.one : localMatrix.lossyScale;

                var meshFilter = partGo.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = mesh;

                var meshRenderer = partGo.AddComponent<MeshRenderer>();
                // One slot per submesh, at least one, all filled with the shadow material so every
                // submesh renders as silhouette.
                int materialCount = Mathf.Max(1, mesh.subMeshCount);
                var materials = new Material[materialCount];
                for (int j = 0; j < materialCount; j++)
                {
                    materials[j] = shadowMaterial;
                }
                meshRenderer.sharedMaterials = materials;
                // Shadows and light and reflection probes are turned off, so the part renders only
                // in the material's flat dark color.
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                // Ties the baked mesh's lifetime to the part, so destroying the figure also frees
                // the mesh.
                if (usedBakedMesh)
                {
                    var cleaner = partGo.AddComponent<BakedMeshCleaner>();
                    cleaner.BakedMesh = mesh;
                }

                // These world-space bounds are used only for placement and scaling; near-zero ones
                // are ignored.
                var bounds = meshRenderer.bounds;
                if (bounds.size.sqrMagnitude > 0.0001f)
                {
                    // Excluye outliers de fx/ambiente remanente que expanden el bbox
                    // hasta dejar la silueta invisible despues del escalado.
                    if (bounds.size.magnitude < 12f)
                    {
                        if (!hasBounds)
                        {
                            combinedBounds = bounds;
                            hasBounds = true;
                        }
                        else
                        {
                            combinedBounds.Encapsulate(bounds);
                        }
                    }
                }

                // The list holds every part created, including those left out of the bounds, so
                // all of them are moved together below.
                meshFilters.Add(meshFilter);
                createdAnyPart = true;
            }

            if (!createdAnyPart)
            {
                return false;
            }

            if (hasBounds)
            {
                // The translation puts the bottom centre of the combined bounds on targetRoot's
                // position. With the root at origin, a bounds centre at (2, _, 3) and a minimum y
                // of -0.5, it is (-2, 0.5, -3).
                Vector3 rootPos = targetRoot.position;
                Vector3 translation = new Vector3(
                    rootPos.x - combinedBounds.center.x,
                    rootPos.y - combinedBounds.min.y,
                    rootPos.z - combinedBounds.center.z);

                for (int i = 0; i < meshFilters.Count; i++)
                {
                    meshFilters[i].transform.position += translation;
                }

                // Scaling happens about targetRoot, which after the move sits at the feet, so the
                // feet stay on the floor. A 3.5 m enemy with a 2.6 m cap gets a factor of about
                // 0.743.
                if (combinedBounds.size.y > maxHeightMeters && combinedBounds.size.y > 0.1f)
                {
                    float scaleFactor = maxHeightMeters / combinedBounds.size.y;
                    targetRoot.localScale = Vector3.one * scaleFactor;
                }
            }

            // Parts were created, so this is success even when no bounds qualified and no
            // recentring was done.
            return true;
        }

        /// <summary>
        /// A Unity capsule is 2 units tall, so a y scale of 0.75 makes the body 1.5 m, spanning
        /// 0.15 to 1.65 m. The 0.4-scaled unit sphere spans 1.58 to 1.98 m as the head.
        /// </summary>
        private static void BuildFallbackHumanoidVisuals(Transform targetRoot, Material shadowMaterial)
        {
            CreatePrimitivePart(PrimitiveType.Capsule, targetRoot,
                new Vector3(0f, 0.9f, 0f), new Vector3(0.48f, 0.75f, 0.32f), shadowMaterial);

            CreatePrimitivePart(PrimitiveType.Sphere, targetRoot,
                new Vector3(0f, 1.78f, 0f), new Vector3(0.36f, 0.4f, 0.36f), shadowMaterial);
        }

        private static void CreatePrimitivePart(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Material shadowMaterial)
        {
            var go = GameObject.CreatePrimitive(type);
            go.layer = 0;

            var collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                // The primitive's collider is destroyed, so the figure keeps only its mesh and
                // renderer.
                UnityEngine.Object.Destroy(collider);
            }

            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;

            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = shadowMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Tries three built-in shaders in turn to build the template once. Each call returns a new
        /// copy, so one figure's fading never changes another.
        /// </summary>
        private Material CreateShadowMaterialInstance()
        {
            if (_shadowMaterialTemplate == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Standard");
                }

                // The near-black color carries alpha 0.88, the same value as BaseShadowAlpha.
                _shadowMaterialTemplate = new Material(shader)
                {
                    name = "DYST_ShadowMaterial",
                    color = new Color(0.02f, 0.02f, 0.03f, 0.88f)
                };
            }

            return new Material(_shadowMaterialTemplate);
        }

        /// <summary>
        /// Meshes created at runtime are not freed with their GameObject, so this component
        /// destroys its baked mesh when its part is destroyed.
        /// </summary>
        private sealed class BakedMeshCleaner : MonoBehaviour
        {
            public Mesh BakedMesh;

            private void OnDestroy()
            {
                if (BakedMesh != null)
                {
                    UnityEngine.Object.Destroy(BakedMesh);
                    BakedMesh = null;
                }
            }
        }

        /// <summary>
        /// Per-figure driver: it moves the container along its path, bobs the visuals, fades alpha
        /// and destroys the figure when time runs out or the player comes close.
        /// </summary>
        private sealed class ShadowFigureBehaviour : MonoBehaviour
        {
            private const float BaseShadowAlpha = 0.88f;

            private Vector3 _startPos;
            private Vector3 _endPos;
            private bool _isStatic;
            private float _duration;
            private float _elapsed;

            private bool _fadingOutQuickly;
            private float _quickFadeProgress;

            private Material _material;
            private Transform _visualContainer;

            public void Initialize(
                Vector3 startPos,
                Vector3 endPos,
                float duration,
                float directGazeHoldSeconds,
                Material material,
                Transform visualContainer)
            {
                _startPos = startPos;
                _endPos = endPos;
                // Endpoints closer than about 0.22 m (squared 0.05) make the figure still;
                // TryFindShadowTrajectory gives exactly equal endpoints for still shadows.
                _isStatic = (endPos - startPos).sqrMagnitude < 0.05f;
                // Lifetime is never under 1.2 s, so the fade-in and fade-out windows both fit.
                _duration = Mathf.Max(1.2f, duration);
                _material = material;
                _visualContainer = visualContainer;
                // The figure starts invisible, and the first Update begins the fade-in.
                SetAlpha(0f);
            }

            private void Update()
            {
                float dt = Time.deltaTime;
                _elapsed += dt;
                if (_elapsed >= _duration)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }

                float normalizedTime = Mathf.Clamp01(_elapsed / _duration);
                // Position moves linearly from start to end over the full duration.
                Vector3 currentPos = _isStatic ? _startPos : Vector3.Lerp(_startPos, _endPos, normalizedTime);

                if (!_isStatic && _visualContainer != null)
                {
                    // |sin(9t)| repeats about every 0.35 s and lifts the visuals between 0 and
                    // 0.04 m, like footsteps.
                    float bob = Mathf.Sin(_elapsed * 9f) * 0.04f;
                    _visualContainer.localPosition = new Vector3(0f, Mathf.Abs(bob), 0f);
                }

                transform.position = currentPos;

                var listener = SoundLibraryService.ResolveLocalListenerTransform();
                if (listener != null)
                {
                    // Only still figures turn to face the listener each frame; walking ones keep
                    // the facing set in SpawnShadow.
                    if (_isStatic)
                    {
                        Vector3 toListener = listener.position - currentPos;
                        toListener.y = 0f;
                        if (toListener.sqrMagnitude > 0.01f)
                        {
                            transform.rotation = Quaternion.LookRotation(toListener.normalized, Vector3.up);
                        }
                    }

                    // Once the listener is within 3.8 m of a point 1 m above the figure's feet,
                    // the quick fade starts and is never cancelled.
                    if (!_fadingOutQuickly && Vector3.Distance(listener.position, currentPos + Vector3.up * 1f) < 3.8f)
                    {
                        _fadingOutQuickly = true;
                    }
                }

                float alpha;
                if (_fadingOutQuickly)
                {
                    // The quick fade runs from the full base alpha to zero over 0.25 s, whatever
                    // the alpha was before, then destroys the figure.
                    _quickFadeProgress += dt / 0.25f;
                    alpha = Mathf.Lerp(BaseShadowAlpha, 0f, Mathf.Clamp01(_quickFadeProgress));
                    if (_quickFadeProgress >= 1f)
                    {
                        UnityEngine.Object.Destroy(gameObject);
                        return;
                    }
                }
                else
                {
                    // Alpha rises over the first 0.18 s and falls over the last 0.3 s. With a 2 s
                    // duration at 1.85 s, fadeOut is 0.5 and alpha is 0.44.
                    float fadeIn = Mathf.Clamp01(_elapsed / 0.18f);
                    float fadeOut = Mathf.Clamp01((_duration - _elapsed) / 0.3f);
                    alpha = BaseShadowAlpha * Mathf.Min(fadeIn, fadeOut);
                }

                SetAlpha(alpha);
            }

            /// <summary>
            /// The per-figure material copy is destroyed with the figure, and the cached template
            /// is left untouched.
            /// </summary>
            private void OnDestroy()
            {
                if (_material != null)
                {
                    UnityEngine.Object.Destroy(_material);
                    _material = null;
                }
            }

            /// <summary>
            /// Writes only the alpha channel into the shared material, which every part of the
            /// figure renders with.
            /// </summary>
            private void SetAlpha(float alpha)
            {
                if (_material == null)
                {
                    return;
                }

                var color = _material.color;
                color.a = alpha;
                _material.color = color;
            }
        }
    }
}
