/*
 * Loads a model prefab from an asset bundle next to the plugin and attaches it, with new HDRP
 * materials and helper components, to each spawned instance of another mod's BrolyAI enemy. Awake
 * finds that enemy type by reflection and installs Harmony postfixes on its Start, on the base
 * EnemyAI.Start and on its grab RPC. It also hooks the SendPosStream and PosStreamClientRpc
 * methods, and only when SendPosStream exists. The postfixes are static and read the prefab, music
 * path and enemy type from static fields that Awake fills, so they do nothing useful until Awake
 * has run to the end. OnBCStart builds the visual under a child named ZBrolyVisual, and OnBCGrab
 * later finds that child by name to forward grab events.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZBrolyReskin
{
    /// <summary>
    /// The same identifier is reused as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin("com.zbroly.reskin", "Z Broly Reskin", "1.0.5")]
    [BepInDependency("ModAuthorOne.BrolyCulo", BepInDependency.DependencyFlags.SoftDependency)]
    public class ZBrolyReskinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// First GameObject in the bundle; OnBCStart returns early while this is null, so a failed
        /// load leaves spawned enemies unchanged.
        /// </summary>
        private static GameObject brolyPrefab;
        /// <summary>
        /// Held for the plugin's lifetime; it is never unloaded here, so the prefab taken from it
        /// stays loaded.
        /// </summary>
        private static AssetBundle brolyBundle;
        /// <summary>
        /// Built in Awake from the plugin folder and handed to every ZBrolyChaseMusic instance.
        /// </summary>
        private static string customMusicPath;
        /// <summary>
        /// Set only after the prefab has loaded; OnBaseEnemyStart uses it to filter out every other
        /// EnemyAI subclass.
        /// </summary>
        private static Type brolyAiType;

        /// <summary>
        /// Never unpatched, so every hook outlives this component (see OnDestroy).
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Each failure up to the Start patch returns before any Harmony patch is installed,
        /// leaving the game unmodified.
        /// </summary>
        private void Awake()
        {
            // Info.Location is the plugin DLL path, so every resource is resolved beside the DLL.
            string pluginFolder = System.IO.Path.GetDirectoryName(Info.Location);
            customMusicPath = System.IO.Path.Combine(pluginFolder,"CustomAudio","ChaseMusic.mp3");
            Logger.LogInfo(
                "Automatic chase music path: " +
                customMusicPath
            );
            string assetPath = System.IO.Path.Combine(pluginFolder,"zbrolyassets");
            if (!System.IO.File.Exists(assetPath))
            {
                Logger.LogError("Z Broly AssetBundle missing!");
                return;
            }
            // The existence check above separates a missing file from one that exists but fails to
            // load as a bundle.
            brolyBundle = AssetBundle.LoadFromFile(assetPath);
            if (brolyBundle == null)
            {
                Logger.LogError("Failed to load Z Broly AssetBundle!");
                return;
            }
            // Only element 0 is used; with several GameObjects in the bundle, which one becomes
            // the model depends on LoadAllAssets order.
            GameObject[] assets = brolyBundle.LoadAllAssets<GameObject>(); if (assets.Length == 0) { Logger.LogError("No Z Broly prefab found!"); return; }
            brolyPrefab = assets[0];
            Logger.LogInfo("Z Broly prefab loaded: " + brolyPrefab.name);

            Type type = null;
            // Stops after the first assembly with the matching name, whether or not it holds a
            // BrolyAI type; a BrolyAI in any other assembly is ignored.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != "ModAuthorTwo.BrolyCulo") continue;
                foreach (Type t in asm.GetTypes()) { if (t.Name == "BrolyAI") { type = t; break; } }
                break;
            }

            if (type == null)
            {
                Logger.LogError("BrolyCulo AI not found!");
                return;
            }

            brolyAiType = type;
            Logger.LogInfo("BC+ COMPAT: BrolyAI type: " + type.AssemblyQualifiedName);

            // AccessTools.Method also searches base types, so this can resolve to an inherited
            // Start if BrolyAI declares none.
            MethodInfo startMethod = AccessTools.Method(type, "Start");

            if (startMethod == null)
            {
                Logger.LogError("BrolyCulo Start method not found!");
                return;
            }

            harmony = new Harmony("com.zbroly.reskin");

            // The primary spawn hook; OnBCStart receives the enemy as __instance through Harmony's
            // parameter injection.
            harmony.Patch(startMethod, postfix: new HarmonyMethod(typeof(ZBrolyReskinPlugin), nameof(OnBCStart)));
            Logger.LogInfo("BC+ COMPAT: BrolyAI.Start postfix installed: " + startMethod.DeclaringType.FullName + "." + startMethod.Name);

            // Compatibility fallback: still capture the spawned instance through EnemyAI.Start.
            // Duplicate prevention is handled inside OnBCStart.

            MethodInfo startCompatMethod = AccessTools.DeclaredMethod(typeof(EnemyAI),"Start");

            // DeclaredMethod finds Start only when EnemyAI itself declares it; patching it fires
            // for every enemy type, so OnBaseEnemyStart must filter by brolyAiType.
            if (startCompatMethod != null)
            {
                try
                {
                    harmony.Patch(startCompatMethod, postfix: new HarmonyMethod(typeof(ZBrolyReskinPlugin), nameof(OnBaseEnemyStart)));
                    Logger.LogInfo("BC+ COMPAT: EnemyAI.Start fallback installed: " + startCompatMethod.DeclaringType.FullName + "." + startCompatMethod.Name);
                }
                catch (Exception exception)
                {
                    Logger.LogError("BC+ COMPAT: EnemyAI.Start fallback failed: " + exception);
                }
            }
            else
            {
                Logger.LogWarning("BC+ COMPAT: EnemyAI.Start not found; BrolyAI.Start hook is still active.");
            }

            // Optional: without it, OnBCGrab never runs and grab detection is left to
            // ZBrolyGrabSync itself.
            MethodInfo grabMethod = AccessTools.Method(type, "AttackPlayerClientRpc");

            if (grabMethod != null)
            {
                harmony.Patch(grabMethod, postfix: new HarmonyMethod(typeof(ZBrolyReskinPlugin), nameof(OnBCGrab)));
                Logger.LogInfo("BrolyCulo grab RPC patch installed!");
            }
            else
            {
                Logger.LogWarning("Grab RPC unavailable; using flag detection.");
            }

            // A SendPosStream overload taking exactly (Vector3, float, bool) marks the
            // BrolyCuloPlus variant; its absence turns off both bridges below.
            MethodInfo plusSendMethod = AccessTools.DeclaredMethod(
                type, "SendPosStream",
                new Type[]
                {
                    typeof(Vector3),
                    typeof(float),
                    typeof(bool)
                });

            if (plusSendMethod != null)
            {
                // Started before the postfix is attached, so the bridge is running by the time
                // AfterPlusSend can first fire.
                ZBrolyPlusDragBridge.EnsureRunning(harmony);
                harmony.Patch(
                    plusSendMethod,
                    postfix: new HarmonyMethod(typeof(ZBrolyPlusDragBridge), nameof(ZBrolyPlusDragBridge.AfterPlusSend))
                );
                Logger.LogInfo("BC+ BRIDGE: SendPosStream hook installed.");

                MethodInfo nativePositionRpc = AccessTools.DeclaredMethod(
                    type, "PosStreamClientRpc",
                    new Type[]
                    {
                        typeof(Vector3),
                        typeof(float),
                        typeof(bool)
                    });

                // Optional extra hook; the SendPosStream hook above stays installed even if this
                // RPC is not found.
                if (nativePositionRpc != null)
                {
                    harmony.Patch(
                        nativePositionRpc,
                        postfix: new HarmonyMethod(
                            typeof(ZBrolyPlusDragBridge),
                            nameof(ZBrolyPlusDragBridge.AfterNativePositionRpc))
                    );
                }

                // Receives the resolved BrolyAI type so the effects bridge can patch it itself.
                ZBrolyPlusEffectsBridge.Install(harmony, type);
                Logger.LogInfo("BC+ BRIDGE: active for BrolyCuloPlus only.");
            }
            else
            {
                Logger.LogInfo("BC+ BRIDGE: original BrolyCulo; disabled.");
            }

            Logger.LogInfo("Z Broly Reskin v1.0.5 HARMONY DRAG + EFFECTS TEST initialized!");
        }


        /// <summary>
        /// Declared as object so one postfix fits EnemyAI.Start no matter which subclass is
        /// running.
        /// </summary>
        public static void OnBaseEnemyStart(object __instance)
        {
            try
            {
                // Non-Broly enemies return here silently; for a BrolyAI both this and the
                // BrolyAI.Start postfix may run, and the child-name check in OnBCStart makes the
                // second call a no-op.
                if (__instance == null || brolyAiType == null || !brolyAiType.IsInstanceOfType(__instance)) return;
                Debug.Log("[Z Broly Reskin] BC+ COMPAT: BASE START REACHED | " + __instance.GetType().FullName);
                OnBCStart(__instance);
            }
            catch (Exception exception) { Debug.LogError("[Z Broly Reskin] BC+ base Start fallback error: " + exception); }
        }

        // =========================
        // SKIN THE MODEL
        // =========================
        public static void OnBCStart(object __instance)
        {
            // Every failure is caught and logged so that an exception in this postfix does not
            // propagate into the enemy's Start.
            try
            {
                Component enemy = __instance as Component;

                if (enemy == null || brolyPrefab == null)
                {
                    Debug.LogError("[Z Broly Reskin] Missing enemy or prefab!");
                    return;
                }

                // Duplicate guard shared by both Start hooks: once the ZBrolyVisual child exists,
                // any later call returns before building anything.
                if (enemy.transform.Find("ZBrolyVisual") != null) return;

                // Instantiate with a parent keeps the prefab's local transform, so the local
                // values set below are relative to the enemy root.
                GameObject visual = Instantiate(brolyPrefab,enemy.transform);

                visual.name = "ZBrolyVisual";

                visual.transform.localPosition = Vector3.zero;

                // Multiplies rather than replaces, so the prefab's own rotation is kept and then
                // turned a half-turn about Y; for an identity prefab rotation the model ends up
                // facing the opposite way from the enemy's forward axis.
                visual.transform.localRotation =
                visual.transform.localRotation *
                Quaternion.Euler(0f, 180f, 0f);

                visual.transform.localScale = Vector3.one;

                // Only the root object's Animator is looked up; one on a child does not count, and
                // the visual is destroyed.
                Animator animator = visual.GetComponent<Animator>();

                if (animator == null)
                {
                    Debug.LogError("[Z Broly Reskin] Animator missing!");

                    Destroy(visual);

                    return;
                }

                // Root motion is off so the animation cannot move the visual away from the enemy
                // root it is parented to.
                animator.applyRootMotion = false;
                animator.speed = 1f;

                Shader litShader = Shader.Find("HDRP/Lit");
                Shader unlitShader = Shader.Find("HDRP/Unlit");

                // Lit is required for every non-face material, so the visual is dropped; Unlit is
                // only optional because face materials fall back to Lit.
                if (litShader == null || !litShader.isSupported)
                {
                    Debug.LogError("[Z Broly Reskin] HDRP/Lit unavailable!");
                    Destroy(visual);
                    return;
                }

                if (unlitShader == null || !unlitShader.isSupported)
                {
                    Debug.LogWarning("[Z Broly Reskin] HDRP/Unlit unavailable. Face will fall back to HDRP/Lit.");
                }

                // Includes renderers on inactive objects, but the enabled check below still skips
                // renderers whose component is disabled.
                SkinnedMeshRenderer[] renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);

                int convertedMeshes = 0;
                int convertedFaceMaterials = 0;

                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    if (!renderer.enabled) continue;

                    renderer.updateWhenOffscreen = true;
                    renderer.forceRenderingOff = false;

                    // Facial parts are matched by both object name and material name.
                    Material[] source = renderer.sharedMaterials;
                    // A renderer with no materials still gets one slot; the null source then
                    // yields a white fallback material.
                    int count = Mathf.Max(1, source.Length);
                    Material[] replacements = new Material[count];

                    for (int i = 0; i < count; i++)
                    {
                        Material sourceMaterial = i < source.Length ? source[i] : null;
                        bool isFace = IsFacialMaterial(renderer.gameObject.name, sourceMaterial);

                        // The face branch requires a supported Unlit shader; otherwise a matched
                        // face gets the Lit conversion like any other slot.
                        if (isFace && unlitShader != null && unlitShader.isSupported)
                        {
                            replacements[i] = CreateUnlitFaceMaterial(sourceMaterial, unlitShader);
                            convertedFaceMaterials++;

                            Debug.Log(
                                "[Z Broly Reskin] FACE MATERIAL: "
                                + renderer.gameObject.name
                                + " | Original: "
                                + (sourceMaterial != null ? sourceMaterial.name : "NULL")
                                + " | New shader: HDRP/Unlit | Cutout: 0.5"
                            );
                        }
                        else
                        {
                            replacements[i] = CreateLitMaterial(sourceMaterial, litShader);
                        }
                    }

                    // Each slot gets a newly created material, so every spawn owns its own set and
                    // the bundle's materials are left untouched.
                    renderer.sharedMaterials = replacements;

                    convertedMeshes++;
                }

                Debug.Log(
                    "[Z Broly Reskin] Converted meshes: "
                    + convertedMeshes
                    + " | Facial materials: "
                    + convertedFaceMaterials
                );

                if (convertedFaceMaterials == 0)
                {
                    Debug.LogWarning("[Z Broly Reskin] No facial materials matched the expected names!");
                }

                // Created before the walk sync because the walk sync is given this reference.
                ZBrolyGrabSync grabSync = visual.AddComponent<ZBrolyGrabSync>();

                grabSync.Configure(enemy,animator);

                ZBrolyWalkSync walk = visual.AddComponent<ZBrolyWalkSync>();

                walk.enemyRoot = enemy.transform;
                walk.brolyAnimator = animator;
                walk.grabSync = grabSync;

                // HideNow runs immediately after the other references are set, rather than waiting
                // for the component's own Unity callbacks.
                ZBrolyHideOriginalVisuals hide = visual.AddComponent<ZBrolyHideOriginalVisuals>();

                hide.enemyRoot = enemy.transform;
                hide.zBrolyRoot = visual.transform;

                hide.HideNow();



                // Receives the path built in Awake; the mp3 file's existence is not checked here.
                ZBrolyChaseMusic music = visual.AddComponent<ZBrolyChaseMusic>();

                music.Initialize(enemy.transform,customMusicPath);

                ZBrolyChaseAudioSync audioSync = visual.AddComponent<ZBrolyChaseAudioSync>();

                audioSync.Initialize(enemy);

                Debug.Log(
                    "[Z Broly Reskin] Audio sync attached to BrolyCulo!"
                );

                Debug.Log("[Z Broly Reskin] Z Broly ready!");
            }
            catch (Exception e)
            {
                Debug.LogError("[Z Broly Reskin] Spawn error: " + e);
            }
        }
        /// <summary>
        /// A match on either the GameObject name or the material name counts, both compared
        /// case-insensitively as substrings.
        /// </summary>
        private static bool IsFacialMaterial(string meshName,Material source)
        {
            if (!string.IsNullOrEmpty(meshName) && meshName.IndexOf("41_mesh15.003",StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Fallback for export variants where the submesh keeps the material name but
            // Unity reports an unexpected GameObject name.
            if (source != null && source.name.IndexOf("41_mesh5.003",StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Properties are checked in order and the first one the material has wins; an HDRP Lit
        /// source with _BaseColor returns that colour, and a material with none of them returns
        /// white.
        /// </summary>
        private static Color GetSourceColor(Material source)
        {
            if (source == null) return Color.white;

            string[] colorProperties =
            {
                "_UnlitColor",
                "_BaseColor",
                "_Color"
            };

            foreach (string property in colorProperties)
            {
                if (source.HasProperty(property))
                    return source.GetColor(property);
            }

            return Color.white;
        }

        /// <summary>
        /// Scale and offset are filled even on failure, as (1,1) and (0,0), so callers can always
        /// use them.
        /// </summary>
        private static Texture GetSourceTexture(Material source,out Vector2 textureScale,out Vector2 textureOffset)
        {
            textureScale = Vector2.one;
            textureOffset = Vector2.zero;

            if (source == null) return null;

            string[] textureProperties =
            {
                "_UnlitColorMap",
                "_BaseColorMap",
                "_BaseMap",
                "_MainTex"
            };

            foreach (string property in textureProperties)
            {
                if (!source.HasProperty(property)) continue;

                Texture texture = source.GetTexture(property);

                // A property that exists but holds no texture does not end the search; the next
                // name in the list is tried.
                if (texture == null) continue;

                textureScale = source.GetTextureScale(property);
                textureOffset = source.GetTextureOffset(property);

                return texture;
            }

            return null;
        }

        /// <summary>
        /// Copies colour and texture into both the Unlit and Base slots when present, so the result
        /// does not depend on which naming the shader exposes.
        /// </summary>
        private static Material CreateUnlitFaceMaterial(Material source,Shader unlitShader)
        {
            Material face = new Material(unlitShader);
            face.name = source != null ? "ZBroly_UnlitFace_" + source.name : "ZBroly_UnlitFace_Fallback";

            Color color = GetSourceColor(source);

            if (face.HasProperty("_UnlitColor"))
                face.SetColor("_UnlitColor",color);

            if (face.HasProperty("_BaseColor"))
                face.SetColor("_BaseColor",color);

            // The source's tiling and offset are copied with the texture so the UV layout matches
            // the original.
            Texture texture = GetSourceTexture(source,out Vector2 textureScale,out Vector2 textureOffset);

            if (texture != null)
            {
                if (face.HasProperty("_UnlitColorMap"))
                {
                    face.SetTexture("_UnlitColorMap",texture);
                    face.SetTextureScale("_UnlitColorMap",textureScale);
                    face.SetTextureOffset("_UnlitColorMap",textureOffset);
                }

                if (face.HasProperty("_BaseColorMap"))
                {
                    face.SetTexture("_BaseColorMap",texture);
                    face.SetTextureScale("_BaseColorMap",textureScale);
                    face.SetTextureOffset("_BaseColorMap",textureOffset);
                }
            }

            // HDRP cutout mask. Opaque and Double-sided remain disabled.
            if (face.HasProperty("_SurfaceType"))
                face.SetFloat("_SurfaceType",0f);

            // Every property is guarded by HasProperty, so a shader lacking any of them is simply
            // left at its defaults.
            if (face.HasProperty("_AlphaCutoffEnable"))
                face.SetFloat("_AlphaCutoffEnable",1f);

            if (face.HasProperty("_AlphaCutoff"))
                face.SetFloat("_AlphaCutoff",0.5f);

            if (face.HasProperty("_Cutoff"))
                face.SetFloat("_Cutoff",0.5f);

            if (face.HasProperty("_AlphaCutoffShadow"))
                face.SetFloat("_AlphaCutoffShadow",0.5f);

            // The keyword and the AlphaTest render queue are set together with the cutoff values
            // above, with no HasProperty guard.
            face.EnableKeyword("_ALPHATEST_ON");
            face.renderQueue = (int)RenderQueue.AlphaTest;

            if (face.HasProperty("_DoubleSidedEnable"))
                face.SetFloat("_DoubleSidedEnable",0f);

            Debug.Log(
                "[Z Broly Reskin] Unlit face converted: "
                + face.name
                + " | Texture: "
                + (texture != null ? texture.name : "NONE")
            );

            return face;
        }

        /// <summary>
        /// Produces an opaque, non-emissive HDRP Lit copy of the source colour and texture, with
        /// metallic 0 and smoothness 0.2.
        /// </summary>
        private static Material CreateLitMaterial(Material source,Shader litShader)
        {
            Material material = new Material(litShader);
            material.name = source != null ? "ZBroly_Lit_" + source.name : "ZBroly_Lit_Fallback";

            Color color = GetSourceColor(source);

            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor",color);

            Texture texture = GetSourceTexture(
                source,
                out Vector2 textureScale,
                out Vector2 textureOffset
            );

            // Only _BaseColorMap is filled; the lookup above may still have read the texture from
            // _MainTex or another legacy name.
            if (texture != null && material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap",texture);
                material.SetTextureScale("_BaseColorMap",textureScale);
                material.SetTextureOffset("_BaseColorMap",textureOffset);
            }

            if (material.HasProperty("_SurfaceType"))
                material.SetFloat("_SurfaceType",0f);

            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic",0f);

            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness",0.2f);

            // Emission is cleared by setting black, removing the map and disabling the keyword, so
            // no glow is carried over.
            if (material.HasProperty("_EmissiveColor"))
                material.SetColor("_EmissiveColor",Color.black);

            if (material.HasProperty("_EmissiveColorMap"))
                material.SetTexture("_EmissiveColorMap",null);

            material.DisableKeyword("_EMISSIVE_COLOR_MAP");

            // Apply alpha cutout whenever there is a base color texture so that transparent
            // regions are clipped; materials without a texture are left untouched.
            if (texture != null)
            {
                // Threshold 0.3 here against 0.5 for faces, so lit body parts keep more
                // semi-transparent texels than the face does.
                if (material.HasProperty("_AlphaCutoffEnable"))
                    material.SetFloat("_AlphaCutoffEnable",1f);

                if (material.HasProperty("_AlphaCutoff"))
                    material.SetFloat("_AlphaCutoff",0.3f);

                if (material.HasProperty("_Cutoff"))
                    material.SetFloat("_Cutoff",0.3f);

                material.EnableKeyword("_ALPHATEST_ON");
                material.renderQueue = (int)RenderQueue.AlphaTest;
            }

            return material;
        }

        // =========================
        // GRAB SYNC
        // =========================
        public static void OnBCGrab(object __instance)
        {
            // Relies on OnBCStart having named the child ZBrolyVisual; enemies without a visual or
            // sync component are skipped silently.
            try
            {
                Component enemy = __instance as Component;

                if (enemy == null) return;

                Transform visual = enemy.transform.Find("ZBrolyVisual");

                if (visual == null) return;

                ZBrolyGrabSync sync = visual.GetComponent<ZBrolyGrabSync>();

                // The RPC name is passed to TriggerGrab as a string.
                if (sync != null) sync.TriggerGrab("AttackPlayerClientRpc");
            }
            catch (Exception e)
            {
                Debug.LogError("[Z Broly Reskin] Grab hook error: " + e);
            }
        }

        /// <summary>
        /// Only logs, so the static fields and Harmony patches stay in effect for spawns after this
        /// component is gone.
        /// </summary>
        private void OnDestroy()
        {
            Debug.LogWarning("[Z Broly Reskin] Plugin component destroyed; preserving Harmony patches for Broly spawns.");
        }
    }
}
