/*
 * Shared builders for the mod's decorations: materials, cubes without colliders, camera-facing
 * text labels and mesh tinting, plus the billboard and spin components they attach. The shader is
 * looked up on the first Material call and then cached. Cuboid and Label create children under the
 * parent they are given, and SlowSpin rotates whatever rig it is placed on.
 */
using UnityEngine;

namespace EquationInvasion
{
    internal static class MathVisuals
    {
        private static Shader shader;

        /// <summary>
        /// Tries the game's addressable standard shader first, then each named fallback in order,
        /// and returns null only if none of them is found.
        /// </summary>
        private static Shader LoadShader()
        {
            Shader s = null;
            try
            {
                s = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            }
            catch (System.Exception e)
            {
                EquationInvasionPlugin.Log.LogWarning("HGStandard shader unavailable, using fallbacks: " + e.Message);
            }
            if (!s) s = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!s) s = Shader.Find("Standard");
            if (!s) s = Shader.Find("Unlit/Color");
            if (!s) s = Shader.Find("Sprites/Default");
            return s;
        }

        public static Material Material(Color color)
        {
            if (!shader) shader = LoadShader();
            // Each call makes a new material, so every cube gets its own.
            var m = new Material(shader);
            m.color = color;
            // Emission is set only on shaders that expose it, at 60% of the base colour.
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", color * 0.6f);
            }
            return m;
        }

        public static GameObject Cuboid(Transform parent, Vector3 localPosition, Vector3 localScale, Color color, string name)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            var collider = go.GetComponent<Collider>();
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to keep it out of physics right away.
            if (collider != null) { collider.enabled = false; Object.Destroy(collider); }
            go.GetComponent<Renderer>().material = Material(color);
            return go;
        }

        public static TextMesh Label(Transform parent, string text, Vector3 localPosition, Color color, float charSize = 0.16f, int fontSize = 38)
        {
            var go = new GameObject("MathGlyph_" + text);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.fontSize = fontSize;
            tm.characterSize = charSize;
            tm.color = color;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            go.AddComponent<MathBillboard>();
            return tm;
        }

        public static void TintMeshRenderers(GameObject obj, Color color)
        {
            // Includes inactive children; property blocks override colour per renderer and leave
            // the shared materials unchanged.
            foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", color);
                block.SetColor("_EmissionColor", color * 0.35f);
                renderer.SetPropertyBlock(block);
            }
        }
    }

    internal sealed class MathBillboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // Copying the camera's rotation keeps the text parallel to the view; nothing happens
            // when there is no main camera.
            if (cam) transform.rotation = cam.transform.rotation;
        }
    }

    internal sealed class SlowSpin : MonoBehaviour
    {
        public float Speed = 40f;
        /// <summary>
        /// Speed is in degrees per second around the local up axis, and negative values spin the
        /// other way.
        /// </summary>
        private void Update() { transform.Rotate(Vector3.up, Speed * Time.deltaTime, Space.Self); }
    }
}
