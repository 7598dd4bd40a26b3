/*
 * Swaps an item's look for a model loaded from a glTF file found beside the plugin assembly or
 * among the local assets. Apply loads the mesh, centres it on the origin and scales its longest
 * axis to a fixed length. It then has RenderIcon photograph the model into an inventory sprite,
 * hides the prefab's own renderers and parents the model under the prefab. If the graphics device
 * is Null or no file is found, Apply returns early. Any exception destroys the partly built
 * holder.
 */
using System.IO;
using JujutsuValheim.Core;
using JujutsuValheim.Sukuna;
using Jotunn.Managers;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    // 自訂詛咒手指模型：讀 sukuna_finger.glb 貼到物品的 WorldModel 和手持模型。
    // 失敗或沒有繪圖裝置時就保留原本的外觀。
    public static class FingerVisual
    {
        /// <summary>
        /// The model's longest side is scaled to this many metres.
        /// </summary>
        const float WorldLength = 0.17f;     // 世界裡的長度（公尺）
        /// <summary>
        /// A layer used only while rendering the icon, so the icon camera and lights see nothing
        /// but the model.
        /// </summary>
        const int IconLayer = 31;
        /// <summary>
        /// Width and height of the icon in pixels.
        /// </summary>
        const int IconSize = 128;

        static string LocalAssetPath => LocalAssets.Path("sukuna_finger.glb");

        public static void Apply(GameObject itemPrefab, ItemDrop.ItemData.SharedData shared)
        {
            GameObject holder = null;
            try
            {
                // With no graphics device (headless), nothing can be rendered, so the item keeps
                // its look.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                string path = FindFile();
                if (path == null) { Log.Info("Finger model: no sukuna_finger.glb found, using vanilla look"); return; }

                var load = GltfLoader.BuildStatic(path, 4000, 512);
                // The bounding box from the loader gives the size that picks the longest axis and
                // the scale.
                Vector3 size = load.Max - load.Min;
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // A model with no extent would divide by zero in the scale. Its root is destroyed
                // because nothing else holds it yet.
                if (longest < 1e-5f) { Object.Destroy(load.Root); Log.Warn("Finger model: empty"); return; }

                // 把模型中心搬到原點、最長那軸轉到 X。
                Quaternion rot = Quaternion.FromToRotation(
                    size.x >= size.y && size.x >= size.z ? Vector3.right :
                    size.y >= size.z ? Vector3.up : Vector3.forward, Vector3.right);
                // For example, a model 0.5 long gives s = 0.17 / 0.5 = 0.34.
                float s = WorldLength / longest;
                Vector3 center = (load.Min + load.Max) * 0.5f;

                holder = new GameObject("JJK_FingerVisual");
                var t = load.Root.transform;
                t.SetParent(holder.transform, false);
                t.localRotation = rot;
                t.localScale = Vector3.one * s;
                // A child point p ends up at rot*(p*s) + localPosition. Setting localPosition to
                // -rot*center*s puts the box centre exactly on the holder's origin.
                t.localPosition = -(rot * center * s);

                // The icon is rendered while the holder is still unparented, so RenderIcon can
                // move it freely in world space.
                var icon = RenderIcon(holder, WorldLength);
                // Replaces the whole icon array with this one sprite. If rendering failed, the
                // existing icons stay.
                if (icon != null && shared != null) shared.m_icons = new[] { icon };   // 物品欄格子用這張

                // The prefab's layer is read here and applied to every model child below. This
                // also undoes the icon layer that RenderIcon set.
                int layer = itemPrefab.layer;

                // 先把原本的模型隱藏掉
                foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                        r.enabled = false;

                // After parenting, the local transform is reset so the model sits at the prefab's
                // pivot with no extra rotation or scale.
                holder.transform.SetParent(itemPrefab.transform, false);
                holder.transform.localPosition = Vector3.zero;
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                foreach (Transform tr in holder.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = layer;

                Log.Info($"Finger model loaded: tris={load.Triangles} longest={longest:0.###} scale={s:0.###} icon={icon != null}");
            }
            catch (System.Exception e)
            {
                Log.Warn("Finger model failed: " + e);
                // Destroying the holder also removes the loaded root once it has been parented
                // under it.
                if (holder) Object.Destroy(holder);
            }
        }

        static string FindFile()
        {
            // If the directory name is null, an empty string is used, so Combine yields a bare
            // file name.
            string dir = Path.GetDirectoryName(typeof(FingerVisual).Assembly.Location) ?? "";
            // The assembly folder is checked before the local assets path, and the first existing
            // file wins.
            foreach (string p in new[] { Path.Combine(dir, "sukuna_finger.glb"), LocalAssetPath })
                if (File.Exists(p)) return p;
            return null;
        }

        // 把手指轉到固定角度拍一張圖，當物品欄的格子圖。
        static Sprite RenderIcon(GameObject holder, float size)
        {
            // Renders the model from a fixed angle with a throwaway camera and two lights, all
            // culled to the icon layer, into a render texture. The pixels are then read back into
            // a sprite. The finally block destroys every temporary object on both success and
            // failure.
            GameObject camGo = null, keyGo = null, fillGo = null;
            RenderTexture rt = null;
            try
            {
                // The holder's pose is saved so it can be put back before returning.
                Vector3 savedPos = holder.transform.position;
                Quaternion savedRot = holder.transform.rotation;
                // The model is moved 5000 m below the origin, away from the rest of the scene, and
                // given a fixed tilt for the shot.
                holder.transform.position = new Vector3(0f, -5000f, 0f);
                holder.transform.rotation = Quaternion.Euler(18f, -25f, 32f);
                foreach (Transform t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = IconLayer;

                camGo = new GameObject("JJK_IconCam");
                var cam = camGo.AddComponent<Camera>();
                // A disabled camera draws only when Render is called explicitly.
                cam.enabled = false;
                cam.orthographic = true;
                // Orthographic half-height: with size 0.17 it is about 0.105 m, so the frame is
                // about 0.21 m tall, a little more than the model's length.
                cam.orthographicSize = size * 0.62f;
                cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // A fully transparent clear colour leaves the pixels around the finger with zero
                // alpha in the icon.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << IconLayer;
                cam.allowHDR = false; cam.allowMSAA = false;
                // The camera sits 5 m along -Z looking down +Z, well inside its 0.1–20 m clip
                // range.
                camGo.transform.position = holder.transform.position + new Vector3(0f, 0f, -5f);
                camGo.transform.rotation = Quaternion.identity;

                keyGo = new GameObject("JJK_IconKey");
                var key = keyGo.AddComponent<Light>();
                key.type = LightType.Directional; key.intensity = 1.1f; key.shadows = LightShadows.None;
                // Both lights are culled to the icon layer so they light only the model. For
                // directional lights only the rotation matters.
                key.cullingMask = 1 << IconLayer;
                keyGo.transform.rotation = Quaternion.Euler(35f, 25f, 0f);
                fillGo = new GameObject("JJK_IconFill");
                var fill = fillGo.AddComponent<Light>();
                fill.type = LightType.Directional; fill.intensity = 0.7f; fill.shadows = LightShadows.None;
                fill.cullingMask = 1 << IconLayer;
                fillGo.transform.rotation = Quaternion.Euler(-20f, 200f, 0f);

                // A 16-bit depth buffer lets the mesh self-occlude correctly.
                rt = new RenderTexture(IconSize, IconSize, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels reads from the active render texture, so this one is made active and
                // the previous one is restored afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
                tex.Apply(false);
                RenderTexture.active = prev;

                holder.transform.position = savedPos;
                holder.transform.rotation = savedRot;
                // Pivot at the centre, 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (System.Exception e) { Log.Warn("Finger icon failed: " + e.Message); return null; }
            finally
            {
                if (camGo) Object.Destroy(camGo);
                if (keyGo) Object.Destroy(keyGo);
                if (fillGo) Object.Destroy(fillGo);
                // The render texture is released before the object is destroyed. The Texture2D and
                // the sprite are kept and returned.
                if (rt) { rt.Release(); Object.Destroy(rt); }
            }
        }
    }
}
