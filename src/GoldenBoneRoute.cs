/*
 * Hides a Golden Bone on the portal stage and paints the entry portal gold. Init builds the
 * networked bone prefab once, recolours the portal prefab and adds a picture to it, and hooks
 * server stage start. At each stage start BoneFound is cleared. On the portal stage, when the bone
 * is required, one bone is spawned at a random ground node, preferably away from the teleporter,
 * and a hint is broadcast. Picking the bone up on the server sets BoneFound, announces the finder,
 * spawns the portal if the teleporter is already charged, and destroys the bone, which bursts into
 * light. PortalPicture sizes itself once from the portal's renderers and then keeps turning toward
 * the main camera.
 */
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// <summary>The hidden route: on the portal stage a Golden Bone hides somewhere on the map,
    /// and finding it lights the way — the teleporter's portal turns golden and spawns solo.</summary>
    internal static class GoldenBoneRoute
    {
        /// <summary>
        /// Cleared at every server stage start. It is set by a pickup, or at once when no spot for
        /// the bone is found.
        /// </summary>
        public static bool BoneFound;
        /// <summary>
        /// Cached so the gold ramp texture is built only once.
        /// </summary>
        private static Texture2D goldRamp;

        public static void Init()
        {
            // The prefab and the portal paint are made once at init; the stage hook only spawns
            // instances.
            CocoaContent.GoldenBonePrefab = BuildBone();
            MakePortalGolden(CocoaContent.EntryPortalPrefab);
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        public static bool IsPortalStage()
        {
            if (!Run.instance || Run.instance is RoR2.InfiniteTowerRun) return false;
            var scene = SceneCatalog.mostRecentSceneDef;
            // Matches the stage order to the configured number, for example 3 for the third stage.
            // With PortalEveryLoop off, only runs that have not looped yet qualify.
            if (!scene || scene.stageOrder != ModConfig.PortalStageNumber.Value) return false;
            if (!ModConfig.PortalEveryLoop.Value && Run.instance.loopClearCount > 0) return false;
            return true;
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Reset before any check so a find on one stage never carries over to the next.
            BoneFound = false;
            if (!ModConfig.GoldenBoneRequired.Value || !IsPortalStage() || !CocoaContent.GoldenBonePrefab) return;

            var spot = FindOpenSpot();
            if (spot == null)
            {
                Log.Warning("No open ground for the Golden Bone; the golden portal will open anyway.");
                // With nowhere to put the bone, the route counts as found so the golden portal is
                // not locked out.
                BoneFound = true;
                return;
            }
            // Spawned 1.6 above the node so it floats clear of the ground.
            var bone = Object.Instantiate(CocoaContent.GoldenBonePrefab, spot.Value + Vector3.up * 1.6f, Quaternion.identity);
            NetworkServer.Spawn(bone);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = Tokens.GoldenBoneHint });
            Log.Info($"Golden Bone placed at {spot.Value}.");
        }

        private static Vector3? FindOpenSpot()
        {
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) return null;
            // Prefers open-sky nodes and falls back to any node a human-sized hull can use.
            var nodes = graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human,
                NodeFlags.NoCeiling, NodeFlags.None);
            if (nodes == null || nodes.Count == 0) nodes = graph.GetActiveNodesForHullMask(HullMask.Human);
            if (nodes == null || nodes.Count == 0) return null;

            var center = TeleporterInteraction.instance ? TeleporterInteraction.instance.transform.position : (Vector3?)null;
            Vector3? best = null;
            // Makes up to 30 random draws and stops at the first node more than 60 units from the
            // teleporter; 3600 is 60 squared, so no square root is needed. A node 50 units away
            // (2500) keeps the search going. Without a teleporter the first valid node wins, and
            // the result is null only if every draw fails.
            for (int i = 0; i < 30; i++)
            {
                var node = nodes[Random.Range(0, nodes.Count)];
                if (!graph.GetNodePosition(node, out var p)) continue;
                best = p;   // keep the last candidate in case nothing clears the distance check
                if (!center.HasValue) break;
                if ((p - center.Value).sqrMagnitude > 60f * 60f) break;
            }
            return best;
        }

        public static void OnBoneTaken(CharacterBody by)
        {
            // Server only; once the bone is found, later calls do nothing.
            if (!NetworkServer.active || BoneFound) return;
            BoneFound = true;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = Tokens.GoldenBoneFound,
                paramTokens = new[] { by ? by.GetUserName() : "Someone" },
            });
            var tp = TeleporterInteraction.instance;
            // The portal is spawned here only if the teleporter is already charged.
            if (tp && tp.isCharged) CocoaStage.SpawnPortal(tp);   // solo — no Cocoa required
        }

        // ----------------------------------------------------------------------------- the bone
        private static GameObject BuildBone()
        {
            // A template carrying a NetworkIdentity is cloned through PrefabAPI as a networked
            // prefab. The template is then released and destroyed, and the clone is what gets
            // returned.
            var rootTemplate = new GameObject("CocoaGoldenBone");
            rootTemplate.AddComponent<NetworkIdentity>();
            var root = PrefabAPI.InstantiateClone(rootTemplate, "CocoaGoldenBone", true);
            OwnedMesh.Release(rootTemplate);
            Object.Destroy(rootTemplate);

            var visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);
            var mMain = Assets.Mat("GoldenBone", new Color(1f, 0.8f, 0.3f), 0.95f,
                new Color(1f, 0.75f, 0.25f), 2.2f);

            // Two knob balls joined by a bar — a bone at a glance.
            var b = new MeshBuilder();
            b.Ellipsoid(Vector3.zero, new Vector3(0.95f, 0.3f, 0.3f), Quaternion.identity, mMain, 8, 12);
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    b.Sphere(new Vector3(0.95f * x, 0f, 0.22f * z), 0.32f, mMain, 8, 10);
            b.Spawn("Bone", visual, false);
            // Scaling only the visual leaves the trigger radius and the light range as set.
            visual.localScale = Vector3.one * 1.8f;

            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.82f, 0.35f);
            light.range = 14f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;

            // A trigger on the pickups layer whose EntityLocator points at the root lets
            // interaction checks reach the GoldenBone component there.
            var trig = new GameObject("Trigger") { layer = LayerIndex.pickups.intVal };
            trig.transform.SetParent(root.transform, false);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 2.2f;
            trig.AddComponent<EntityLocator>().entity = root;

            root.AddComponent<GoldenBone>().visual = visual;
            return root;
        }

        // ----------------------------------------------------------------------------- portal paint
        private static Sprite CircleCrop(Sprite src)
        {
            // Any failure returns the original sprite, for example when the texture's pixels
            // cannot be read.
            if (!src) return src;
            try
            {
                var tex = src.texture;
                int w = tex.width, h = tex.height;
                var px = tex.GetPixels32();
                // For a 512-square image the radius is about 240.6 with a 15.4 soft edge. A pixel
                // 233 from the centre keeps about half its alpha, and past 240.6 it becomes fully
                // transparent.
                float cx = w * 0.5f, cy = h * 0.5f, rad = Mathf.Min(w, h) * 0.47f, soft = Mathf.Min(w, h) * 0.03f;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        float a = Mathf.Clamp01((rad - d) / soft);
                        var p = px[y * w + x];
                        p.a = (byte)(p.a * a);
                        px[y * w + x] = p;
                    }
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                t.SetPixels32(px);
                t.Apply();
                // At 100 pixels per unit a 256-pixel sprite is 2.56 units wide, which is the
                // fallback size PortalPicture assumes.
                return Sprite.Create(t, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (System.Exception e)
            {
                Log.Warning("Portal picture crop failed: " + e.Message);
                return src;
            }
        }

        private static void MakePortalGolden(GameObject portal)
        {
            if (!portal) return;
            var gold = new Color(1f, 0.78f, 0.25f);
            var goldWhite = new Color(1f, 0.95f, 0.7f);

            if (!goldRamp)
            {
                goldRamp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var shadow = new Color(0.55f, 0.3f, 0.02f);
                var bright = new Color(1f, 0.86f, 0.42f);
                for (int i = 0; i < 256; i++)
                {
                    float t = i / 255f;
                    // The first 60% of the ramp runs from shadow to gold and the rest from gold to
                    // bright.
                    var c = t < 0.6f ? Color.Lerp(shadow, gold, t / 0.6f) : Color.Lerp(gold, bright, (t - 0.6f) / 0.4f);
                    float fade = Mathf.Clamp01((t - 0.22f) / 0.5f);
                    // Smoothstep alpha, 0 up to t = 0.22 and 1 from t = 0.72; at t = 0.47, fade is
                    // 0.5 and alpha is 0.5.
                    c.a = fade * fade * (3f - 2f * fade);
                    goldRamp.SetPixel(i, 0, c);
                }
                goldRamp.Apply();
            }

            // Each source material is cloned once, so renderers that share a material also share
            // its gold clone, and the originals stay untouched.
            var remap = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (var r in portal.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (!m) continue;
                    if (!remap.TryGetValue(m, out var clone))
                    {
                        clone = new Material(m) { name = m.name + "_Gold" };
                        foreach (var prop in new[] { "_TintColor", "_Color", "_EmColor", "_EmissionColor" })
                            if (clone.HasProperty(prop))
                            {
                                // Keeps the property's original alpha so transparency is
                                // unchanged.
                                float a = clone.GetColor(prop).a;
                                clone.SetColor(prop, new Color(gold.r, gold.g, gold.b, a));
                            }
                        if (clone.HasProperty("_RemapTex")) clone.SetTexture("_RemapTex", goldRamp);
                        remap[m] = clone;
                    }
                    mats[i] = clone;
                }
                // The sharedMaterials getter hands back a copy, so the edited array must be
                // assigned back.
                r.sharedMaterials = mats;
            }
            foreach (var ps in portal.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(gold, goldWhite);
            }
            foreach (var l in portal.GetComponentsInChildren<Light>(true)) l.color = gold;

            // The picture: our artwork, circle-cropped, framed in gold, always facing the players.
            var pic = new GameObject("CocoaPicture");
            pic.transform.SetParent(portal.transform, false);
            pic.AddComponent<SpriteRenderer>().sprite = CircleCrop(Assets.LoadSprite("CocoaPortrait.png"));

            var ringInner = new System.Collections.Generic.List<Vector3>();
            var ringOuter = new System.Collections.Generic.List<Vector3>();
            const int segs = 48;
            // segs + 1 points repeat the first point at the end and close the ring between radius
            // 1.18 and 1.5.
            for (int i = 0; i <= segs; i++)
            {
                float ang = i * Mathf.PI * 2f / segs;
                var dirv = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                ringInner.Add(dirv * 1.18f + Vector3.forward * 0.02f);
                ringOuter.Add(dirv * 1.5f + Vector3.forward * 0.02f);
            }
            new MeshBuilder()
                .Strip(ringInner, ringOuter,
                    Assets.Mat("PortalRing", gold, 0.9f, gold, 3f), true)
                .Spawn("Frame", pic.transform, false);
            pic.AddComponent<PortalPicture>();
        }
    }

    public class GoldenBone : MonoBehaviour, IInteractable
    {
        public Transform visual;
        /// <summary>
        /// A random offset of 0 to 10 keeps separate bones from bobbing in step.
        /// </summary>
        private float phase;
        private bool taken;

        void Start() { phase = Random.value * 10f; }

        void Update()
        {
            if (!visual) return;
            visual.localRotation = Quaternion.Euler(20f, Time.time * 90f, 0f);
            // Spins at 90°/s on a 20° tilt and bobs ±0.3 at 2 rad/s.
            visual.localPosition = Vector3.up * (Mathf.Sin(Time.time * 2f + phase) * 0.3f);
        }

        public string GetContextString(Interactor activator) => Language.GetString(Tokens.GoldenBoneContext);
        public Interactability GetInteractability(Interactor activator)
            => taken ? Interactability.Disabled : Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
            // The taken flag stops a second activator from firing the route twice before the
            // destroy lands.
            if (!NetworkServer.active || taken) return;
            taken = true;
            GoldenBoneRoute.OnBoneTaken(activator ? activator.GetComponent<CharacterBody>() : null);
            NetworkServer.Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Effects play only while the object's scene is still loaded, and any exception from
            // them is swallowed.
            if (!gameObject.scene.isLoaded) return;
            try
            {
                Vfx.Burst(transform.position, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.7f, 0.2f), 50,
                    new Vector2(3f, 10f), new Vector2(0.3f, 0.9f), new Vector2(0.5f, 1.2f));
                Vfx.Flash(transform.position, new Color(1f, 0.85f, 0.4f), 20f, 6f, 0.5f);
            }
            catch { }
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
    }

    /// <summary>The portal picture — it always faces the players.</summary>
    public class PortalPicture : MonoBehaviour
    {
        private bool placed;

        void LateUpdate()
        {
            // Placement runs once on the first LateUpdate; after that the picture only turns.
            if (!placed)
            {
                placed = true;
                // Place and size it off the portal's own renderers.
                var portal = transform.parent;
                Bounds? agg = null;
                foreach (var r in portal.GetComponentsInChildren<Renderer>())
                {
                    // Skips the picture's own sprite and frame as well as all particle renderers.
                    if (!r || r.transform.IsChildOf(transform)) continue;
                    if (r is ParticleSystemRenderer) continue;          // ambient motes spill over the ring
                    if (agg == null) agg = r.bounds;
                    else { var merged = agg.Value; merged.Encapsulate(r.bounds); agg = merged; }
                }
                float target = 2.6f;
                if (agg != null && agg.Value.size.y > 0.5f)
                {
                    transform.position = agg.Value.center;
                    // A 10-unit-tall portal gives a target of 4.2, and a 20-unit one clamps to 6.
                    target = Mathf.Clamp(agg.Value.size.y * 0.42f, 1.5f, 6f);
                }
                else transform.localPosition = Vector3.up * 3f;         // nothing rendered yet
                var sr = GetComponent<SpriteRenderer>();
                float spriteSize = sr && sr.sprite ? sr.sprite.bounds.size.x : 2.56f;
                // With a 2.56-unit sprite and a 4.2 target the scale is about 1.64; the frame is a
                // child, so it scales along with the picture.
                transform.localScale = Vector3.one * (target / Mathf.Max(0.01f, spriteSize));
            }
            var cam = Camera.main;
            // Points the forward axis away from the camera, so the sprite's face, which looks down
            // -z, turns toward it.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
        }
    }
}
