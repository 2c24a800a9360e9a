/*
 * Keeps four arm-and-placement poses (dog and cat, each for third and first person). They are
 * loaded lazily from a JSON file in the BepInEx config folder, and species defaults fill any that
 * are missing. During a carry, HoldArms and KeepArms drive the body animator into the hold
 * animation of a two-handed item, picked once from the game's item list. ApplyArms then bends arm
 * bones found by name on top of that animation, and Place puts the pet where that item would sit
 * in the player's item holder. The chosen item, animator parameters, arm rigs and pet body centres
 * are cached in static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using UnityEngine;

namespace CozyPet
{
    // The hold pose and where the pet sits follow a two-handed item the player could hold.
    // The arm sliders are kept in a file for everyone who has saved them.
    internal static class CarryPoses
    {
        /// <summary>
        /// These stay null until the first For or ForFp call runs Load. Only dog is tested as the
        /// loaded flag, because Load leaves all four non-null together.
        /// </summary>
        private static CarryPose dog;
        private static CarryPose cat;
        private static CarryPose dogFp;
        private static CarryPose catFp;

        /// <summary>
        /// Load and Save both use this one path under the BepInEx config folder.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Paths.ConfigPath, "CozyPet_CarryPose.json");

        public static CarryPose For(PetSpecies s)
        {
            // Load always leaves dog set, so this lazy load runs once.
            if (dog == null) Load();
            return s == PetSpecies.Cat ? cat : dog;
        }

        public static CarryPose ForFp(PetSpecies s)
        {
            if (dog == null) Load();
            return s == PetSpecies.Cat ? catFp : dogFp;
        }

        // Third-person for the body mesh, first-person for the arms mesh.
        public static CarryPose For(PetSpecies s, bool firstPerson)
        {
            return firstPerson ? ForFp(s) : For(s);
        }

        // ---------- save / load ----------

        private sealed class FileData
        {
            /// <summary>
            /// These field defaults apply when the JSON lacks a key. A key written as null still
            /// yields null, and Load replaces that with a default.
            /// </summary>
            public CarryPose Dog = CarryPose.DefaultFor(PetSpecies.Dog, false);
            public CarryPose Cat = CarryPose.DefaultFor(PetSpecies.Cat, false);
            public CarryPose DogFp = CarryPose.DefaultFor(PetSpecies.Dog, true);
            public CarryPose CatFp = CarryPose.DefaultFor(PetSpecies.Cat, true);
        }

        public static void Load()
        {
            try
            {
                // The file is read only when the pose editor setting exists and is on. Otherwise
                // the current values are kept, and only null ones get defaults below.
                if (CozyPetPlugin.PoseEditorEnabled != null
                    && CozyPetPlugin.PoseEditorEnabled.Value
                    && File.Exists(FilePath))
                {
                    // A file holding just the JSON null deserializes to null, hence the ?. reads.
                    // Malformed JSON throws and is caught below.
                    var f = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(FilePath));
                    dog = f?.Dog;
                    cat = f?.Cat;
                    dogFp = f?.DogFp;
                    catFp = f?.CatFp;
                }
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carry pose file unreadable, using defaults: " + e.Message);
            }

            // This runs after the try, so a missing, disabled, null or unreadable file still
            // leaves all four poses set.
            if (dog == null) dog = CarryPose.DefaultFor(PetSpecies.Dog, false);
            if (cat == null) cat = CarryPose.DefaultFor(PetSpecies.Cat, false);
            if (dogFp == null) dogFp = CarryPose.DefaultFor(PetSpecies.Dog, true);
            if (catFp == null) catFp = CarryPose.DefaultFor(PetSpecies.Cat, true);
        }

        public static void Save()
        {
            try
            {
                // For and ForFp load first if needed, so a save before any read writes defaults or
                // file values rather than nulls. The initializer defaults in FileData are built
                // and then overwritten here.
                var f = new FileData
                {
                    Dog = For(PetSpecies.Dog),
                    Cat = For(PetSpecies.Cat),
                    DogFp = ForFp(PetSpecies.Dog),
                    CatFp = ForFp(PetSpecies.Cat)
                };
                // This rewrites the whole file with all four poses. A write failure is logged and
                // not thrown.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(f, Formatting.Indented));
                CozyPetPlugin.Log.LogInfo("[CozyPet] Carry arm pose saved to " + FilePath);
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carry pose save failed: " + e.Message);
            }
        }

        public static void Reset(PetSpecies s, bool firstPerson)
        {
            // Called only for its load side effect, so the three poses not reset here cannot be
            // left null.
            For(s);
            if (firstPerson)
            {
                // The pose is replaced by a parameterless CarryPose, not by DefaultFor. Nothing
                // reaches the file until Save runs.
                if (s == PetSpecies.Cat) catFp = new CarryPose();
                else dogFp = new CarryPose();
                return;
            }
            if (s == PetSpecies.Cat) cat = new CarryPose();
            else dog = new CarryPose();
        }

        // ---------- the hold itself ----------

        private static readonly Dictionary<Animator, HashSet<string>> paramCache =
            new Dictionary<Animator, HashSet<string>>();
        /// <summary>
        /// Keyed by bone root. A null value records that no rig was found, so the search and the
        /// log run once per root.
        /// </summary>
        private static readonly Dictionary<Transform, Rig> rigCache = new Dictionary<Transform, Rig>();
        /// <summary>
        /// Each pet's body centre in the pet's own local space, kept until Forget.
        /// </summary>
        private static readonly Dictionary<Pet, Vector3> petCentre = new Dictionary<Pet, Vector3>();

        private static string engineAnim;
        private static Item engineItem;
        /// <summary>
        /// Set once the item list has been scanned. engineAnim and engineItem hold their results
        /// only after that.
        /// </summary>
        private static bool holdLooked;

        // Which animation the body plays while it carries a pet: the two-handed engine grab,
        // or any other two-handed scrap item, so both arms go up to the chest and hold.
        public static string EngineHoldAnim()
        {
            if (holdLooked) return engineAnim;

            var ss = StartOfRound.Instance;
            // If the round or its item list is not ready yet, the fallback is returned without
            // setting holdLooked, so a later call scans again.
            if (ss == null || ss.allItemsList == null || ss.allItemsList.itemsList == null)
                return "HoldLung";
            holdLooked = true;

            Item nameMatch = null;
            Item anyTwoHanded = null;
            foreach (var it in ss.allItemsList.itemsList)
            {
                if (it == null) continue;
                string n = (it.itemName ?? "").ToLowerInvariant();
                // A name match wins at once and ends the scan. Otherwise the first two-handed
                // scrap item with a grab animation is kept, so list order decides between
                // candidates.
                if (n.Contains("v-type") || n.Contains("engine")) { nameMatch = it; break; }
                if (anyTwoHanded == null && it.twoHanded && it.twoHandedAnimation
                    && it.isScrap && !string.IsNullOrEmpty(it.grabAnim))
                    anyTwoHanded = it;
            }

            Item picked = nameMatch ?? anyTwoHanded;
            engineItem = picked;
            // With no pick, or a pick without grabAnim, the fallback name is used. engineItem
            // stays null when nothing was picked.
            engineAnim = picked != null && !string.IsNullOrEmpty(picked.grabAnim)
                ? picked.grabAnim : "HoldLung";

            CozyPetPlugin.Log.LogInfo("[CozyPet] Pet carry uses the hold animation '" + engineAnim
                + "' from " + (picked != null ? picked.itemName : "(fallback)") + ".");
            return engineAnim;
        }

        private static bool Has(Animator a, string name, AnimatorControllerParameterType type)
        {
            if (a == null || string.IsNullOrEmpty(name)) return false;
            HashSet<string> set;
            // Parameters are read once per animator and stored as "type:name", so a bool named
            // Grab becomes "Bool:Grab". The same name with another type therefore does not match.
            if (!paramCache.TryGetValue(a, out set))
            {
                set = new HashSet<string>();
                // If reading the parameters throws, the empty set is still cached, and every later
                // set on that animator becomes a no-op.
                try { foreach (var p in a.parameters) set.Add(p.type + ":" + p.name); } catch { }
                paramCache[a] = set;
            }
            return set.Contains(type + ":" + name);
        }

        private static void SetBool(Animator a, string n, bool v)
        {
            if (Has(a, n, AnimatorControllerParameterType.Bool)) a.SetBool(n, v);
        }

        private static void Trigger(Animator a, string n)
        {
            // The trigger is reset before it is set, so one still pending from an earlier call is
            // cleared first.
            if (Has(a, n, AnimatorControllerParameterType.Trigger)) { a.ResetTrigger(n); a.SetTrigger(n); }
        }

        // The body mesh runs the arm pose while carrying.
        public static void HoldArms(PlayerControllerB pl, bool on)
        {
            Animator a = pl != null ? pl.playerBodyAnimator : null;
            if (a == null) return;

            // The animation name is resolved before the on/off branch, so turning off clears the
            // same bool that turning on raised.
            string holdAnim = EngineHoldAnim();
            try
            {
                if (on)
                {
                    // Turning on clears the cancel and invalidated flags, fires both hold-switch
                    // triggers, then raises the grab bools and the item's hold bool. Turning off
                    // lowers those bools and sets cancelHolding.
                    SetBool(a, "cancelHolding", false);
                    SetBool(a, "GrabInvalidated", false);
                    Trigger(a, "SwitchHoldAnimationTwoHanded");
                    Trigger(a, "SwitchHoldAnimation");
                    SetBool(a, "Grab", true);
                    SetBool(a, "GrabValidated", true);
                    SetBool(a, holdAnim, true);
                }
                else
                {
                    SetBool(a, holdAnim, false);
                    SetBool(a, "Grab", false);
                    SetBool(a, "GrabValidated", false);
                    SetBool(a, "cancelHolding", true);
                }
            }
            catch { }
        }

        // Keeps the arms up without firing the hold triggers again.
        public static void KeepArms(PlayerControllerB pl)
        {
            Animator a = pl != null ? pl.playerBodyAnimator : null;
            if (a == null) return;
            try
            {
                // Only bools are set here, so calling this repeatedly never re-fires the hold
                // triggers.
                SetBool(a, EngineHoldAnim(), true);
                SetBool(a, "Grab", true);
            }
            catch { }
        }

        // ---------- arm sliders: bones found by name, bent around the player's axes ----------

        private sealed class Rig { public Arm L; public Arm R; }
        private sealed class Arm { public Transform Upper; public Transform Lower; public Transform Hand; }

        private static Rig RigOf(Transform root)
        {
            if (root == null) return null;
            Rig r;
            // Null results are cached too, so a root without matching bones is searched and logged
            // only once.
            if (rigCache.TryGetValue(root, out r)) return r;
            var L = FindArm(root, "l");
            var R = FindArm(root, "r");
            // Both arms must be found. If one side is missing, the sliders are off for this whole
            // root.
            r = (L != null && R != null) ? new Rig { L = L, R = R } : null;
            rigCache[root] = r;
            CozyPetPlugin.Log.LogInfo("[CozyPet] Arm bones under " + root.name + ": "
                + (r != null
                    ? r.L.Upper.name + " / " + r.L.Lower.name + " / " + r.L.Hand.name
                    : "NOT FOUND (arm sliders do nothing here)"));
            return r;
        }

        private static Arm FindArm(Transform root, string side)
        {
            Transform up = null, low = null, hand = null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Bones are matched on the lowercased name. For side "l", names such as
                // "upperarm.l", "upper_arm_l", "x.l_end" or "hand_l.001" count. Each bone slot
                // takes the first matching transform in hierarchy order.
                bool onSide = n.EndsWith("." + side) || n.Contains("." + side + "_")
                    || n.EndsWith("_" + side) || n.Contains("_" + side + ".");
                if (!onSide) continue;
                if (up == null && n.Contains("arm") && n.Contains("upper")) up = t;
                else if (low == null && n.Contains("arm") && n.Contains("lower")) low = t;
                else if (hand == null && n.StartsWith("hand")) hand = t;
            }
            if (up != null && low != null && hand != null)
                return new Arm { Upper = up, Lower = low, Hand = hand };

            return null;
        }

        private static Transform BodyRoot(PlayerControllerB pl)
        {
            // Falls back to the player's own transform when the body model or its root bone is
            // missing.
            return (pl.thisPlayerModel != null && pl.thisPlayerModel.rootBone != null)
                ? pl.thisPlayerModel.rootBone : pl.transform;
        }

        private static Transform ArmsRoot(PlayerControllerB pl)
        {
            // There is no fallback here. Without an arms-mesh root, RigOf returns null and the
            // first-person bend is skipped.
            return (pl.thisPlayerModelArms != null && pl.thisPlayerModelArms.rootBone != null)
                ? pl.thisPlayerModelArms.rootBone : null;
        }

        // Body mesh and arms mesh get their own pose.
        public static void ApplyArms(PlayerControllerB pl, CarryPose body, CarryPose fp)
        {
            if (pl == null) return;
            // Both rigs bend around the player's body axes, not around each bone's own axes.
            Vector3 right = pl.transform.right, up = pl.transform.up;
            BendRig(RigOf(BodyRoot(pl)), body, right, up);
            BendRig(RigOf(ArmsRoot(pl)), fp, right, up);
        }

        private static void BendRig(Rig rig, CarryPose pose, Vector3 right, Vector3 up)
        {
            // A pose whose ArmsChanged is false leaves the animated arms untouched.
            if (rig == null || pose == null || !pose.ArmsChanged) return;
            // The side factor mirrors spread: the same value turns the left upper arm by -spread
            // and the right by +spread around up.
            Bend(rig.L, pose.LeftRaise, pose.LeftSpread, pose.LeftElbow, right, up, -1f);
            Bend(rig.R, pose.RightRaise, pose.RightSpread, pose.RightElbow, right, up, +1f);
        }

        private static void Bend(Arm a, float raise, float spread, float elbow,
            Vector3 right, Vector3 up, float side)
        {
            if (raise == 0f && spread == 0f && elbow == 0f) return;
            // The bend is multiplied onto the bone's current world rotation, so it adds to
            // whatever pose the bone has now. Two calls on the same pose would double the bend.
            // Raise and spread turn the upper arm, and elbow turns only the forearm.
            a.Upper.rotation = Quaternion.AngleAxis(-raise, right)
                * Quaternion.AngleAxis(spread * side, up) * a.Upper.rotation;
            if (elbow != 0f)
                a.Lower.rotation = Quaternion.AngleAxis(-elbow, right) * a.Lower.rotation;
        }

        // ---------- where the pet sits ----------

        public static bool EngineTwoHandedAnim
        {
            get
            {
                Item it = EngineItem();
                // True when no item was found, so the fallback hold counts as two-handed.
                return it == null || it.twoHandedAnimation;
            }
        }

        private static Item EngineItem()
        {
            EngineHoldAnim();
            return engineItem;
        }

        private static bool engineCentreDone;
        private static Vector3 engineCentre;

        // The middle of the held item's largest mesh, relative to its prefab.
        private static Vector3 EngineCentre()
        {
            if (engineCentreDone) return engineCentre;
            Item it = EngineItem();
            // With no item, the result is not cached, so a later call can still compute it. Once
            // an item exists, the result is kept even if the work below throws.
            if (it == null) return Vector3.zero;
            engineCentreDone = true;

            try
            {
                GameObject prefab = it.spawnPrefab;
                MeshFilter biggest = null;
                float vol = 0f;
                if (prefab != null)
                {
                    foreach (var m in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (m == null || m.sharedMesh == null) continue;
                        // This is the volume of the mesh bounds at world scale. A 0.5 x 0.4 x 0.3
                        // mesh at scale 2 gives 1.0 x 0.8 x 0.6, which is 0.48.
                        Vector3 s = Vector3.Scale(m.sharedMesh.bounds.size, m.transform.lossyScale);
                        float v = Mathf.Abs(s.x * s.y * s.z);
                        if (v <= vol) continue;
                        vol = v;
                        biggest = m;
                    }
                }

                if (biggest != null)
                {
                    Vector3 worldCentre = biggest.transform.TransformPoint(biggest.sharedMesh.bounds.center);
                    // The centre is moved into the prefab's local space and then scaled by the
                    // prefab's own scale. For example, a local centre of (0, 0.2, 0) with prefab
                    // scale 2 becomes (0, 0.4, 0).
                    Vector3 localCentre = prefab.transform.InverseTransformPoint(worldCentre);
                    // The item tilts around its own origin at the holder's offsets; whatever
                    // the mesh is shifted by inside the prefab has to come out of the pet's spot.
                    engineCentre = Vector3.Scale(prefab.transform.localScale, localCentre);
                    // An offset longer than 1.5 units is set to zero rather than used.
                    if (engineCentre.magnitude > 1.5f) engineCentre = Vector3.zero;
                }
                CozyPetPlugin.Log.LogInfo("[CozyPet] Pet carry copies '" + it.itemName
                    + "': holder offset " + it.positionOffset.ToString("0.00")
                    + ", rotation " + it.rotationOffset.ToString("0")
                    + ", mesh centre " + engineCentre.ToString("0.00") + ".");
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Engine shape: " + e.Message);
            }
            return engineCentre;
        }

        private static Vector3 PetCentre(Pet p)
        {
            Vector3 v;
            if (petCentre.TryGetValue(p, out v)) return v;
            // This default of 0.2 above the pet's origin holds when no enabled skinned renderer
            // exists or the lookup throws.
            v = Vector3.up * 0.2f;
            try
            {
                bool found = false;
                Bounds b = new Bounds();
                foreach (var rend in p.Go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (rend == null || !rend.enabled) continue;
                    // The world bounds of every enabled skinned renderer are merged into one box.
                    if (!found) { b = rend.bounds; found = true; }
                    else b.Encapsulate(rend.bounds);
                }
                if (found)
                {
                    Vector3 local = p.Go.transform.InverseTransformPoint(b.center);
                    // A centre 2 or more units from the pet's origin is ignored, and the default
                    // is kept.
                    if (local.magnitude < 2f) v = local;
                }
            }
            catch { }
            // The value is cached even when the default was used, so each pet is measured once
            // until Forget.
            petCentre[p] = v;
            return v;
        }

        // Drops the cached body shape for a pet.
        public static void Forget(Pet p)
        {
            if (p != null) petCentre.Remove(p);
        }

        public static void Place(Pet p, PlayerControllerB carrier, bool firstPerson,
            out Vector3 pos, out Quaternion rot)
        {
            // The pet turns with the camera in first person and with the body otherwise,
            // and sits where the held item would sit in the holder.
            Quaternion upright = (firstPerson && carrier.gameplayCamera != null)
                ? carrier.gameplayCamera.transform.rotation
                : Quaternion.Euler(0f, carrier.transform.eulerAngles.y, 0f);
            // The pet faces the upright rotation turned a further 90 degrees around its up axis.
            rot = upright * Quaternion.Euler(0f, 90f, 0f);

            Transform holder = firstPerson ? carrier.localItemHolder : carrier.serverItemHolder;
            // When first person has no local holder, the server holder is used. If both are
            // missing, the camera or body offsets below apply.
            if (holder == null) holder = carrier.serverItemHolder;

            Vector3 hand;
            if (holder != null)
            {
                Item it = EngineItem();
                Vector3 off = it != null ? it.positionOffset : Vector3.zero;
                Vector3 tilt = it != null ? it.rotationOffset : Vector3.zero;
                Quaternion held = holder.rotation * Quaternion.Euler(tilt);
                // The item origin is the holder point shifted by the item's positionOffset. The
                // item's mesh centre, turned by the holder rotation times the item's
                // rotationOffset, is then added.
                hand = holder.TransformPoint(off) + held * EngineCentre();
            }
            else if (firstPerson && carrier.gameplayCamera != null)
            {
                Transform cam = carrier.gameplayCamera.transform;
                // The fallbacks are 0.45 below and 0.6 ahead of the camera, or 1.1 up and 0.45
                // ahead of the body.
                hand = cam.position + cam.rotation * new Vector3(0f, -0.45f, 0.6f);
            }
            else
                hand = carrier.transform.position + upright * new Vector3(0f, 1.1f, 0.45f);

            CarryPose pose = For(p.Species, firstPerson);
            if (pose != null)
                hand += upright * new Vector3(pose.PetSide, pose.PetUp, pose.PetForward);

            Vector3 centre = Vector3.Scale(p.Go.transform.lossyScale, PetCentre(p));
            // Subtracting the rotated, scaled centre puts the pet's body centre, not its origin,
            // on the hand point. In third person, a centre of (0, 0.2, 0) with scale 1 and a
            // yaw-only rot gives pos = hand - (0, 0.2, 0).
            pos = hand - rot * centre;
        }
    }
}
