/*
 * Builds the six pet-supply store items and sets up their looks and the carrier's holding pose.
 * Register walks the Spec table. For each entry BuildItem makes an Item and a network prefab with
 * a mesh, a texture, an audio source, a scan node, a PetSupplyItem and reflected Item fields. The
 * result is stored in Items under its SupplyKind and then registered with LethalLib, either as a
 * shop item or, for legacy cushions, as a plain item. Later, EnsureVisual runs per spawned
 * instance and lazily creates shared materials, borrows sounds once through FixAudio and, for
 * carriers, runs FixCarrierHold once and places a sleeping pet inside. BeforeItemLateUpdate
 * rewrites the carrier's pose offsets for each holder, and those offsets can be loaded from or
 * saved to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LethalLib.Modules;
using UnityEngine;

namespace CozyPet
{
    // 펫 용품 아이템(사료·이동장·구버전 쿠션). 별도 Item을 만들어 상점에 등록한다.
    internal static class PetItems
    {
        /// <summary>
        /// Slots are indexed by (byte)SupplyKind, so every kind used must cast below 6. A slot
        /// stays null until Register fills it, or if BuildItem throws for that spec.
        /// </summary>
        internal static readonly Item[] Items = new Item[6];  // SupplyKind 인덱스(사료 둘 + 이동장 둘 + 쿠션 둘)
        /// <summary>
        /// Per-kind material for non-carrier items, built on first EnsureVisual and shared by every
        /// instance of that kind.
        /// </summary>
        private static readonly UnityEngine.Material[] materials = new UnityEngine.Material[6];
        /// <summary>
        /// Filled in BuildItem; a slot is null when the png is missing or fails to decode, and the
        /// material is then made with a null texture.
        /// </summary>
        private static readonly UnityEngine.Texture2D[] textures = new UnityEngine.Texture2D[6];
        /// <summary>
        /// Outer index is the kind, inner index is the GLB colour slot, so each carrier kind gets
        /// its own shared material set.
        /// </summary>
        private static readonly UnityEngine.Material[][] carrierMats = new UnityEngine.Material[6][];  // 이동장 머티리얼(크림/품종색/GLB 색)
        /// <summary>
        /// The handle point in the carrier's scaled mesh space, (0, 0.39, 0) once multiplied by
        /// 1.5.
        /// </summary>
        private static readonly UnityEngine.Vector3 CarrierHandle = new UnityEngine.Vector3(0f, 0.26f, 0f) * CarrierScale;  // 이동장 메시의 손잡이 지점

        /// <summary>
        /// HoldDefaultRot is replaced with a different value in FixCarrierHold.
        /// </summary>
        internal static UnityEngine.Vector3 HoldDefaultRot = new UnityEngine.Vector3(0, 90f, 0);  // 3인칭
        /// <summary>
        /// First-person defaults. HoldPosFp and HoldRotFp are reset to them in FixCarrierHold and
        /// may then be overwritten by the pose file.
        /// </summary>
        internal static UnityEngine.Vector3 HoldDefaultPosFp = new UnityEngine.Vector3(-0.3f, 0.25f, 0.05f);  // 1인칭
        internal static UnityEngine.Vector3 HoldDefaultRotFp = new UnityEngine.Vector3(96f, 41f, -49f);
        internal static UnityEngine.Vector3 HoldPosFp = new UnityEngine.Vector3(-0.30f, 0.25f, 0.05f);
        internal static UnityEngine.Vector3 HoldRotFp = new UnityEngine.Vector3(96f, 41f, -49f);

        // 이동장: 부스박스(BoomBox)의 손 애니(grabAnim)를 복제받아 한 손으로 든다.
        internal const float CarrierScale = 1.5f;   // 이동장 GLB 스케일
        /// <summary>
        /// The three carrier fields below are filled together by one LoadMesh call; carrierCols and
        /// carrierSmooth are read per colour slot in CarrierVisual.
        /// </summary>
        private static UnityEngine.Mesh carrierMesh;
        private static UnityEngine.Color[] carrierCols;
        private static float[] carrierSmooth;
        /// <summary>
        /// Set before the load attempt, so a missing or broken GLB is logged only once and later
        /// calls return null straight away.
        /// </summary>
        private static bool carrierTried;

        /// <summary>
        /// Becomes true only once StartOfRound's item list exists, so earlier calls leave it false
        /// and try again.
        /// </summary>
        private static bool holdFixed;

        // 3인칭 파지 자세(FixCarrierHold에서 정한다)
        internal static UnityEngine.Vector3 HoldPos;
        /// <summary>
        /// HoldPos and HoldRot hold the third-person pose that ApplyCarrierHold writes into both
        /// carrier templates.
        /// </summary>
        internal static UnityEngine.Vector3 HoldRot;
        internal static UnityEngine.Vector3 HoldDefaultPos;

        /// <summary>
        /// Set only once a donor item is found, so FixAudio keeps retrying until one exists.
        /// </summary>
        private static bool audioFixed;

        internal static bool IsCarrier(SupplyKind k) => k == SupplyKind.DogCarrier || k == SupplyKind.CatCarrier;

        private static UnityEngine.Mesh CarrierMesh()  // 캐리어 GLB 로딩·캐시
        {
            // A null return here makes BuildItem fall back to BoxMesh and makes EnsureVisual take
            // the textured-box path for carriers.
            if (carrierTried) return carrierMesh;
            carrierTried = true;
            try
            {
                carrierMesh = PetFurniture.LoadMesh(Path.Combine(CozyPetPlugin.Folder, "CozyPet_Carrier.glb"), out carrierCols, out carrierSmooth, CarrierScale);
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carrier model missing, using the old box: " + e.Message);
                carrierMesh = null;
            }
            return carrierMesh;
        }

        /// <summary>
        /// For the dog carrier, i=1 gives (0.40, 0.63, 0.88). With five GLB colours, i=3 gives
        /// carrierCols[3], and i=7 gives white.
        /// </summary>
        private static UnityEngine.Color CarrierColor(SupplyKind k, int i)  // 인덱스 → 색(0=크림, 1=품종색, 그 외=GLB 색)
        {
            if (i == 0) return new UnityEngine.Color(1f, 0.95f, 0.86f);
            if (i == 1) return k == SupplyKind.DogCarrier ? new UnityEngine.Color(0.40f, 0.63f, 0.88f) : new UnityEngine.Color(0.93f, 0.58f, 0.66f);
            return carrierCols != null && i < carrierCols.Length ? carrierCols[i] : UnityEngine.Color.white;
        }

        private static void CarrierVisual(PetSupplyItem it, UnityEngine.MeshRenderer mr)  // 캐리어: 머티리얼 + 안에 누운 작은 펫
        {
            // The kind's byte value picks the shared material set in carrierMats.
            int ki = (byte)it.Kind;
            // Materials are made only once per carrier kind. This needs carrierSmooth to have at
            // least as many entries as carrierCols, and scales each slot's smoothness by 0.6, so a
            // value of 1.0 becomes 0.6.
            if (carrierMats[ki] == null && carrierCols != null)
            {
                carrierMats[ki] = new UnityEngine.Material[carrierCols.Length];
                for (int i = 0; i < carrierCols.Length; i++) carrierMats[ki][i] = PetMaterials.Make("CozyPet_Carrier_" + it.Kind + "_" + i, CarrierColor(it.Kind, i), null, carrierSmooth[i] * 0.6f, 0f, UnityEngine.Color.black);
            }
            // Runs on every call, so an instance whose renderer lost the shared set gets it back
            // even when the pet is already present.
            if (mr != null && carrierMats[ki] != null) mr.sharedMaterials = carrierMats[ki];
            // EnsureVisual can run many times for one instance, and this named child marks that
            // the pet is already inside.
            if (mr == null || mr.transform.Find("CozyPet_CarrierPet") != null) return;  // 펫 중복 방지
            try
            {
                bool isDog = it.Kind == SupplyKind.DogCarrier;
                var pet = GlbScene.Open(Path.Combine(CozyPetPlugin.Folder, isDog ? "CozyPet_Dog.glb" : "CozyPet_Cat.glb"));
                var carrierPet = new UnityEngine.GameObject("CozyPet_CarrierPet");
                // Parenting with worldPositionStays=false makes the values below local to the
                // carrier's renderer.
                carrierPet.transform.SetParent(mr.transform, false);
                // The offsets are multiplied by CarrierScale to match the scaled carrier mesh; for
                // the dog, (0.0287, -0.1223, 0) becomes about (0.043, -0.183, 0).
                carrierPet.transform.localPosition = (isDog ? new UnityEngine.Vector3(0.0287f, -0.1223f, 0.0000f) : new UnityEngine.Vector3(0.0276f, -0.0824f, 0.0396f)) * CarrierScale;  // 케이지 안 바닥 눕힘 자리
                carrierPet.transform.localRotation = UnityEngine.Quaternion.Euler(0, -90f, 0);
                // Final uniform scale is 0.47×1.5=0.705 for the dog and 0.55×1.5=0.825 for the
                // cat.
                carrierPet.transform.localScale = UnityEngine.Vector3.one * (isDog ? 0.47f : 0.55f) * CarrierScale;  // 들어앉은 펫(새끼로 보이게) + 캐리어 스케일
                pet.Root.transform.SetParent(carrierPet.transform, false);
                // Plays the model's "LieDown" animation; the 1.9 value is passed to GlbScene as
                // given.
                pet.Animate("LieDown", 1.9f, false);
                // Every child takes the carrier renderer's layer, so the pet is drawn and culled
                // on the same layer as the carrier that holds it.
                foreach (var tr in carrierPet.GetComponentsInChildren<UnityEngine.Transform>(true)) tr.gameObject.layer = mr.gameObject.layer;
                // Colliders on the inner pet are removed so that only the item's own box collider
                // takes part in grabbing and physics.
                foreach (var c in carrierPet.GetComponentsInChildren<UnityEngine.Collider>(true)) UnityEngine.Object.Destroy(c);
            }
            catch (Exception e)
            {
                // If the pet fails to load, the carrier keeps its materials but stays empty; the
                // next call tries again because no child was added.
                CozyPetPlugin.Log.LogWarning("[CozyPet] Pet inside the carrier: " + e.Message);
            }
        }

        // 손잡이: 부스박스 spawnPrefab 자식들의 실제 메시 AABB(루트 로컬)에서 손잡이 지점을 찾고, 손 애니(grabAnim)를 복제한다.
        private static void FixCarrierHold()
        {
            if (holdFixed) return;
            StartOfRound sor = StartOfRound.Instance;
            // Returns without setting holdFixed while the round or its item list is not ready.
            if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return;
            holdFixed = true;
            Item boombox = null;
            UnityEngine.Vector3 rot, pos;
            foreach (var it in sor.allItemsList.itemsList)
            {
                // Takes the first item whose name contains "boombox" in any letter case.
                if (it != null && it.itemName != null && it.itemName.ToLowerInvariant().Contains("boombox")) { boombox = it; break; }
            }
            rot = new UnityEngine.Vector3(0f, 90f, 0f);
            if (boombox != null && boombox.spawnPrefab != null)
            {
                rot = boombox.rotationOffset;
                var root = boombox.spawnPrefab.transform;
                bool any = false;
                var bounds = default(UnityEngine.Bounds);
                // Collects the eight bounding-box corners of each child mesh in prefab-root space.
                // Bits 0, 1 and 2 of i choose the minus or plus side on x, y and z.
                foreach (var mf in boombox.spawnPrefab.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    var mb = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = mb.center + UnityEngine.Vector3.Scale(mb.extents, new UnityEngine.Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        var p = toRoot.MultiplyPoint3x4(corner);
                        if (!any) { bounds = new UnityEngine.Bounds(p, UnityEngine.Vector3.zero); any = true; }
                        else bounds.Encapsulate(p);
                    }
                }
                var handle = any ? UnityEngine.Vector3.Scale(root.localScale, new UnityEngine.Vector3(bounds.center.x, bounds.max.y, bounds.center.z)) : UnityEngine.Vector3.zero;
                handle.y -= 0.02f;
                if (handle.magnitude > CarrierScale)
                {
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Boombox handle looks wrong (" + handle.ToString("0.00") + "); using the boombox centre.");
                    handle = UnityEngine.Vector3.zero;
                }
                pos = boombox.positionOffset + UnityEngine.Quaternion.Euler(rot) * (handle - CarrierHandle);
                if (pos.magnitude > 1.2f)
                {
                    CozyPetPlugin.Log.LogWarning("[CozyPet] Carrier offset too far (" + pos.ToString("0.00") + "); using a safe one.");
                    pos = UnityEngine.Quaternion.Euler(rot) * -CarrierHandle;
                }
                CozyPetPlugin.Log.LogInfo("[CozyPet] Carrier hold copied from '" + boombox.itemName + "': rot " + rot.ToString("0.0") + ", boombox handle " + handle.ToString("0.00")
                    + " (root scale " + root.localScale.ToString("0.000") + ") -> carrier offset " + pos.ToString("0.00"));
            }
            else
            {
                pos = new UnityEngine.Vector3(0f, 0.05f, 0.12f) + UnityEngine.Quaternion.Euler(rot) * -CarrierHandle;
                CozyPetPlugin.Log.LogWarning("[CozyPet] Boombox not found; carrier hold uses a guess.");
            }
            // These fixed third-person values become HoldPos and HoldRot below. A pose file read
            // by LoadCarrierHold can still replace them.
            HoldDefaultPos = new UnityEngine.Vector3(-0.4f, 0.14f, 0.19f);
            HoldDefaultRot = new UnityEngine.Vector3(100f, 19f, -98f);
            pos = HoldDefaultPos;
            rot = HoldDefaultRot;
            // Only the hand animation name is copied to the carrier templates. A missing carrier
            // slot or a missing boombox skips the copy.
            foreach (var k in new[] { SupplyKind.DogCarrier, SupplyKind.CatCarrier })
            {
                var t = Items[(byte)k];
                if (t != null && boombox != null)
                {
                    // Get returns null when the boombox has no grabAnim field or its value is not
                    // a string, and then nothing is set.
                    var anim = Get(boombox, "grabAnim") as string;
                    if (anim != null) Set(t, "grabAnim", anim);
                }
            }
            HoldPos = pos;
            HoldRot = rot;
            HoldPosFp = HoldDefaultPosFp;
            HoldRotFp = HoldDefaultRotFp;
            // The load must come before the apply so that third-person values from the file reach
            // the templates; first-person values are read later by BeforeItemLateUpdate.
            LoadCarrierHold();
            ApplyCarrierHold();
        }

        internal static void BeforeItemLateUpdate(GrabbableObject __instance)  // 이동장: 본인 1인칭이면 1인칭 자세와 로컬 홀더, 아니면 3인칭 자세
        {
            // Works only on held carriers that have an Item template; other grabbables return at
            // once.
            var it = __instance as PetSupplyItem;
            if (it == null || !IsCarrier(it.Kind) || it.playerHeldBy == null || it.itemProperties == null) return;
            GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool mine = local != null && it.playerHeldBy == local;
            // Only the local holder gets the first-person pose, and only while
            // PetWorld.PreviewOutside is false; other players and the preview use HoldPos and
            // HoldRot.
            bool firstPerson = mine && !PetWorld.PreviewOutside;
            // itemProperties is the shared Item template, so the offsets are written again for
            // each instance, and the values left behind are those of the last instance handled.
            it.itemProperties.positionOffset = firstPerson ? HoldPosFp : HoldPos;
            it.itemProperties.rotationOffset = firstPerson ? HoldRotFp : HoldRot;
            // The local holder's carrier is moved to the local (first-person) or server
            // (third-person) item holder to match the pose just chosen; pocketed items are left
            // alone.
            if (mine && !it.isPocketed)
            {
                var holder = firstPerson ? local.localItemHolder : local.serverItemHolder;
                if (holder != null && it.parentObject != holder) it.parentObject = holder;
            }
        }

        private static string HoldFile
        {
            // Resolves to CozyPet_CarrierHold.json in BepInEx's config folder, which is shared by
            // load and save.
            get { return Path.Combine(Paths.ConfigPath, "CozyPet_CarrierHold.json"); }
        }

        internal static void ApplyCarrierHold()  // 모든 이동장 템플릿에 반영
        {
            // Only the third-person pose goes into the templates; empty carrier slots are skipped.
            foreach (var k in new[] { SupplyKind.DogCarrier, SupplyKind.CatCarrier })
            {
                var t = Items[(byte)k];
                if (t == null) continue;
                t.positionOffset = HoldPos;
                t.rotationOffset = HoldRot;
            }
        }

        private static bool LoadCarrierHold()  // 자세 파일은 PoseEditor가 켜져 있을 때만 읽는다
        {
            try
            {
                // Without the PoseEditor setting, the defaults from FixCarrierHold are kept and no
                // file is read.
                if (CozyPetPlugin.PoseEditorEnabled == null || !CozyPetPlugin.PoseEditorEnabled.Value) return false;
                if (!File.Exists(HoldFile)) return false;

                var j = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(HoldFile));
                // The third-person keys are optional and are read only when "tpx" is present. The
                // six first-person keys px..rz must all exist.
                if (j["tpx"] != null)
                {
                    HoldPos = new UnityEngine.Vector3((float)j["tpx"], (float)j["tpy"], (float)j["tpz"]);
                    HoldRot = new UnityEngine.Vector3((float)j["trx"], (float)j["try"], (float)j["trz"]);
                }
                // A missing first-person key makes the float cast throw. The catch then returns
                // false, but any third-person values read just before stay assigned.
                HoldPosFp = new UnityEngine.Vector3((float)j["px"], (float)j["py"], (float)j["pz"]);
                HoldRotFp = new UnityEngine.Vector3((float)j["rx"], (float)j["ry"], (float)j["rz"]);
                CozyPetPlugin.Log.LogInfo("[CozyPet] Carrier hold loaded: 1st person pos " + HoldPosFp.ToString("0.00") + " rot " + HoldRotFp.ToString("0")
                    + " | 3rd person pos " + HoldPos.ToString("0.00") + " rot " + HoldRot.ToString("0"));
                return true;
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carrier hold file: " + e.Message);
                return false;
            }
        }

        internal static void SaveCarrierHold()
        {
            try
            {
                // Writes all twelve keys under the names LoadCarrierHold expects, so a saved file
                // reads back fully. This is not gated on PoseEditor and overwrites any earlier
                // file.
                var j = new Newtonsoft.Json.Linq.JObject();
                j["px"] = HoldPosFp.x; j["py"] = HoldPosFp.y; j["pz"] = HoldPosFp.z;
                j["rx"] = HoldRotFp.x; j["ry"] = HoldRotFp.y; j["rz"] = HoldRotFp.z;
                j["tpx"] = HoldPos.x; j["tpy"] = HoldPos.y; j["tpz"] = HoldPos.z;
                j["trx"] = HoldRot.x; j["try"] = HoldRot.y; j["trz"] = HoldRot.z;
                File.WriteAllText(HoldFile, j.ToString());
                CozyPetPlugin.Log.LogInfo("[CozyPet] Carrier hold saved: 1st person pos " + HoldPosFp.ToString("0.00") + " rot " + HoldRotFp.ToString("0")
                    + " | 3rd person pos " + HoldPos.ToString("0.00") + " rot " + HoldRot.ToString("0"));
            }
            catch (Exception e)
            {
                // A failed write is only logged, and the pose in memory is unchanged.
                CozyPetPlugin.Log.LogWarning("[CozyPet] Carrier hold save: " + e.Message);
            }
        }

        internal static void EnsureVisual(PetSupplyItem it)
        {
            // FixAudio is cheap once its flag is set, so it is called on every visit.
            FixAudio();
            int ki = (byte)it.Kind;
            // Carriers without a loaded GLB fall through to the textured box path like food and
            // cushions.
            if (IsCarrier(it.Kind) && CarrierMesh() != null)
            {
                // Runs only once, since its flag stays set after StartOfRound is ready; it must
                // come before CarrierVisual so the carrier slots get the grab animation.
                FixCarrierHold();  // 손잡이·손 애니 산출(1회)
                CarrierVisual(it, it.GetComponentInChildren<UnityEngine.MeshRenderer>());
                return;
            }
            if (materials[ki] == null)
            {
                // A white tint lets the texture show in its own colours, and 0.35 is passed as the
                // smoothness-like value, as CarrierVisual does with its scaled GLB values.
                materials[ki] = PetMaterials.Make("CozyPet_Item_" + it.Kind, UnityEngine.Color.white, textures[ki], 0.35f, 0f, UnityEngine.Color.black);
            }
            var mr = it.GetComponentInChildren<UnityEngine.MeshRenderer>();
            // The material is reassigned only when it differs, so repeated calls leave an
            // already-set renderer untouched.
            if (mr != null && materials[ki] != null && mr.sharedMaterial != materials[ki]) mr.sharedMaterial = materials[ki];
        }

        internal static void FixAudio()  // 그랩·드롭 소리 = 바닐라 한 손 상점 아이템 SFX
        {
            if (audioFixed) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return;
            Item donor = null;
            foreach (var it in sor.allItemsList.itemsList)
            {
                // The donor is the first non-scrap, one-handed item that has both grab and drop
                // sounds; its pocket sound is copied even if it is null.
                if (it != null && !it.isScrap && it.grabSFX != null && it.dropSFX != null && !it.twoHanded) { donor = it; break; }
            }
            if (donor == null) return;
            audioFixed = true;
            // Only empty sound slots are filled, so sounds that are already set are never
            // replaced. Slots in Items that are still null are skipped.
            foreach (var it in Items)
            {
                if (it == null) continue;
                if (it.grabSFX == null) it.grabSFX = donor.grabSFX;
                if (it.dropSFX == null) it.dropSFX = donor.dropSFX;
                if (it.pocketSFX == null) it.pocketSFX = donor.pocketSFX;
            }
        }

        private static UnityEngine.Texture2D LoadTex(string file)
        {
            try
            {
                if (!File.Exists(file)) { CozyPetPlugin.Log.LogWarning("[CozyPet] Missing " + file); return null; }
                // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image; mipmaps are requested here.
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
                // Returns null if the bytes are not a decodable image; the texture object made
                // above is not used.
                if (!UnityEngine.ImageConversion.LoadImage(tex, File.ReadAllBytes(file), false)) return null;
                tex.wrapMode = UnityEngine.TextureWrapMode.Repeat;
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                // Rebuilds the mipmaps and marks the texture non-readable, which releases its
                // CPU-side copy after upload.
                tex.Apply(true, true);
                return tex;
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Texture " + file + ": " + e.Message);
                return null;
            }
        }

        // 리플렉션 필드 읽기/쓰기
        private static object Get(object target, string field)
        {
            // Looks only at public and non-public instance fields, so properties and static
            // members are never found; a null target or an unknown name gives null.
            var f = target == null ? null : target.GetType().GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return f == null ? null : f.GetValue(target);
        }

        private static void Set(object target, string field, object value)
        {
            try
            {
                var f = target.GetType().GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f == null) { CozyPetPlugin.Log.LogWarning("[CozyPet] Item field missing: " + field); return; }
                // Boxed whole numbers bound for float fields are converted first, so a caller can
                // pass an int such as 50 to a float field.
                if (value is int && f.FieldType == typeof(float)) value = (float)(int)value;
                // Errors are logged rather than thrown, so one bad field does not stop BuildItem
                // from setting the rest.
                f.SetValue(target, value);
            }
            catch (Exception e)
            {
                CozyPetPlugin.Log.LogWarning("[CozyPet] Item field " + field + ": " + e.Message);
            }
        }

        /// <summary>
        /// Size is used by the box collider and box mesh as is, by the scan collider at 1.2 times,
        /// and by verticalOffset at half its height.
        /// </summary>
        private struct Spec
        {
            public SupplyKind Kind;
            public string Id, NameEn, NameKo;
            public string Tex, Icon, InfoEn;
            public UnityEngine.Vector3 Size;
            public float Weight;
            public bool Handle;  // true = 손잡이가 있는 캐리어 상자
            public bool Legacy;  // true = 옛 쿠션 아이템: 가구가 생겼으니 *상점에 올리지 않는다*(이미 획득한 사람만 도로 씀)
        }

        private static Spec[] Specs
        {
            // A new array is built on each access; Register reads it once.
            get { return new[]
            {
                // 인포노드 = 제목(이름 대문자), 줄바꿈 후 본문.
                // 사료(개)
                new Spec { Kind = SupplyKind.DogFood, Id = "CozyPet_DogFood", NameEn = "Dog Food", NameKo = "강아지 사료",
                    Tex = "food_dog", Icon = "icon_food_dog",
                    InfoEn = "A bag of dog food for your CozyPet dog.\nHold it, look at your dog and press [LMB] to feed it.\nCats do NOT like it.",
                    Size = new UnityEngine.Vector3(0.27f, 0.38f, 0.12f), Weight = 1.03f },

                // 사료(고양이)
                new Spec { Kind = SupplyKind.CatFood, Id = "CozyPet_CatFood", NameEn = "Cat Food", NameKo = "고양이 사료",
                    Tex = "food_cat", Icon = "icon_food_cat",
                    InfoEn = "A bag of cat food for your CozyPet cat.\nHold it, look at your cat and press [LMB] to feed it.\nDogs do NOT like it.",
                    Size = new UnityEngine.Vector3(0.25f, 0.35f, 0.12f), Weight = 1.03f },

                // 이동장(개)
                new Spec { Kind = SupplyKind.DogCarrier, Id = "CozyPet_DogCarrier", NameEn = "Dog Carrier", NameKo = "강아지 이동장",
                    Tex = "carrier_dog", Icon = "icon_carrier_dog",
                    InfoEn = "A pet carrier with a puppy inside.\nPress [LMB] to open it: the dog becomes YOUR pet.\nUp to 2 pets per ship.",
                    Size = new UnityEngine.Vector3(0.84f, 0.57f, 0.57f), Weight = 1.12f, Handle = true },

                // 이동장(고양이)
                new Spec { Kind = SupplyKind.CatCarrier, Id = "CozyPet_CatCarrier", NameEn = "Cat Carrier", NameKo = "고양이 이동장",
                    Tex = "carrier_cat", Icon = "icon_carrier_cat",
                    InfoEn = "A pet carrier with a kitten inside.\nPress [LMB] to open it: the cat becomes YOUR pet.\nUp to 2 pets per ship.",
                    Size = new UnityEngine.Vector3(0.84f, 0.57f, 0.57f), Weight = 1.12f, Handle = true },

                // 구버전 쿠션 아이템은 *상점에 올리지 않는다* — 이미 획득한 사람의 인벤토리만 호환 유지
                new Spec { Kind = SupplyKind.DogCushion, Id = "CozyPet_DogCushion", NameEn = "Dog Cushion (old)", NameKo = "강아지 쿠션 (구버전)",
                    Tex = "cushion_dog", Icon = "icon_cushion_dog",
                    InfoEn = "Old item version. Buy the new Dog Cushion furniture.",
                    Size = new UnityEngine.Vector3(0.72f, 0.16f, 0.56f), Weight = 1.06f, Legacy = true },
                new Spec { Kind = SupplyKind.CatCushion, Id = "CozyPet_CatCushion", NameEn = "Cat Cushion (old)", NameKo = "고양이 쿠션 (구버전)",
                    Tex = "cushion_cat", Icon = "icon_cushion_cat",
                    InfoEn = "Old item version. Buy the new Cat Cushion furniture.",
                    Size = new UnityEngine.Vector3(0.64f, 0.16f, 0.52f), Weight = 1.06f, Legacy = true },
            }; }
        }

        internal static bool IsCushion(SupplyKind k)
        {
            return k == SupplyKind.DogCushion || k == SupplyKind.CatCushion;
        }

        internal static int PriceOf(SupplyKind k)  // 가격은 설정값에서 읽는다
        {
            // Food uses FoodPrice and cushions use CushionPrice; every other kind, including both
            // carriers, uses CarrierPrice.
            return k == SupplyKind.DogFood || k == SupplyKind.CatFood ? CozyPetPlugin.FoodPrice.Value : IsCushion(k) ? CozyPetPlugin.CushionPrice.Value : CozyPetPlugin.CarrierPrice.Value;
        }

        internal static void Register()
        {
            foreach (var s in Specs)
            {
                // Each spec has its own try, so a failing item is logged and the rest are still
                // registered.
                try
                {
                    var item = BuildItem(s);
                    // The slot is filled before shop registration, so the item still appears in
                    // Items even if a later step throws.
                    Items[(byte)s.Kind] = item;
                    int price = PriceOf(s.Kind);
                    if (s.Legacy)
                    {
                        // 구버전 쿠션: 상점에 올리지 않고 아이템으로만 등록한다.
                        LethalLib.Modules.Items.RegisterItem(item);
                    }
                    else
                    {
                        // The terminal node is what the store shows for this item, built from the
                        // uppercased English name and the English info text.
                        var node = ScriptableObject.CreateInstance<TerminalNode>();
                        node.clearPreviousText = true;
                        node.displayText = "\n" + s.NameEn.ToUpperInvariant() + "\n\n" + s.InfoEn + "\n\n";
                        node.maxCharactersToType = 35;
                        LethalLib.Modules.Items.RegisterShopItem(item, null, null, node, price);
                        CozyPetPlugin.Log.LogInfo("[CozyPet] Shop item registered: " + s.NameEn + " (" + price + " credits)");
                    }
                }
                catch (Exception e)
                {
                    CozyPetPlugin.Log.LogError("[CozyPet] Shop item " + s.NameEn + " failed: " + e);
                }
            }
        }

        private static Item BuildItem(Spec s)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = s.Id;

            // LethalLib creates the networked prefab under the spec's Id; everything below is
            // added to it.
            var prefab = NetworkPrefabs.CreateNetworkPrefab(s.Id);
            // NameToLayer returns -1 for an unknown layer name, and then the default layer is
            // kept.
            int layer = UnityEngine.LayerMask.NameToLayer("Props");
            if (layer >= 0) prefab.layer = layer;
            // Assigning an undefined tag throws, so any failure is ignored and the prefab stays
            // untagged.
            try { prefab.tag = "PhysicsProp"; } catch { }
            var collider = prefab.AddComponent<UnityEngine.BoxCollider>();
            collider.size = s.Size;
            collider.center = UnityEngine.Vector3.zero;

            var model = new UnityEngine.GameObject("Model");
            model.transform.SetParent(prefab.transform, false);
            if (layer >= 0) model.layer = layer;
            var mf = model.AddComponent<UnityEngine.MeshFilter>();
            // Carriers share the one cached GLB mesh; food, cushions and carriers without the GLB
            // get a box mesh with their own size.
            if (IsCarrier(s.Kind) && CarrierMesh() != null)
            {
                mf.sharedMesh = carrierMesh;  // 캐리어: GLB 모델
            }
            else
            {
                mf.sharedMesh = BoxMesh(s.Size, s.Handle);  // 사료·쿠션: 실제 크기 상자
            }
            var mr = model.AddComponent<UnityEngine.MeshRenderer>();
            // Only the texture is loaded here; its material is made later in EnsureVisual.
            textures[(byte)s.Kind] = LoadTex(Path.Combine(CozyPetPlugin.Folder, "items", s.Tex + ".png"));

            // 그랩·드롭 소리용 오디오 소스
            var au = prefab.AddComponent<UnityEngine.AudioSource>();
            au.playOnAwake = false;
            // A fully 3D source with linear fall-off to silence at 20 units.
            au.spatialBlend = 1f;
            au.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            au.maxDistance = 20f;

            var scanHost = new UnityEngine.GameObject("ScanNode");
            scanHost.transform.SetParent(prefab.transform, false);
            int scanLayer = UnityEngine.LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0) scanHost.layer = scanLayer;
            var scanCol = scanHost.AddComponent<UnityEngine.BoxCollider>();
            scanCol.isTrigger = true;
            // For dog food, size (0.27, 0.38, 0.12) gives a scan box of (0.324, 0.456, 0.144).
            scanCol.size = s.Size * 1.2f;
            var scan = scanHost.AddComponent<ScanNodeProperties>();
            // CozyPetPlugin.T is given the Korean text first and the English text second, here and
            // for the sub-label and tooltips.
            scan.headerText = CozyPetPlugin.T(s.NameKo, s.NameEn);
            scan.subText = s.Kind == SupplyKind.DogFood || s.Kind == SupplyKind.CatFood ? CozyPetPlugin.T("펫 사료", "Pet food")
                : (IsCushion(s.Kind) ? CozyPetPlugin.T("펫 쿠션 (함선에 놓기)", "Pet bed (put it in the ship)") : CozyPetPlugin.T("펫 이동장", "Pet carrier"));
            // The scan label shows from 1 to 13 units away and needs a clear line of sight.
            scan.nodeType = 0;
            scan.minRange = 1;
            scan.maxRange = 13;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;

            var grab = prefab.AddComponent<PetSupplyItem>();
            grab.Kind = s.Kind;
            grab.grabbable = true;
            grab.grabbableToEnemies = true;
            // Links the prefab to the Item template that BeforeItemLateUpdate later edits through
            // itemProperties.
            grab.itemProperties = item;
            grab.mainObjectRenderer = mr;

            Set(item, "itemName", s.NameEn);
            Set(item, "spawnPrefab", prefab);
            Set(item, "isScrap", false);
            Set(item, "creditsWorth", PriceOf(s.Kind));
            Set(item, "weight", s.Weight);
            Set(item, "twoHanded", false);
            Set(item, "twoHandedAnimation", false);
            Set(item, "canBeGrabbedBeforeGameStart", true);
            Set(item, "itemSpawnsOnGround", true);
            Set(item, "allowDroppingAheadOfPlayer", true);
            Set(item, "isConductiveMetal", false);
            Set(item, "requiresBattery", false);
            Set(item, "holdButtonUse", false);
            Set(item, "syncUseFunction", false);
            Set(item, "highestSalePercentage", 50);
            // Half the box height, so 0.19 for dog food and 0.285 for carriers.
            Set(item, "verticalOffset", s.Size.y * 0.5f);
            Set(item, "restingRotation", UnityEngine.Vector3.zero);
            // 이동장·쿠션과 사료의 기본 파지 자세
            if (s.Handle || IsCushion(s.Kind)) { Set(item, "positionOffset", new UnityEngine.Vector3(0f, 0.05f, 0.12f)); Set(item, "rotationOffset", new UnityEngine.Vector3(0f, 90f, 0f)); }
            else { Set(item, "positionOffset", new UnityEngine.Vector3(0.02f, 0.1f, 0.10f)); Set(item, "rotationOffset", new UnityEngine.Vector3(90f, 90f, 0f)); }
            // Empty variant arrays give the item no alternate meshes or materials.
            Set(item, "meshVariants", new UnityEngine.Mesh[0]);
            Set(item, "materialVariants", new UnityEngine.Material[0]);
            Set(item, "toolTips", new[] { s.Kind == SupplyKind.DogFood || s.Kind == SupplyKind.CatFood ? CozyPetPlugin.T("밥 주기 (펫을 바라보고) : [LMB]", "Feed (look at pet) : [LMB]")
                : (IsCushion(s.Kind) ? CozyPetPlugin.T("구버전 쿠션 (새 쿠션 가구를 사 주세요)", "Old cushion (buy the new furniture)")
                    : CozyPetPlugin.T("이동장 열기 : [LMB]", "Open carrier : [LMB]")) });

            {
                // A missing or undecodable icon leaves itemIcon unset; otherwise the whole texture
                // becomes a sprite with a centred pivot.
                var icon = LoadTex(Path.Combine(CozyPetPlugin.Folder, "items", s.Icon + ".png"));
                if (icon != null) Set(item, "itemIcon", UnityEngine.Sprite.Create(icon, new UnityEngine.Rect(0, 0, icon.width, icon.height), new UnityEngine.Vector2(0.5f, 0.5f)));
            }
            return item;
        }

        private static UnityEngine.Mesh BoxMesh(UnityEngine.Vector3 size, bool handle)
        {
            var v = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var n = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var uv = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var tri = new System.Collections.Generic.List<int>();

            // 텍스처 아틀라스(4x2 칸, 칸 0~5=각 면 텍스처, 6=단색 회색)
            AddBox(v, n, uv, tri, UnityEngine.Vector3.zero, size, new[] { 0, 1, 2, 3, 4, 5 });

            // Only carrier specs set Handle, and they reach this method only when the carrier GLB
            // is missing.
            if (handle)  // 단색 회색 손잡이 기둥/바
            {
                float top = size.y * 0.5f;
                // Each post is 0.06 tall and centred 0.03 above the top, so it stands right on the
                // lid. With the carrier width of 0.84, the posts sit at x = ±0.185.
                AddBox(v, n, uv, tri, new UnityEngine.Vector3(-size.x * 0.22f, top + 0.03f, 0f), new UnityEngine.Vector3(0.025f, 0.06f, 0.025f), new[] { 6, 6, 6, 6, 6, 6 });
                AddBox(v, n, uv, tri, new UnityEngine.Vector3(size.x * 0.22f, top + 0.03f, 0f), new UnityEngine.Vector3(0.025f, 0.06f, 0.025f), new[] { 6, 6, 6, 6, 6, 6 });
                // The bar sits at top + 0.065, just above the post tops, and is 0.47 × 0.84 ≈
                // 0.395 wide.
                AddBox(v, n, uv, tri, new UnityEngine.Vector3(0f, top + 0.065f, 0f), new UnityEngine.Vector3(size.x * 0.47f, 0.025f, 0.035f), new[] { 6, 6, 6, 6, 6, 6 });
            }

            // A box adds 24 vertices and a handled box 96 in total, well inside the default 16-bit
            // index limit.
            var mesh = new UnityEngine.Mesh();
            mesh.name = "CozyPetItemMesh";
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        private static void AddBox(System.Collections.Generic.List<UnityEngine.Vector3> v, System.Collections.Generic.List<UnityEngine.Vector3> n,
            System.Collections.Generic.List<UnityEngine.Vector2> uv, System.Collections.Generic.List<int> tri, UnityEngine.Vector3 c, UnityEngine.Vector3 size, int[] cells)
        {
            // Half extents, so each face's corners are offset by ± half the size from the centre
            // c.
            float hx = size.x / 2f, hy = size.y / 2f, hz = size.z / 2f;
            var faces = new[]
            {
                new[] { new UnityEngine.Vector3(hx, -hy, hz), new UnityEngine.Vector3(-hx, -hy, hz), new UnityEngine.Vector3(-hx, hy, hz), new UnityEngine.Vector3(hx, hy, hz), UnityEngine.Vector3.forward },
                new[] { new UnityEngine.Vector3(-hx, -hy, -hz), new UnityEngine.Vector3(hx, -hy, -hz), new UnityEngine.Vector3(hx, hy, -hz), new UnityEngine.Vector3(-hx, hy, -hz), UnityEngine.Vector3.back },
                new[] { new UnityEngine.Vector3(hx, -hy, -hz), new UnityEngine.Vector3(hx, -hy, hz), new UnityEngine.Vector3(hx, hy, hz), new UnityEngine.Vector3(hx, hy, -hz), UnityEngine.Vector3.right },
                new[] { new UnityEngine.Vector3(-hx, -hy, hz), new UnityEngine.Vector3(-hx, -hy, -hz), new UnityEngine.Vector3(-hx, hy, -hz), new UnityEngine.Vector3(-hx, hy, hz), UnityEngine.Vector3.left },
                new[] { new UnityEngine.Vector3(-hx, hy, hz), new UnityEngine.Vector3(hx, hy, hz), new UnityEngine.Vector3(hx, hy, -hz), new UnityEngine.Vector3(-hx, hy, -hz), UnityEngine.Vector3.up },
                new[] { new UnityEngine.Vector3(-hx, -hy, -hz), new UnityEngine.Vector3(hx, -hy, -hz), new UnityEngine.Vector3(hx, -hy, hz), new UnityEngine.Vector3(-hx, -hy, hz), UnityEngine.Vector3.down },
            };
            for (int f = 0; f < 6; f++)
            {
                // Cells lie in 4 columns and 2 rows. For example, cell 6 is column 2, row 1, which
                // gives u from 0.5 to 0.75 and v from 0 to 0.5 before the inset.
                int col = cells[f] % 4, row = cells[f] / 4;
                float u0 = col / 4f, u1 = (col + 1) / 4f;
                float vTop = 1f - row / 2f, vBot = vTop - 0.5f;
                // The 0.004 inset keeps bilinear filtering and mipmaps from picking up pixels from
                // the neighbouring cell.
                u0 += 0.004f; u1 -= 0.004f; vBot += 0.004f; vTop -= 0.004f;
                int start = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    // Each face gets its own four vertices, so the normals stay flat and the UVs
                    // of one face do not spill into the next.
                    v.Add(c + faces[f][i]);
                    n.Add(faces[f][4]);
                }
                // The UVs follow the same four-corner order as the face's vertex list, from
                // bottom-left counterclockwise in atlas space.
                uv.Add(new UnityEngine.Vector2(u0, vBot));
                uv.Add(new UnityEngine.Vector2(u1, vBot));
                uv.Add(new UnityEngine.Vector2(u1, vTop));
                uv.Add(new UnityEngine.Vector2(u0, vTop));
                if (f < 4)
                {
                    tri.Add(start); tri.Add(start + 2); tri.Add(start + 1);
                    tri.Add(start); tri.Add(start + 3); tri.Add(start + 2);
                }
                else  // 위/아래 면 — 감김 방향이 옆면과 반대
                {
                    tri.Add(start); tri.Add(start + 1); tri.Add(start + 2);
                    tri.Add(start); tri.Add(start + 2); tri.Add(start + 3);
                }
            }
        }
    }
}
