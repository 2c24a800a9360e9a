/*
 * Each pet's voice: a 3D audio source on the pet's root, created on the pet's first frame and
 * released with the pet. No sound clips ship with the plug-in, so the source stays silent until
 * one is given; a fainted pet's source is stopped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CozyPet
{
    internal static class PetSounds
    {
        static readonly Dictionary<Pet, AudioSource> voices = new Dictionary<Pet, AudioSource>();

        internal static void Tick(Pet p, float dt)
        {
            if (p == null || p.Go == null) return;
            if (!voices.TryGetValue(p, out AudioSource src) || src == null)
            {
                src = p.Go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.maxDistance = 25f;
                voices[p] = src;
            }
            if (p.Fainted && src.isPlaying) src.Stop();
        }

        internal static void Forget(Pet p)
        {
            if (p != null && voices.TryGetValue(p, out AudioSource src))
            {
                if (src != null) Object.Destroy(src);
                voices.Remove(p);
            }
        }
    }
}
