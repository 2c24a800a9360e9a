/*
 * Builds two placeable ship-furniture prefabs from bundled GLB models when the plugin loads, then
 * supports the runtime code that handles spawned cushions. Register looks up the game's furniture
 * types by name, and Build turns each Spec into a network prefab: a model, a placement collider
 * carrying the placeable component, a scan node, and an unlockable entry passed to LethalLib
 * through reflection. Game fields are read and written by name through Get and Field, and Field
 * records missing required fields in Problems instead of throwing. Per-kind colours and smoothness
 * from LoadMesh wait in static arrays until EnsureVisual turns them into shared materials. At
 * runtime, cushions are matched to entries in the ship's unlockable list by their English name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyPet
{
    // ship furniture: people BUILD these, they don't appear from the void like
    // the pets. the pets sleep on them, and that's the whole gameplay loop -
    // no cushion, no sleep, no healing.
    internal static class PetFurniture
    {
        /// <summary>
        /// Messages from Register, Build and Field pile up here, and Check joins them into its
        /// report, so one failed field write is enough to make Check fail.
        /// </summary>
        internal static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Applied both to the Box sizes in Specs and to every vertex in LoadMesh, so the collider
        /// and the model grow together: the dog box becomes 1.04 x 0.312 x 1.04.
        /// </summary>
        internal const float Scale = 1.3f;   // the cushion imports small
        /// <summary>
        /// Counts Builds that finished without throwing; Check expects it to reach 2, one for each
        /// Spec.
        /// </summary>
        internal static int Registered;

        // the cushion kinds already handed out for free
        static readonly HashSet<SupplyKind> given = new HashSet<SupplyKind>();

        /// <summary>
        /// Six slots indexed by (byte)SupplyKind, so any kind that reaches these arrays must have a
        /// value below 6. LoadMesh fills colors and smooth, and EnsureVisual fills materials
        /// lazily.
        /// </summary>
        static readonly Color[][] colors = new Color[6][];   // indexed by SupplyKind
        static readonly float[][] smooth = new float[6][];
        static readonly Material[][] materials = new Material[6][];
        // the place sound, reused from the game's own furniture. without it the
        // cushion's PlaceableShipObject has a NULL clip.
        static AudioClip placeSfx;

        /// <summary>
        /// One cushion definition. Box is the collider size after Scale, and Build reuses it for
        /// the scan node and the placement yOffset.
        /// </summary>
        struct Spec
        {
            public SupplyKind Kind;
            public string NameEn;
            public string NameKo;
            public string File;
            public string InfoEn;
            public Vector3 Box;
        }

        /// <summary>
        /// Builds a fresh array on every read; Register reads it once.
        /// </summary>
        static Spec[] Specs
        {
            get
            {
                return new Spec[]
                {
                    new Spec { Kind = SupplyKind.DogCushion, NameEn = "Dog Cushion", NameKo = "강아지 쿠션",
                        File = "CozyPet_DogCushion.glb", Box = new Vector3(0.80f, 0.24f, 0.80f) * Scale,
                        InfoEn = "A soft bed for your CozyPet dog. It is ship furniture: move it with [B].\n"
                               + "After work the dog sleeps here and heals (no cushion = no healing).\n"
                               + "[E] on the empty cushion: your dog lies down here.\n"
                               + "[E] on the sleeping dog: you take it along that day." },
                    new Spec { Kind = SupplyKind.CatCushion, NameEn = "Cat Cushion", NameKo = "고양이 쿠션",
                        File = "CozyPet_CatCushion.glb", Box = new Vector3(0.68f, 0.24f, 0.68f) * Scale,
                        InfoEn = "A soft bed for your CozyPet cat. It is ship furniture: move it with [B].\n"
                               + "After work the cat sleeps here and heals (no cushion = no healing).\n"
                               + "[E] on the empty cushion: your cat lies down here.\n"
                               + "[E] on the sleeping cat: you take it along that day." },
                };
            }
        }

        // the game's classes, found once
        static Type tPlaceable, tAutoParent, tUnlockable;

        /// <summary>
        /// Looks the types up by name in the game's assembly. A missing name leaves its field null,
        /// which Register checks, and the runtime helpers call this again when tPlaceable is still
        /// null.
        /// </summary>
        static void FindTypes()
        {
            Assembly a = typeof(StartOfRound).Assembly;
            tPlaceable = a.GetType("PlaceableShipObject");
            tAutoParent = a.GetType("AutoParentToShip");
            tUnlockable = a.GetType("UnlockableItem");
        }

        /// <summary>
        /// Builds every Spec on its own, so one cushion failing still lets the other register. If
        /// any game type is missing, nothing is built and Registered stays 0.
        /// </summary>
        internal static void Register()
        {
            FindTypes();
            if (tPlaceable == null || tAutoParent == null || tUnlockable == null)
            {
                Problems.Add("game furniture classes not found");
                CozyPetPlugin.Log.LogError("[CozyPet] Furniture classes missing (PlaceableShipObject / AutoParentToShip / UnlockableItem).");
                return;
            }
            foreach (Spec s in Specs)
            {
                try { Build(s); Registered++; }
                catch (Exception e)
                {
                    Problems.Add(s.NameEn + ": " + e.Message);
                    CozyPetPlugin.Log.LogError("[CozyPet] Furniture " + s.NameEn + " failed: " + e);
                }
            }
        }

        /// <summary>
        /// A required field that can't be written is logged by Field and doesn't stop the build. A
        /// bad model file or a missing LethalLib register method throws up to Register's catch, and
        /// that cushion is not counted.
        /// </summary>
        static void Build(Spec s)
        {
            // the whole build is prefab + Field() on the game's AutoParentToShip,
            // PlaceableShipObject and UnlockableItem.
            // (the tag is a Unity tag and CANNOT be set as a field)
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("CozyPet_" + s.NameEn.Replace(" ", "") + "Furniture");
            Prefabs.Add(prefab);   // keepalive: our own list of the built prefabs

            // The component type is only known through reflection, so the Type overload of
            // AddComponent is used.
            Component auto = prefab.AddComponent(tAutoParent);
            // ship furniture needs its children active like the game's own
            // furniture: without this the cushion's model never appears and the
            // ScanNode child is left inactive
            Field(auto, "disableObject", false, optional: true);
            // our own offsets own the position and rotation
            Field(auto, "overrideOffset", true, optional: true);
            // The Kind set here is what EnsureVisual and the other runtime helpers use as the
            // array index and the name key.
            prefab.AddComponent<PetCushionFurniture>().Kind = s.Kind;

            // visual
            GameObject model = new GameObject("Model");
            // Passing false keeps the child's local transform at identity relative to the prefab
            // root.
            model.transform.SetParent(prefab.transform, false);
            int propsLayer = LayerMask.NameToLayer("Props");
            if (propsLayer >= 0) model.layer = propsLayer;
            MeshFilter filter = model.AddComponent<MeshFilter>();
            // The out arguments write this kind's colour and smoothness slots directly. No
            // materials are assigned here; EnsureVisual builds them later from these slots.
            filter.sharedMesh = LoadMesh(Path.Combine(CozyPetPlugin.Folder, s.File), out colors[(byte)s.Kind], out smooth[(byte)s.Kind], Scale);
            MeshRenderer rend = model.AddComponent<MeshRenderer>();
            rend.shadowCastingMode = ShadowCastingMode.On;

            // the placement collider goes on a child with the ship-object layer
            GameObject coll = new GameObject("PlacementCollider");
            coll.transform.SetParent(prefab.transform, false);
            int layer = LayerMask.NameToLayer("PlaceableShipObjects");
            // Falls back to 26 when the layer name is unknown, which is the same layer
            // CheckBuildLinks demands.
            coll.layer = layer >= 0 ? layer : 26;
            // Unity throws when the tag is not defined in the project; the catch leaves the
            // collider untagged instead of aborting the build.
            try { coll.tag = "PlaceableObject"; } catch {}   // item placement rays look for this tag
            // lie the box flat ON the floor, its bottom at the prefab's origin
            coll.transform.localPosition = new Vector3(0f, s.Box.y * 0.5f, 0f);
            // With the child raised by half the height, the dog box (height 0.312) is centred at
            // 0.156, so its bottom sits at y 0.
            BoxCollider box = coll.AddComponent<BoxCollider>();
            box.size = s.Box;
            box.center = Vector3.zero;
            // an audio source for the place sound
            AudioSource src = coll.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;

            // The placeable lives on the collider child but points back at the root: parentObject
            // is the auto-parent component, mainTransform is the root, and mainMesh is the model's
            // filter.
            Component placeable = coll.AddComponent(tPlaceable);
            Field(placeable, "parentObject", auto);
            Field(placeable, "mainTransform", prefab.transform);
            Field(placeable, "mainMesh", filter);
            Field(placeable, "placeObjectCollider", box);
            Field(placeable, "AllowPlacementOnCounters", false, optional: true);
            Field(placeable, "AllowPlacementOnWalls", false, optional: true);
            // yOffset: the body height so the cushion rests ON the floor, not in it
            Field(placeable, "yOffset", s.Box.y * 0.5f, optional: true);

            // a scan node, so the cushion shows up when scanned
            GameObject node = new GameObject("ScanNode");
            node.transform.SetParent(prefab.transform, false);
            node.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            int nodeLayer = LayerMask.NameToLayer("ScanNode");
            if (nodeLayer >= 0) node.layer = nodeLayer;
            BoxCollider nodeBox = node.AddComponent<BoxCollider>();
            // A trigger collider is hit by scan queries but takes no part in physical collisions,
            // so it can overlap the placement box.
            nodeBox.isTrigger = true;
            nodeBox.size = s.Box;
            ScanNodeProperties props = node.AddComponent<ScanNodeProperties>();
            props.headerText = CozyPetPlugin.T(s.NameKo, s.NameEn);
            props.subText = CozyPetPlugin.T("펫 쿠션 (가구)", "Pet bed (furniture)");
            // a plain node type, like the game's own items
            props.nodeType = 0;
            props.minRange = 1;
            props.maxRange = 13;
            props.requiresLineOfSight = true;
            props.creatureScanID = -1;   // item, not a creature

            // the unlockable's prefabObject points back at the network prefab
            object unlockObj = Activator.CreateInstance(tUnlockable);
            Field(unlockObj, "unlockableName", s.NameEn);
            Field(unlockObj, "prefabObject", prefab);
            Field(unlockObj, "unlockableType", 1);
            Field(unlockObj, "IsPlaceable", true);
            Field(unlockObj, "spawnPrefab", true);
            Field(unlockObj, "alwaysInStock", true, optional: true);
            Field(unlockObj, "canBeStored", true, optional: true);
            Field(unlockObj, "maxNumber", 1);
            Field(unlockObj, "alreadyUnlocked", false, optional: true);

            TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
            info.clearPreviousText = true;
            // For the dog this gives a blank line, "DOG CUSHION", another blank line, then the
            // InfoEn text and two newlines.
            info.displayText = "\n" + s.NameEn.ToUpperInvariant() + "\n\n" + s.InfoEn + "\n\n";
            info.maxCharactersToType = 35;

            // The configured price is read once per Build, at registration time.
            int price = CozyPetPlugin.CushionPrice.Value;
            // Unlockables.RegisterUnlockable also puts it in the store
            RegisterUnlockable(unlockObj, info, price);

            CozyPetPlugin.Log.LogInfo("[CozyPet] Furniture registered: " + s.NameEn + " (" + price + " credits, "
                + filter.sharedMesh.vertexCount + " vertices)");
        }

        // LethalLib's RegisterUnlockable, found by reflection: the overload with
        // the most parameters, its arguments filled in by name
        static void RegisterUnlockable(object unlock, TerminalNode info, int price)
        {
            // LethalLib's Unlockables class is found in the same assembly as NetworkPrefabs.
            Type unlockables = typeof(NetworkPrefabs).Assembly.GetType("LethalLib.Modules.Unlockables");
            if (unlockables == null) throw new Exception("LethalLib Unlockables module not found");
            MethodInfo register = null;
            foreach (MethodInfo m in unlockables.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "RegisterUnlockable") continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 0 || p[0].ParameterType != tUnlockable) continue;
                // Only overloads whose first parameter is exactly the game's unlockable type
                // qualify. When two overloads have the same parameter count, the first one found
                // is kept.
                if (register == null || p.Length > register.GetParameters().Length) register = m;
            }
            if (register == null) throw new Exception("RegisterUnlockable(UnlockableItem, ...) not found");

            ParameterInfo[] ps = register.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = unlock;
            // Each remaining argument is chosen by its parameter name and type. For a shape like
            // (unlockable, enum storeType, TerminalNode itemInfo, int price) this gives unlock,
            // ShipUpgrade, info and price.
            for (int i = 1; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                string n = p.Name.ToLowerInvariant();
                // If the enum has no ShipUpgrade member, Enum.Parse throws and the parameter's
                // default or zero value is used instead.
                if (p.ParameterType.IsEnum && n.Contains("store"))
                {
                    try { args[i] = Enum.Parse(p.ParameterType, "ShipUpgrade"); }
                    catch { args[i] = p.HasDefaultValue ? p.DefaultValue : Activator.CreateInstance(p.ParameterType); }
                }
                else if (n.Contains("info") && p.ParameterType == typeof(TerminalNode)) args[i] = info;
                else if (n == "price" && p.ParameterType == typeof(int)) args[i] = price;
                else args[i] = p.HasDefaultValue ? p.DefaultValue
                    : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
            // Exceptions thrown by the registration come back wrapped by Invoke and are caught in
            // Register.
            register.Invoke(null, args);
        }

        /// <summary>
        /// Reads only the first mesh in the file. Each of its primitives becomes one submesh, with
        /// one colour and one smoothness value at the same index in the out arrays.
        /// </summary>
        internal static Mesh LoadMesh(string path, out Color[] cols, out float[] smo, float scale)
        {
            byte[] b = File.ReadAllBytes(path);
            // Fewer than 20 bytes cannot hold the 12-byte GLB header plus the first chunk header.
            // The first four bytes must match the GLB magic value.
            if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67u) throw new InvalidDataException("not a GLB: " + path);
            // In the GLB layout the JSON chunk's length sits at byte 12, and its text starts at
            // byte 20 after the chunk header.
            int jsonLen = BitConverter.ToInt32(b, 12);
            // GLB pads the JSON chunk to a 4-byte boundary, so trailing padding is trimmed before
            // parsing.
            JObject doc = JObject.Parse(System.Text.Encoding.UTF8.GetString(b, 20, jsonLen).TrimEnd('\0', ' '));
            // The binary chunk follows the JSON padded to 4 bytes, and its data starts after
            // another 8-byte chunk header. For example, jsonLen 1001 pads to 1004, so binStart is
            // 1024 and the reader starts at 1032.
            int binStart = 20 + ((jsonLen + 3) / 4) * 4;
            GlbScene.Reader r = new GlbScene.Reader(doc, b, binStart + 8);

            JArray meshes = (JArray)doc["meshes"];
            JArray mats = doc["materials"] as JArray;
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<int[]> subMeshes = new List<int[]>();
            // One slot per primitive, so the arrays line up with the submeshes and, later, with
            // the materials.
            cols = new Color[((JArray)((JObject)meshes[0])["primitives"]).Count];
            smo = new float[cols.Length];

            JArray prims = (JArray)((JObject)meshes[0])["primitives"];
            for (int pi = 0; pi < prims.Count; pi++)
            {
                JObject prim = (JObject)prims[pi];
                JObject attrs = (JObject)prim["attributes"];
                // Each primitive's indices count from its own first vertex. After 500 vertices
                // from earlier primitives, index 0 becomes 500.
                int baseVert = verts.Count;
                foreach (Vector3 v in r.Vectors3((int)attrs["POSITION"], true)) verts.Add(v * scale);
                // Normals are appended only when the primitive has them. If any primitive lacks
                // them, the counts drift apart and the whole mesh gets recalculated normals
                // instead.
                if (attrs["NORMAL"] != null) norms.AddRange(r.Vectors3((int)attrs["NORMAL"], true));
                int[] idx = r.Indices((int)prim["indices"]);
                // Swapping the last two corners reverses each triangle's winding, so (0,1,2)
                // becomes (0,2,1). glTF treats counter-clockwise triangles as front faces while
                // Unity treats clockwise ones as front.
                for (int t = 0; t + 2 < idx.Length; t += 3) { int tmp = idx[t + 1]; idx[t + 1] = idx[t + 2]; idx[t + 2] = tmp; }
                for (int k = 0; k < idx.Length; k++) idx[k] += baseVert;
                subMeshes.Add(idx);

                // one colour per SUBMESH, matching the file's material slot order
                Color tint = Color.white;
                float roughness = 0.8f;
                // A primitive with no valid material keeps white and roughness 0.8.
                int mi = prim["material"] != null ? (int)prim["material"] : -1;
                if (mats != null && mi >= 0 && mi < mats.Count)
                {
                    JObject pbr = ((JObject)mats[mi])["pbrMetallicRoughness"] as JObject;
                    // the GLB stores colours in linear; convert every component to gamma
                    if (pbr?["baseColorFactor"] is JArray bc)
                        tint = new Color(Mathf.LinearToGammaSpace((float)bc[0]), Mathf.LinearToGammaSpace((float)bc[1]),
                            Mathf.LinearToGammaSpace((float)bc[2]), 1f);
                    if (pbr?["roughnessFactor"] != null) roughness = (float)pbr["roughnessFactor"];
                }
                cols[pi] = tint;
                // Smoothness is 1 - roughness, clamped to 0..1: the default 0.8 gives 0.2, and
                // EnsureVisual later scales that to 0.12.
                smo[pi] = Mathf.Clamp01(1f - roughness);
            }

            Mesh mesh = new Mesh();
            mesh.name = "CozyPet_CushionMesh";
            // 16-bit indices top out at 65535, so bigger meshes need 32-bit indices.
            if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            if (norms.Count == verts.Count) mesh.SetNormals(norms);
            mesh.subMeshCount = subMeshes.Count;
            // Bounds are not computed per submesh here; RecalculateBounds does it once at the end.
            for (int si = 0; si < subMeshes.Count; si++) mesh.SetTriangles(subMeshes[si], si, false);
            if (norms.Count != verts.Count) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        // the cushion's materials (one per submesh, made once per kind) and its
        // place sound
        internal static void EnsureVisual(PetCushionFurniture c)
        {
            int k = (byte)c.Kind;
            // colors[k] is set by LoadMesh for a kind that was built, and is otherwise null.
            if (colors[k] == null) return;   // mesh failed to load

            if (materials[k] == null)
            {
                // Built once per kind and shared by every spawned cushion of that kind, one
                // material per submesh in submesh order.
                materials[k] = new Material[colors[k].Length];
                // the PBR smoothness, scaled down so the fabric doesn't read as varnish
                for (int i = 0; i < colors[k].Length; i++)
                    materials[k][i] = PetMaterials.Make("CozyPet_Cushion_" + c.Kind + "_" + i,
                        colors[k][i], null, smooth[k][i] * 0.6f, 0f, Color.black);
            }
            // The first renderer found in the children is the Model child's, the only renderer
            // Build adds.
            MeshRenderer r = c.GetComponentInChildren<MeshRenderer>();
            if (r != null) r.sharedMaterials = materials[k];

            // the place sound, fetched once from the game's own furniture
            if (tPlaceable == null) FindTypes();
            Component pl = c.GetComponentInChildren(tPlaceable);
            if (pl == null) return;
            // The found clip is cached statically. While none is found, later calls search again.
            if (placeSfx == null)
            {
                // FindObjectsOfType returns only loaded, active objects, so this finds a clip only
                // once some other ship furniture exists in the scene.
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(tPlaceable))
                {
                    AudioClip found = Get(o, "placeObjectSFX") as AudioClip;
                    if (found != null) { placeSfx = found; break; }
                }
            }
            // Only fills a clip the cushion doesn't already have.
            if (placeSfx != null && Get(pl, "placeObjectSFX") == null)
            {
                Field(pl, "placeObjectSFX", placeSfx, optional: true);
            }
        }

        // the ship's unlockable entry for this cushion: by its unlockableID if
        // that entry has the right name, else searched by name
        private static object UnlockableOf(PetCushionFurniture c)
        {
            try
            {
                if (tPlaceable == null) FindTypes();
                Component pl = c.GetComponentInChildren(tPlaceable);
                StartOfRound sor = StartOfRound.Instance;
                if (pl == null || sor == null || sor.unlockablesList == null) return null;
                // If the field is missing, unboxing null throws; the catch below then turns that
                // into a null result.
                int id = (int)Get(pl, "unlockableID");
                List<UnlockableItem> list = sor.unlockablesList.unlockables;
                // Fast path: trust the stored id when that entry carries this kind's name, and
                // otherwise scan the list for the first entry with that name.
                if (id >= 0 && id < list.Count && list[id] != null
                    && (string)Get(list[id], "unlockableName") == NameOf(c.Kind)) return list[id];
                foreach (UnlockableItem u in list)
                    if (u != null && (string)Get(u, "unlockableName") == NameOf(c.Kind)) return u;
            }
            catch {}
            return null;
        }

        // The placeable's unlockableID can point at a DIFFERENT entry. Without
        // the right unlockableID the placeable places but never registers,
        // never restores. The unlockableName is the stable key.
        internal static void FixUnlockableId(PetCushionFurniture c)
        {
            try
            {
                if (tPlaceable == null) FindTypes();
                Component pl = c.GetComponentInChildren(tPlaceable);
                StartOfRound sor = StartOfRound.Instance;
                if (pl == null || sor == null || sor.unlockablesList == null) return;
                List<UnlockableItem> list = sor.unlockablesList.unlockables;
                // The first entry with this kind's name is taken as the right one. For example, a
                // stored id of 17 with the Dog Cushion entry at index 19 becomes 19.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == null || (string)Get(list[i], "unlockableName") != NameOf(c.Kind)) continue;
                    // read it back: only write when it differs
                    object cur = Get(pl, "unlockableID");
                    if (!(cur is int) || (int)cur != i) Field(pl, "unlockableID", i, optional: true);
                    break;
                }
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Cushion id: " + e.Message); }
        }

        // sets the offsets the ship parent uses for this cushion
        internal static void SetShipOffset(PetCushionFurniture c, Vector3 localPos, Vector3 localEuler)
        {
            try
            {
                // Falls back to a fresh type lookup when FindTypes has not run yet.
                Component auto = c.GetComponent(tAutoParent ?? typeof(StartOfRound).Assembly.GetType("AutoParentToShip"));
                if (auto == null) return;
                Field(auto, "overrideOffset", true, optional: true);
                Field(auto, "positionOffset", localPos, optional: true);
                Field(auto, "rotationOffset", localEuler, optional: true);
            }
            catch {}
        }

        /// <summary>
        /// Returns true only when the buy RPC was actually invoked. If the entry is already
        /// unlocked, the kind is still marked as given so it is not tried again, and the method
        /// returns false.
        /// </summary>
        internal static bool GiveFree(SupplyKind k)
        {
            if (given.Contains(k)) return false;
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.unlockablesList == null) return false;
                List<UnlockableItem> list = sor.unlockablesList.unlockables;
                int id = -1;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && (string)Get(list[i], "unlockableName") == NameOf(k)) { id = i; break; }
                if (id < 0) return false;
                object already = Get(list[id], "hasBeenUnlockedByPlayer");
                if (already is bool && (bool)already) { given.Add(k); return false; }

                Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                // With no terminal found, 0 is passed as the credits value.
                int credits = term != null ? term.groupCredits : 0;
                // StartOfRound.BuyShipUnlockableServerRpc(int, int): the unlockable
                // id and the current credits, so nothing is charged
                MethodInfo m = typeof(StartOfRound).GetMethod("BuyShipUnlockableServerRpc",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only an overload taking exactly two parameters is called, matching the (id,
                // credits) argument list built below.
                if (m == null || m.GetParameters().Length != 2) return false;
                m.Invoke(sor, new object[] { id, credits });
                given.Add(k);
                return true;
            }
            catch (Exception e) { CozyPetPlugin.Log.LogWarning("[CozyPet] Free cushion: " + e.Message); }
            return false;
        }

        internal static void ForgetGiven() { given.Clear(); }

        // the cushion's index in the ship's unlockable list, or -1
        internal static int IndexOf(SupplyKind k)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return -1;
            List<UnlockableItem> list = sor.unlockablesList.unlockables;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && (string)Get(list[i], "unlockableName") == NameOf(k)) return i;
            return -1;
        }

        // clears the entry's unlock, storage and placement state. Returns true if
        // it was unlocked, in storage or moved.
        internal static bool ResetUnlockable(object u)
        {
            // Collects the flags before clearing them. For example, unlocked true with inStorage
            // and hasBeenMoved false returns true, and afterwards all three are false and both
            // placed vectors are zero.
            if (u == null) return false;
            bool stranded = (Get(u, "hasBeenUnlockedByPlayer") is bool && (bool)Get(u, "hasBeenUnlockedByPlayer"))
                || (Get(u, "inStorage") is bool && (bool)Get(u, "inStorage"))
                || (Get(u, "hasBeenMoved") is bool && (bool)Get(u, "hasBeenMoved"));
            Field(u, "hasBeenUnlockedByPlayer", false, optional: true);
            Field(u, "inStorage", false, optional: true);
            Field(u, "hasBeenMoved", false, optional: true);
            Field(u, "placedPosition", Vector3.zero, optional: true);
            Field(u, "placedRotation", Vector3.zero, optional: true);
            return stranded;
        }

        /// <summary>
        /// These strings must match Spec.NameEn, because Build stores NameEn as unlockableName and
        /// every lookup by kind compares against them. Any kind other than DogCushion maps to the
        /// cat's name.
        /// </summary>
        internal static string NameOf(SupplyKind k)
        {
            return k == SupplyKind.DogCushion ? "Dog Cushion" : "Cat Cushion";
        }

        /// <summary>
        /// False when the entry can't be found or has no boolean inStorage field.
        /// </summary>
        internal static bool IsStored(PetCushionFurniture c)
        {
            object u = UnlockableOf(c);
            return u != null && Get(u, "inStorage") is bool && (bool)Get(u, "inStorage");
        }

        /// <summary>
        /// False when the entry can't be found or has no boolean hasBeenMoved field.
        /// </summary>
        internal static bool HasBeenMoved(PetCushionFurniture c)
        {
            object u = UnlockableOf(c);
            return u != null && Get(u, "hasBeenMoved") is bool && (bool)Get(u, "hasBeenMoved");
        }

        // a cushion that ended up outside the ship is put back by the beds
        internal static void PutAtDefaultSpot(PetCushionFurniture c)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null) return;
            Transform ship = sor.elevatorTransform;
            Vector3 refPoint = ship.position;
            // Uses the first player spawn point when there is one, and otherwise the ship's own
            // origin.
            if (sor.playerSpawnPositions != null && sor.playerSpawnPositions.Length > 0
                && sor.playerSpawnPositions[0] != null) refPoint = sor.playerSpawnPositions[0].position;
            // one per side, so the two cushions don't stack
            Vector3 spot = refPoint + ship.right * (c.Kind == SupplyKind.DogCushion ? -0.9f : 0.9f);
            // find the floor below the spot
            LayerMask mask = LayerMask.GetMask("Room", "Colliders", "Default");
            // GetMask returns 0 when none of the names exist, and then every layer is tested.
            if (mask == 0) mask = ~0;
            RaycastHit down;
            // Casts from 1.5 above the spot for 5 units, reaching 3.5 below it and skipping
            // triggers. Only the first hit is examined: if it is the cushion's own collider, the
            // spot stays unadjusted.
            if (Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out down, 5f, mask, QueryTriggerInteraction.Ignore)
                && !down.collider.transform.IsChildOf(c.transform))
            {
                spot = down.point;
            }
            Component auto = c.GetComponent(tAutoParent ?? typeof(StartOfRound).Assembly.GetType("AutoParentToShip"));
            if (auto != null)
            {
                // The offset is stored in ship-local space, the space SetShipOffset also writes,
                // so the ship parent keeps the cushion at this spot.
                Field(auto, "positionOffset", ship.InverseTransformPoint(spot), optional: true);
                Field(auto, "rotationOffset", Vector3.zero, optional: true);
            }
            c.transform.position = spot;
            c.transform.rotation = ship.rotation;
            CozyPetPlugin.Log.LogInfo("[CozyPet] " + c.Kind + " was outside the ship; put at the default spot " + spot.ToString("0.0"));
        }

        /// <summary>
        /// Returns null when everything checks out, and otherwise a message. While the round or its
        /// unlockable list is not ready yet, a successful registration also returns null.
        /// </summary>
        internal static string Check()
        {
            // For example, if the cat failed: "only 1/2 registered: Cat Cushion: " followed by its
            // error.
            if (Registered < 2) return "only " + Registered + "/2 registered"
                + (Problems.Count > 0 ? ": " + string.Join("; ", Problems.ToArray()) : "");
            if (Problems.Count > 0) return string.Join("; ", Problems.ToArray());
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return null;
            int found = 0;
            foreach (UnlockableItem u in sor.unlockablesList.unlockables)
            {
                if (u == null) continue;
                string n = Get(u, "unlockableName") as string;
                // Counts entries by name, so two entries with the same name also add up to 2.
                if (n == "Dog Cushion" || n == "Cat Cushion") found++;
            }
            return found >= 2 ? null : "only " + found + "/2 in the ship's unlockable list";
        }

        // checks a spawned cushion's placeable: its links, its layer and its
        // unlockableID. null when all is well.
        internal static string CheckBuildLinks(PetCushionFurniture c)
        {
            // Returns null when all is well, and otherwise the problems joined with commas.
            if (tPlaceable == null) FindTypes();
            Component pl = c.GetComponentInChildren(tPlaceable);
            if (pl == null) return "no PlaceableShipObject";
            List<string> bad = new List<string>();
            foreach (string f in new string[] { "parentObject", "mainTransform", "mainMesh", "placeObjectCollider" })
            {
                FieldInfo fi = pl.GetType().GetField(f, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi == null) bad.Add(f + " (no such field)");
                else if (!(fi.GetValue(pl) as UnityEngine.Object)) bad.Add(f + " empty");
            }
            // 26 is the same layer Build falls back to when "PlaceableShipObjects" is not found by
            // name.
            if (pl.gameObject.layer != 26) bad.Add("layer " + pl.gameObject.layer + " (need 26)");
            // a cushion with the wrong id never registers or restores; the
            // entry is searched by NAME
            object entry = UnlockableOf(c);
            if (entry == null) bad.Add("unlockable not found");
            else
            {
                object idv = Get(pl, "unlockableID");
                if (idv is int && StartOfRound.Instance != null)
                {
                    int id = (int)idv;
                    // The stored id is correct only if it indexes the very entry that UnlockableOf
                    // found by name.
                    if (id < 0 || id >= StartOfRound.Instance.unlockablesList.unlockables.Count
                        || StartOfRound.Instance.unlockablesList.unlockables[id] != entry)
                        bad.Add("unlockableID " + id + " wrong");
                }
            }
            return bad.Count == 0 ? null : string.Join(", ", bad.ToArray());
        }

        /// <summary>
        /// Reads public and non-public instance fields. A missing field and a field holding null
        /// both return null.
        /// </summary>
        static object Get(object target, string name)
        {
            if (target == null) return null;
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f != null ? f.GetValue(target) : null;
        }

        /// <summary>
        /// Writes public and non-public instance fields and never throws. A missing optional field
        /// is skipped silently, while a missing required field or a failed write is recorded in
        /// Problems.
        /// </summary>
        static void Field(object target, string name, object value, bool optional = false)
        {
            try
            {
                FieldInfo f = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null)
                {
                    if (!optional)
                    {
                        Problems.Add(target.GetType().Name + "." + name + " missing");
                        CozyPetPlugin.Log.LogWarning("[CozyPet] Field missing: " + target.GetType().Name + "." + name);
                    }
                    return;
                }
                // coerce ints to floats, and components to the transform or
                // component the field wants
                if (value != null && !f.FieldType.IsInstanceOfType(value))
                {
                    if (f.FieldType == typeof(float) && value is int) value = (float)(int)value;
                    else if (f.FieldType.IsAssignableFrom(typeof(Transform)) && value is Component comp) value = comp.transform;
                    else if (value is Component src && typeof(Component).IsAssignableFrom(f.FieldType)) value = src.GetComponent(f.FieldType);
                }
                f.SetValue(target, value);
            }
            catch (Exception e)
            {
                // The failure is recorded rather than rethrown, so the remaining field writes in
                // Build still run.
                Problems.Add(name + ": " + e.Message);
                CozyPetPlugin.Log.LogWarning("[CozyPet] Field " + name + ": " + e.Message);
            }
        }
    }
}
