/*
 * Creates pet materials on the game's HDRP/Lit shader when one can be found, and otherwise on the
 * first supported shader from a short unlit list. Each shader lookup runs once per session behind
 * its flag, and its result is cached even when it is null. Make is the only entry point. It tries
 * the lit path first and drops to the unlit path only when no lit shader exists. It returns null
 * when neither lookup finds a shader, so callers must handle a missing material.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace CozyPet;

//HDRP/Lit to match the rest of the game.
internal static class PetMaterials
{
    static Shader lit, unlit;
    static bool searchedLit, searchedUnlit;

    //Purity: only accept HDRP/Lit (never a renamed Standard impostor).
    static Shader FindLit()
    {
        // The flag is set before searching, so a failed search is not retried on later calls.
        if (searchedLit) return lit;
        searchedLit = true;
        var s = Shader.Find("HDRP/Lit");
        if (s != null && s.isSupported) lit = s;
        if (lit == null)
        {
            // When Shader.Find fails, this scans the renderers currently in the scene and takes a
            // supported shader with the exact name from one of their materials.
            foreach (var rend in Object.FindObjectsOfType<Renderer>())
            {
                var m = rend != null ? rend.sharedMaterial : null;
                if (m == null || m.shader == null || !m.shader.isSupported) continue;
                if (m.shader.name != "HDRP/Lit") continue;
                lit = m.shader;
                break;
            }
        }
        if (lit == null) CozyPetPlugin.Log.LogWarning("[CozyPet] HDRP/Lit not found; using unlit fallback.");
        return lit;
    }

    static Shader FindUnlit()
    {
        if (searchedUnlit) return unlit;
        searchedUnlit = true;
        // Order sets priority: the first supported shader wins, and Standard is the last resort.
        foreach (var name in new[] { "HDRP/Unlit", "Unlit/Texture", "Standard" })
        {
            var s = Shader.Find(name);
            if (s != null && s.isSupported) { unlit = s; break; }
        }
        if (unlit == null) CozyPetPlugin.Log.LogError("[CozyPet] No usable shader found.");
        return unlit;
    }

    internal static Material Make(string name, Color color, Texture2D tex, float smoothness, float metallic, Color emissive)
    {
        var shader = FindLit();
        if (shader == null)
        {
            shader = FindUnlit();
            if (shader == null) return null;
            var um = new Material(shader) { name = name };
            // Different shaders name their color and texture slots differently, so every slot that
            // exists is filled. Smoothness, metallic and emissive are ignored on this path.
            if (um.HasProperty("_UnlitColor")) um.SetColor("_UnlitColor", color);
            if (um.HasProperty("_BaseColor")) um.SetColor("_BaseColor", color);
            if (um.HasProperty("_Color")) um.SetColor("_Color", color);
            if (tex != null)
            {
                if (um.HasProperty("_UnlitColorMap")) um.SetTexture("_UnlitColorMap", tex);
                if (um.HasProperty("_MainTex")) um.SetTexture("_MainTex", tex);
            }
            // 2000 is Unity's opaque geometry queue.
            um.renderQueue = 2000;
            return um;
        }
        var m = new Material(shader) { name = name };
        m.SetColor("_BaseColor", color);
        if (tex != null && m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
        // Inputs outside 0..1 are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(metallic));
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Clamp01(smoothness));
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emissive);
        if (m.HasProperty("_UseEmissiveIntensity")) m.SetFloat("_UseEmissiveIntensity", 0f);
        // A surface type of 0 keeps the material opaque.
        if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 0f);
        m.renderQueue = 2000;
        return m;
    }
}
