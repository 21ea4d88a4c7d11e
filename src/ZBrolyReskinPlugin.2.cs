/*
 * A BepInEx plugin that loads a prefab from an asset bundle beside the plugin assembly and patches
 * another mod's enemy AI so each enemy shows that prefab as its model. Awake loads the bundle,
 * takes the first GameObject asset and finds a type named BrolyAI in an assembly chosen by name.
 * It then installs Harmony postfixes on that type's Start and, when present, on
 * AttackPlayerClientRpc. OnBCStart instantiates the prefab under the enemy, rebuilds its materials
 * through CreateTexturedMaterial and attaches grab, walk and hide helper components; OnBCGrab
 * passes the attack RPC to the grab helper. If any required step in Awake fails, it logs an error
 * and returns before patching.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZBrolyReskin
{
    [BepInPlugin("com.zbroly.reskin", "Z Broly Reskin", "1.0.0")]
    [BepInDependency("ModAuthorOne.BrolyCulo")]
    public class ZBrolyReskinPlugin2 : BaseUnityPlugin
    {
        /// <summary>
        /// Static because the static Harmony postfixes read it; every patched enemy shares this one
        /// prefab. It stays null if Awake stops early.
        /// </summary>
        private static GameObject brolyPrefab;
        private static AssetBundle brolyBundle;

        private Harmony harmony;

        private void Awake()
        {
            // Info.Location is the plugin assembly's path; the bundle file "zbrolyassets" must sit
            // in the same folder.
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            string bundlePath = Path.Combine(pluginFolder, "zbrolyassets");

            if (!File.Exists(bundlePath))
            {
                Logger.LogError("Z Broly AssetBundle missing!");
                return;
            }

            brolyBundle = AssetBundle.LoadFromFile(bundlePath);

            if (brolyBundle == null)
            {
                Logger.LogError("Failed to load Z Broly AssetBundle!");
                return;
            }

            // If the bundle holds several GameObjects, only the one at index 0 is used.
            GameObject[] prefabs = brolyBundle.LoadAllAssets<GameObject>();

            if (prefabs.Length == 0)
            {
                Logger.LogError("No Z Broly prefab found!");
                return;
            }

            brolyPrefab = prefabs[0];

            Logger.LogInfo("Z Broly prefab loaded: " + brolyPrefab.name);

            Type brolyType = null;

            // Only assemblies already loaded when Awake runs are searched. The outer break stops
            // after the first assembly with the matching simple name, whether or not it contained
            // BrolyAI.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "ModAuthorTwo.BrolyCulo")
                    continue;

                foreach (Type type in assembly.GetTypes())
                {
                    if (type.Name == "BrolyAI")
                    {
                        brolyType = type;
                        break;
                    }
                }

                break;
            }

            if (brolyType == null)
            {
                Logger.LogError("BrolyCulo AI not found!");
                return;
            }

            // AccessTools.Method also finds non-public methods, so a private Start is matched.
            MethodInfo startMethod = AccessTools.Method(brolyType, "Start");

            if (startMethod == null)
            {
                Logger.LogError("BrolyCulo Start method not found!");
                return;
            }

            harmony = new Harmony("com.zbroly.reskin");

            harmony.Patch(
                startMethod,
                postfix: new HarmonyMethod(
                    typeof(ZBrolyReskinPlugin2),
                    nameof(OnBCStart)
                )
            );

            // This patch is optional: without the method only the Start patch exists and a warning
            // is logged.
            MethodInfo attackMethod = AccessTools.Method(brolyType, "AttackPlayerClientRpc");

            if (attackMethod != null)
            {
                harmony.Patch(
                    attackMethod,
                    postfix: new HarmonyMethod(
                        typeof(ZBrolyReskinPlugin2),
                        nameof(OnBCGrab)
                    )
                );
                Logger.LogInfo("BrolyCulo grab RPC patch installed!");
            }
            else
            {
                Logger.LogWarning("Grab RPC unavailable; using attackingPlayer detection.");
            }

            Logger.LogInfo("Z Broly Reskin initialized!");
        }

        /// <summary>
        /// Harmony postfix run after BrolyAI.Start. Harmony passes the patched object as
        /// __instance, typed as object because BrolyAI is only known through reflection.
        /// </summary>
        public static void OnBCStart(object __instance)
        {
            try
            {
                Component enemy = __instance as Component;

                if (enemy == null || brolyPrefab == null)
                {
                    Debug.LogError("[Z Broly Reskin] Missing enemy or prefab!");
                    return;
                }

                // A child already named ZBrolyVisual means this enemy already has a visual, so
                // each enemy gets at most one.
                if (enemy.transform.Find("ZBrolyVisual") != null)
                    return;

                GameObject brolyObj = GameObject.Instantiate(
                    brolyPrefab,
                    enemy.transform
                );

                brolyObj.name = "ZBrolyVisual";

                brolyObj.transform.localPosition = Vector3.zero;
                // Turns the prefab's own local rotation a further 180 degrees about Y relative to
                // the enemy.
                brolyObj.transform.localRotation =
                    brolyObj.transform.localRotation *
                    Quaternion.Euler(0f, 180f, 0f);

                brolyObj.transform.localScale = Vector3.one;

                Animator animator = brolyObj.GetComponent<Animator>();

                if (animator == null)
                {
                    Debug.LogError("[Z Broly Reskin] Animator missing!");
                    return;
                }

                // With root motion off, the animation cannot move the transform; the enemy's own
                // movement places the model.
                animator.applyRootMotion = false;
                animator.speed = 1.0f;

                Debug.Log(
                    "[Z Broly Reskin] Animator valid: "
                    + (animator.avatar != null && animator.avatar.isValid)
                );

                SkinnedMeshRenderer[] renderers =
                    brolyObj.GetComponentsInChildren<SkinnedMeshRenderer>(true);

                int texturedCount = 0;

                foreach (SkinnedMeshRenderer r in renderers)
                {
                    // Disabled renderers keep their original materials and are not counted.
                    if (!r.enabled)
                        continue;

                    // updateWhenOffscreen recomputes the skinned bounds every frame, so culling
                    // uses the animated pose rather than stale bounds.
                    r.updateWhenOffscreen = true;
                    r.forceRenderingOff = false;

                    Material[] sourceMaterials = r.sharedMaterials;

                    // Every renderer gets at least one slot. A renderer with no materials gets one
                    // "ZBroly_Fallback" material from a null source; one with three materials gets
                    // three replacements, each built from its source.
                    int materialCount =
                        Math.Max(1, sourceMaterials.Length);

                    Material[] replacement =
                        new Material[materialCount];

                    for (int i = 0; i < materialCount; i++)
                    {
                        Material source =
                            i < sourceMaterials.Length
                            ? sourceMaterials[i]
                            : null;

                        replacement[i] = CreateTexturedMaterial(source);
                    }

                    r.sharedMaterials = replacement;
                    texturedCount++;
                }

                Debug.Log(
                    "[Z Broly Reskin] Textured meshes: "
                    + texturedCount
                );

                // The helpers go on brolyObj itself, because OnBCGrab later finds the grab helper
                // with GetComponent on this object.
                ZBrolyGrabSync grabSync =
                    brolyObj.AddComponent<ZBrolyGrabSync>();

                grabSync.Configure(enemy, animator);

                ZBrolyWalkSync walkSync =
                    brolyObj.AddComponent<ZBrolyWalkSync>();

                walkSync.enemyRoot = enemy.transform;
                walkSync.brolyAnimator = animator;
                walkSync.grabSync = grabSync;

                ZBrolyHideOriginalVisuals hideOriginal =
                    brolyObj.AddComponent<ZBrolyHideOriginalVisuals>();

                hideOriginal.enemyRoot = enemy.transform;
                hideOriginal.zBrolyRoot = brolyObj.transform;
                hideOriginal.HideNow();

                Debug.Log("[Z Broly Reskin] Z Broly ready!");
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    "[Z Broly Reskin] Spawn error: "
                    + ex
                );
            }
        }

        /// <summary>
        /// Harmony postfix on AttackPlayerClientRpc. It finds the visual by name, so only enemies
        /// set up by OnBCStart react.
        /// </summary>
        public static void OnBCGrab(object __instance)
        {
            try
            {
                Component enemy = __instance as Component;

                if (enemy == null)
                    return;

                Transform visual =
                    enemy.transform.Find("ZBrolyVisual");

                if (visual == null)
                    return;

                ZBrolyGrabSync grabSync =
                    visual.GetComponent<ZBrolyGrabSync>();

                if (grabSync != null)
                {
                    grabSync.TriggerGrab(
                        "AttackPlayerClientRpc"
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    "[Z Broly Reskin] Grab hook error: "
                    + ex
                );
            }
        }

        /// <summary>
        /// Builds a new unlit material that copies the source's color and first texture. Shaders
        /// are tried in order HDRP/Unlit, Unlit/Texture, Unlit/Color, and the method throws if none
        /// is found. A null source yields a white, untextured material.
        /// </summary>
        private static Material CreateTexturedMaterial(
            Material source
        )
        {
            Shader shader =
                Shader.Find("HDRP/Unlit");

            if (shader == null)
                shader =
                    Shader.Find("Unlit/Texture");

            if (shader == null)
                shader =
                    Shader.Find("Unlit/Color");

            if (shader == null)
                throw new Exception(
                    "No compatible shader found!"
                );

            Material material =
                new Material(shader);

            material.name =
                source != null
                ? "ZBroly_" + source.name
                : "ZBroly_Fallback";

            Color color = Color.white;

            // The color comes from the first property the source has. For example, a source with
            // _BaseColor but no _UnlitColor gives _BaseColor.
            if (source != null)
            {
                string[] colorProperties =
                {
                    "_UnlitColor",
                    "_BaseColor",
                    "_Color"
                };

                foreach (string p in colorProperties)
                {
                    if (source.HasProperty(p))
                    {
                        color = source.GetColor(p);
                        break;
                    }
                }
            }

            // The color is written to whichever of the three names the chosen shader has; missing
            // names are skipped.
            SetColorIfPresent(
                material,
                "_UnlitColor",
                color
            );

            SetColorIfPresent(
                material,
                "_BaseColor",
                color
            );

            SetColorIfPresent(
                material,
                "_Color",
                color
            );

            Texture texture = null;
            Vector2 scale = Vector2.one;
            Vector2 offset = Vector2.zero;

            if (source != null)
            {
                string[] textureProperties =
                {
                    "_UnlitColorMap",
                    "_BaseColorMap",
                    "_BaseMap",
                    "_MainTex"
                };

                // The first property that exists and holds a non-null texture wins, together with
                // its tiling scale and offset; empty slots are passed over.
                foreach (string p in textureProperties)
                {
                    if (!source.HasProperty(p))
                        continue;

                    Texture found =
                        source.GetTexture(p);

                    if (found != null)
                    {
                        texture = found;
                        scale =
                            source.GetTextureScale(p);

                        offset =
                            source.GetTextureOffset(p);

                        break;
                    }
                }
            }

            if (texture != null)
            {
                string[] targets =
                {
                    "_UnlitColorMap",
                    "_BaseColorMap",
                    "_BaseMap",
                    "_MainTex"
                };

                // The same texture, scale and offset go into every map slot the new shader has.
                foreach (string p in targets)
                {
                    if (!material.HasProperty(p))
                        continue;

                    material.SetTexture(
                        p,
                        texture
                    );

                    material.SetTextureScale(
                        p,
                        scale
                    );

                    material.SetTextureOffset(
                        p,
                        offset
                    );
                }
            }

            // HDRP uses _SurfaceType 0 for opaque.
            if (material.HasProperty(
                    "_SurfaceType"))
            {
                material.SetFloat(
                    "_SurfaceType",
                    0f
                );
            }

            // Alpha clipping is set up only for textured materials: a 0.30 cutoff, the
            // _ALPHATEST_ON keyword and the AlphaTest render queue (2450), so texels with alpha
            // below 0.3 are discarded.
            if (texture != null)
            {
                if (material.HasProperty(
                        "_AlphaCutoffEnable"))
                {
                    material.SetFloat(
                        "_AlphaCutoffEnable",
                        1f
                    );
                }

                if (material.HasProperty(
                        "_AlphaCutoff"))
                {
                    material.SetFloat(
                        "_AlphaCutoff",
                        0.30f
                    );
                }

                if (material.HasProperty(
                        "_Cutoff"))
                {
                    material.SetFloat(
                        "_Cutoff",
                        0.30f
                    );
                }

                material.EnableKeyword(
                    "_ALPHATEST_ON"
                );

                material.renderQueue =
                    (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }

            return material;
        }

        private static void SetColorIfPresent(
            Material material,
            string property,
            Color color
        )
        {
            if (material.HasProperty(
                    property))
            {
                material.SetColor(
                    property,
                    color
                );
            }
        }

        /// <summary>
        /// UnpatchSelf removes only the patches made under this Harmony ID. harmony is still null
        /// if Awake returned before patching.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null)
                harmony.UnpatchSelf();
        }
    }
}
