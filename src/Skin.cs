/*
 * Turns a binary glTF file into a live GameObject hierarchy and samples its animations onto it.
 * Open checks the container, parses the JSON chunk and passes it to a Reader along with the start
 * of the binary chunk. Build then creates one GameObject per node, links parents, builds
 * materials, meshes and skinned or plain renderers, and loads the clips. Reader resolves accessors
 * and buffer views into arrays, mirroring Z and flipping V as it goes, and every later consumer
 * relies on that same mirroring. Animate is called per frame with a clip name and time, and
 * Dispose releases the hierarchy and the assets the scene created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CozyPet
{
    /// <summary>
    /// A Maya-exported .glb now carries its skeleton + skinning + animation,
    /// so the pet builds a real UnityEngine.SkinnedMeshRenderer instead of a
    /// kinematic bone mesh. Bones keep the exported node names verbatim.
    /// Animation is sampled from the clips and applied to local
    /// bone transforms; glTF is right-handed +Z-forward and Unity
    /// left-handed -Z-forward, so those axes are mirrored on intake.
    /// File bytes are cached for the session; clips live in memory only.
    /// </summary>
    internal sealed class GlbScene
    {
        /// <summary>
        /// Keyed by the path string exactly as given, and nothing here removes entries. A second
        /// Open of the same path reuses the bytes without reading the disk, so a file changed on
        /// disk is not seen again.
        /// </summary>
        static readonly Dictionary<string, byte[]> fileCache = new Dictionary<string, byte[]>();

        public Dictionary<string, GlbClip> Clips = new Dictionary<string, GlbClip>();
        public GameObject Root;
        /// <summary>
        /// Indexed by glTF node index, so skin joints and animation channel targets index straight
        /// into it.
        /// </summary>
        public Transform[] Nodes;
        public Renderer[] Renderers;
        /// <summary>
        /// Assets this scene created and must destroy itself, because destroying Root only removes
        /// GameObjects and their components.
        /// </summary>
        readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        readonly List<Material> ownedMaterials = new List<Material>();
        readonly List<Mesh> ownedMeshes = new List<Mesh>();

        public static GlbScene Open(string path)
        {
            byte[] file;
            if (!fileCache.TryGetValue(path, out file))
            {
                file = File.ReadAllBytes(path);
                fileCache[path] = file;
            }
            // The 12-byte header must carry the expected magic and version 2. The 20-byte minimum
            // is that header plus the first chunk's own 8-byte header.
            if (file.Length < 20 || BitConverter.ToUInt32(file, 0) != 0x46546C67 || BitConverter.ToUInt32(file, 4) != 2)
                throw new InvalidDataException("GLB 2.0 required: " + path);
            // The first chunk is read as JSON: its length sits at byte 12 and its data starts at
            // byte 20.
            int jsonLen = BitConverter.ToInt32(file, 12);
            int off = 20;
            // Chunks are padded to 4-byte boundaries, so the binary chunk header starts at the
            // rounded-up end. For example, jsonLen 1021 rounds to 1024, which gives chunkStart
            // 1044 and binary data from 1052.
            int chunkStart = off + ((jsonLen + 3) / 4 * 4);
            if (chunkStart + 8 > file.Length || BitConverter.ToUInt32(file, chunkStart + 4) != 0x004E4942)
                throw new InvalidDataException("GLB binary chunk missing");
            // Trailing NUL and space padding is trimmed from the JSON text before parsing.
            var json = JObject.Parse(
                System.Text.Encoding.UTF8.GetString(file, off, jsonLen).TrimEnd('\0', ' '));
            var scene = new GlbScene();
            // Reader offsets are absolute positions in file, and binary data begins right after
            // the 8-byte chunk header.
            scene.Build(new Reader(json, file, chunkStart + 8));
            return scene;
        }

        /// <summary>Finds a node transform by exported name.</summary>
        public Transform Find(string nodeName)
        {
            // Linear scan in node order. With duplicate names the first node wins, and null comes
            // back when nothing matches.
            foreach (Transform t in Nodes)
                if (t != null && t.name == nodeName) return t;
            return null;
        }

        /// <summary>
        /// Returns 0 for an unknown clip name, which is also what a clip with no usable channels
        /// reports.
        /// </summary>
        public float ClipDuration(string name)
        {
            GlbClip c;
            return Clips.TryGetValue(name, out c) ? c.Duration : 0f;
        }

        // ---------------------------------------------------------------
        void Build(Reader r)
        {
            // Pass one creates every node detached, so children can be referenced by index
            // whatever their order in the array.
            var nodes = (JArray)r.Json["nodes"];
            Nodes = new Transform[nodes.Count];
            Root = new GameObject("CozyPet_Model");
            Root.SetActive(false);                          // build inactive, then wake
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = (JObject)nodes[i];
                var go = new GameObject((string)n["name"] ?? "node_" + i);
                Nodes[i] = go.transform;
                // Translation mirrors Z but scale does not, since a mirror leaves magnitudes
                // unchanged. Missing properties fall back to identity values.
                go.transform.localPosition = r.Vec3Json(n["translation"] ?? new JArray(0f, 0f, 0f), true);
                go.transform.localRotation = r.QuaternionJson(n["rotation"] ?? new JArray(0f, 0f, 0f, 1f));
                go.transform.localScale = r.Vec3Json(n["scale"] ?? new JArray(1f, 1f, 1f), false);
            }
            // Pass two attaches children, skipping out-of-range child indices. Any node that no
            // other node names as a child hangs under Root.
            bool[] hasParent = new bool[Nodes.Length];
            for (int i = 0; i < nodes.Count; i++)
            {
                JArray children = nodes[i]["children"] as JArray;
                if (children == null) continue;
                foreach (JToken c in children)
                {
                    int ci = (int)c;
                    if (ci < 0 || ci >= Nodes.Length) continue;
                    // worldPositionStays false keeps the values set in pass one as local values
                    // under the new parent.
                    Nodes[ci].SetParent(Nodes[i], false);
                    hasParent[ci] = true;
                }
            }
            for (int i = 0; i < Nodes.Length; i++)
                if (!hasParent[i]) Nodes[i].SetParent(Root.transform, false);

            // Materials are built once up front, so primitives across all meshes share the same
            // instances by index.
            var materials = MakeMaterials(r);
            var meshes = r.Json["meshes"] as JArray;
            var skins = r.Json["skins"] as JArray;
            var renderers = new List<Renderer>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = (JObject)nodes[i];
                // Each node that references a mesh gets its own Mesh build, even when several
                // nodes reference the same mesh index.
                if (n["mesh"] == null) continue;
                var prims = (JArray)((JObject)meshes[(int)n["mesh"]])["primitives"];
                Mesh mesh = MakeMesh(r, prims);
                ownedMeshes.Add(mesh);

                // The renderer goes on a child named render under the node, so it inherits that
                // node's transform.
                var host = new GameObject("render");
                host.transform.SetParent(Nodes[i], false);
                var mats = new Material[prims.Count];
                for (int p = 0; p < prims.Count; p++)
                {
                    var prim = (JObject)prims[p];
                    // A primitive with no material, or with an index outside the built array,
                    // leaves a null slot at that submesh's position.
                    int mi = prim["material"] != null ? (int)prim["material"] : -1;
                    mats[p] = (mi >= 0 && mi < materials.Length) ? materials[mi] : null;
                }
                Renderer renderer;
                if (n["skin"] != null && skins != null)
                {
                    // Bone order follows the skin's joints array, which is the order the JOINTS_0
                    // indices refer to.
                    var skin = (JObject)skins[(int)n["skin"]];
                    var joints = (JArray)skin["joints"];
                    var bones = new Transform[joints.Count];
                    for (int b = 0; b < joints.Count; b++)
                        bones[b] = Nodes[(int)joints[b]];
                    // Bind poses line up one-to-one with bones. The cast requires the skin to name
                    // an inverseBindMatrices accessor.
                    mesh.bindposes = r.BindPoses((int)skin["inverseBindMatrices"]);
                    var smr = host.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = mesh;
                    smr.bones = bones;
                    // The first joint serves as root bone; an empty joint list leaves it null.
                    smr.rootBone = bones.Length > 0 ? bones[0] : null;
                    smr.updateWhenOffscreen = false;
                    // With off-screen updates off, culling uses these fixed local bounds instead
                    // of bounds that track the animated pose. They form a 1.6-unit cube centred
                    // 0.4 up from the root bone.
                    smr.localBounds = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1.6f, 1.6f, 1.6f));
                    renderer = smr;
                }
                else
                {
                    host.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = host.AddComponent<MeshRenderer>();
                }
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderers.Add(renderer);
            }
            Renderers = renderers.ToArray();
            // Tracks store only node indices and are resolved against Nodes when sampled.
            ReadClips(r);
            Root.SetActive(true);
        }

        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);   // nodes are children, so they die too
            // Materials, textures and meshes are not parented to Root, so each owned list is
            // destroyed separately.
            foreach (Material m in ownedMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Texture2D t in ownedTextures) if (t != null) UnityEngine.Object.Destroy(t);
            foreach (Mesh m in ownedMeshes) if (m != null) UnityEngine.Object.Destroy(m);
        }

        /// <summary>Samples a named clip at a time onto the local node transforms.</summary>
        public void Animate(string name, float time, bool loop)
        {
            GlbClip clip;
            // Unknown names are ignored, leaving the pose as it was.
            if (!Clips.TryGetValue(name, out clip)) return;
            // Looping wraps the time, so Duration 2 and time 5.3 give 1.3. With a near-zero
            // duration or loop off, the time is clamped into [0, Duration] instead.
            float t = loop && clip.Duration > 1e-3f ? time % clip.Duration : Mathf.Clamp(time, 0f, clip.Duration);
            for (int c = 0; c < clip.Channels.Count; c++)
            {
                GlbTrack tr = clip.Channels[c];
                // Channels that target a node outside the array are skipped rather than throwing.
                if (tr.Node < 0 || tr.Node >= Nodes.Length) continue;
                // Keys lo and hi bracket t, and hi equals lo at the last key. For example, Times
                // 0, 0.5, 1 with t 0.7 give lo 1, hi 2, span 0.5 and u 0.4.
                int lo = tr.Locate(t);
                int hi = Mathf.Min(lo + 1, tr.Times.Length - 1);
                float span = tr.Times[hi] - tr.Times[lo];
                // A zero span, as at the last key or with duplicate key times, holds the value at
                // lo.
                float u = span < 1e-5f ? 0f : Mathf.Clamp01((t - tr.Times[lo]) / span);
                // Values are packed Arity floats per key, so key k starts at k * Arity.
                int a0 = lo * tr.Arity, a1 = hi * tr.Arity;
                float[] v = tr.Values;
                if (tr.Path == "translation")
                {
                    // Z is negated to match the mirroring applied to node translations in Build.
                    Nodes[tr.Node].localPosition = new Vector3(
                        Mathf.Lerp(v[a0], v[a1], u), Mathf.Lerp(v[a0 + 1], v[a1 + 1], u),
                        -Mathf.Lerp(v[a0 + 2], v[a1 + 2], u));
                }
                else if (tr.Path == "scale")
                {
                    Nodes[tr.Node].localScale = new Vector3(
                        Mathf.Lerp(v[a0], v[a1], u), Mathf.Lerp(v[a0 + 1], v[a1 + 1], u),
                        Mathf.Lerp(v[a0 + 2], v[a1 + 2], u));
                }
                else if (tr.Path == "rotation")     // glTF xyzw, mirrored the same way as QuaternionJson
                {
                    var q0 = new Quaternion(-v[a0], -v[a0 + 1], v[a0 + 2], v[a0 + 3]);
                    var q1 = new Quaternion(-v[a1], -v[a1 + 1], v[a1 + 2], v[a1 + 3]);
                    Nodes[tr.Node].localRotation = Quaternion.Slerp(q0, q1, u);
                }
            }
        }

        void ReadClips(Reader r)
        {
            var animations = r.Json["animations"] as JArray;
            // A file without animations leaves Clips empty, so Animate and ClipDuration treat
            // every name as unknown.
            if (animations == null) return;
            foreach (JToken jt in animations)
            {
                var a = (JObject)jt;
                var clip = new GlbClip { Name = (string)a["name"] ?? "Unnamed" };
                var samplers = (JArray)a["samplers"];
                foreach (JToken jc in (JArray)a["channels"])
                {
                    var channel = (JObject)jc;
                    var sampler = (JObject)samplers[(int)channel["sampler"]];
                    string path = (string)channel["target"]["path"];
                    // Only translation, scale and rotation are supported; channels for other paths
                    // are dropped.
                    if (path != "translation" && path != "scale" && path != "rotation") continue;
                    float[] times = r.Floats((int)sampler["input"]);
                    // A track with no keys is dropped, since sampling always indexes its first
                    // key.
                    if (times.Length == 0) continue;
                    var track = new GlbTrack
                    {
                        Node = (int)channel["target"]["node"],
                        Path = path,
                        Times = times,
                        Values = r.Floats((int)sampler["output"]),
                        Arity = path == "rotation" ? 4 : 3,
                    };
                    // A cubic-spline sampler holds an in-tangent, a value and an out-tangent per
                    // key; only the values are kept, so key k starts at k * Arity here too.
                    if ((string)sampler["interpolation"] == "CUBICSPLINE")
                        track.Values = track.Values.Where((f, i) => i / track.Arity % 3 == 1).ToArray();
                    // A track whose output holds fewer than Arity values per key is dropped, so
                    // sampling never reads past the end of Values.
                    if (track.Values.Length < track.Times.Length * track.Arity) continue;
                    // Duration is the latest final key over all kept channels. Shorter channels
                    // therefore hold their last value until the clip ends.
                    clip.Duration = Mathf.Max(clip.Duration, times[times.Length - 1]);
                    clip.Channels.Add(track);
                }
                // Clips are keyed by name, so a later clip with the same name, including several
                // unnamed ones, replaces the earlier one.
                Clips[clip.Name] = clip;
            }
        }

        Material[] MakeMaterials(Reader r)
        {
            var materials = r.Json["materials"] as JArray;
            // Returns an empty array when the file has no materials, so every primitive's lookup
            // in Build falls back to null.
            var built = new Material[materials == null ? 0 : materials.Count];
            var textures = r.Json["textures"] as JArray;
            var images = r.Json["images"] as JArray;
            // Textures are shared by image source index, so materials that use the same image get
            // one Texture2D.
            var tex2d = new Dictionary<int, Texture2D>();
            for (int i = 0; i < built.Length; i++)
            {
                var m = (JObject)materials[i];
                JObject pbr = m["pbrMetallicRoughness"] as JObject;
                JArray bc = pbr?["baseColorFactor"] as JArray;
                // Missing factors default to a white base colour, roughness 1, metallic 0 and
                // black emission.
                Color color = bc == null ? Color.white
                    : new Color((float)bc[0], (float)bc[1], (float)bc[2], (float)bc[3]);
                float rough = pbr?["roughnessFactor"] != null ? (float)pbr["roughnessFactor"] : 1f;
                float metal = pbr?["metallicFactor"] != null ? (float)pbr["metallicFactor"] : 0f;
                JArray em = m["emissiveFactor"] as JArray;
                Color emission = em == null ? Color.black : new Color((float)em[0], (float)em[1], (float)em[2], 1f);
                Texture2D albedo = null;
                JToken ti = pbr?["baseColorTexture"]?["index"];
                // Only the base colour texture is loaded, and only when the texture, image and
                // index entries all exist.
                if (ti != null && textures != null && images != null)
                {
                    int src = (int)textures[(int)ti]["source"];
                    if (!tex2d.TryGetValue(src, out albedo))
                    {
                        var img = (JObject)images[src];
                        // Only images embedded in a buffer view are decoded; an image given by URI
                        // leaves albedo null.
                        if (img["bufferView"] != null)
                        {
                            byte[] png = r.BufferViewBytes((int)img["bufferView"]);
                            // LoadImage replaces the size and contents with the decoded image.
                            // Passing true marks the texture no longer readable after upload.
                            albedo = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if (!albedo.LoadImage(png, true))
                            {
                                // A failed decode is destroyed and not cached, so a later material
                                // using the same image tries again.
                                UnityEngine.Object.Destroy(albedo);
                                albedo = null;
                            }
                            else
                            {
                                albedo.wrapMode = TextureWrapMode.Clamp;
                                albedo.filterMode = FilterMode.Bilinear;
                                albedo.anisoLevel = 4;
                                tex2d[src] = albedo;
                                ownedTextures.Add(albedo);
                            }
                        }
                    }
                }
                // Roughness is inverted into the smoothness argument, so roughness 0.3 passes 0.7.
                // A null result is kept in the array but not tracked for Dispose.
                Material made = PetMaterials.Make((string)m["name"] ?? "pet_mat_" + i,
                    color, albedo, 1f - rough, metal, emission);
                if (made != null) ownedMaterials.Add(made);
                built[i] = made;
            }
            return built;
        }

        static Mesh MakeMesh(Reader r, JArray prims)
        {
            // All vertex attributes come from the first primitive. Later primitives only add their
            // index lists as submeshes, so they must index these same vertex arrays.
            var attr = (JObject)((JObject)prims[0])["attributes"];
            int vertexCount = ((JObject)((JArray)r.Json["accessors"])[(int)attr["POSITION"]])["count"].Value<int>();
            var mesh = new Mesh { name = "CozyPet_Mesh" };
            // 16-bit indices can address only 65536 vertices, so larger meshes switch to 32-bit
            // indices before any triangles are set.
            if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            int subMeshCount = prims.Count;
            mesh.vertices = r.Vectors3((int)attr["POSITION"], true);
            // Normals get the same Z mirror as positions.
            if (attr["NORMAL"] != null) mesh.normals = r.Vectors3((int)attr["NORMAL"], true);
            if (attr["TEXCOORD_0"] != null) mesh.uv = r.Vectors2((int)attr["TEXCOORD_0"]);
            if (attr["JOINTS_0"] != null && attr["WEIGHTS_0"] != null)
            {
                // Joint indices and weights are read as floats whatever their stored type, and the
                // joints are cast back to int below.
                float[] joints = r.Floats((int)attr["JOINTS_0"]);
                float[] weights = r.Floats((int)attr["WEIGHTS_0"]);
                var bw = new BoneWeight[vertexCount];
                // Each vertex takes four values. For example, weights 0.5, 0.3, 0.1 and 0 sum to
                // 0.9 and become about 0.556, 0.333, 0.111 and 0.
                for (int v = 0; v < vertexCount; v++)
                {
                    // Normalise the four weights; an all-zero row is left as is.
                    int i = v * 4;
                    float total = weights[i] + weights[i + 1] + weights[i + 2] + weights[i + 3];
                    if (total < 1e-6f) total = 1f;
                    // Bone indices refer to positions in the skin's joints array, matching the
                    // bones array Build assigns.
                    bw[v].boneIndex0 = (int)joints[i];
                    bw[v].boneIndex1 = (int)joints[i + 1];
                    bw[v].boneIndex2 = (int)joints[i + 2];
                    bw[v].boneIndex3 = (int)joints[i + 3];
                    bw[v].weight0 = weights[i] / total;
                    bw[v].weight1 = weights[i + 1] / total;
                    bw[v].weight2 = weights[i + 2] / total;
                    bw[v].weight3 = weights[i + 3] / total;
                }
                mesh.boneWeights = bw;
            }
            // subMeshCount must be set before SetTriangles addresses submesh p.
            mesh.subMeshCount = subMeshCount;
            for (int p = 0; p < subMeshCount; p++)
            {
                int[] tris = r.Indices((int)((JObject)prims[p])["indices"]);
                // Z is mirrored on intake, so swap winding to keep the front faces.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // Swapping the second and third index turns (a, b, c) into (a, c, b).
                    int tmp = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = tmp;
                }
                // Per-submesh bounds are skipped here because RecalculateBounds runs once at the
                // end.
                mesh.SetTriangles(tris, p, false);
            }
            // Normals are recalculated only after the triangles exist, since they are derived from
            // them.
            if (attr["NORMAL"] == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------------------------------------------------------------
        internal class Reader
        {
            /// <summary>
            /// The parsed JSON, which GlbScene also reads for its node, mesh, skin and animation
            /// tables.
            /// </summary>
            public readonly JObject Json;
            readonly byte[] _bytes;
            /// <summary>
            /// Absolute offset in _bytes where the binary chunk's data begins; every buffer view
            /// offset is added to it.
            /// </summary>
            readonly int _binaryStart;

            public Reader(JObject json, byte[] b, int bin)
            {
                Json = json;
                _bytes = b;
                _binaryStart = bin;
            }

            public float[] FloatJson(JToken arr)
            {
                // A null token yields an empty array, so callers must pass a default token before
                // indexing fixed positions.
                if (arr == null) return new float[0];
                var jarr = (JArray)arr;
                var outv = new float[jarr.Count];
                for (int i = 0; i < outv.Length; i++) outv[i] = (float)jarr[i];
                return outv;
            }

            public Vector3 Vec3Json(JToken t, bool flipZ)
            {
                // flipZ selects the Z mirror for positions; scale values pass through unchanged.
                float[] v = FloatJson(t);
                return new Vector3(v[0], v[1], flipZ ? -v[2] : v[2]);
            }

            public Quaternion QuaternionJson(JToken t)
            {
                float[] q = FloatJson(t);
                // Mirroring Z negates the x and y components and keeps z and w, so glTF (0.1, 0.2,
                // 0.3, 0.9) becomes (-0.1, -0.2, 0.3, 0.9).
                return new Quaternion(-q[0], -q[1], q[2], q[3]);
            }

            public byte[] BufferViewBytes(int idx)
            {
                var view = (JObject)((JArray)Json["bufferViews"])[idx];
                // byteOffset defaults to 0 when absent, and the view's bytes are returned as a new
                // array.
                int start = _binaryStart + ((int?)view["byteOffset"] ?? 0);
                int len = (int)view["byteLength"];
                var outv = new byte[len];
                Buffer.BlockCopy(_bytes, start, outv, 0, len);
                return outv;
            }

            void Accessor(int idx, out int start, out int stride, out int len, out int component, out int count, out int n)
            {
                var acc = (JObject)((JArray)Json["accessors"])[idx];
                var view = (JObject)((JArray)Json["bufferViews"])[(int)acc["bufferView"]];
                component = (int)acc["componentType"];
                count = (int)acc["count"];
                string type = (string)acc["type"];
                // Components per element are SCALAR 1, VEC2 2, VEC3 3, VEC4 4 and MAT4 16; any
                // other type counts as 1.
                n = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : type == "VEC4" ? 4 : type == "MAT4" ? 16 : 1;
                // Component size is 4 bytes for 5126 and 5125, 2 for 5123 and 5122, and 1
                // otherwise.
                int size = component == 5126 || component == 5125 ? 4 : component == 5123 || component == 5122 ? 2 : 1;
                // Without byteStride the elements are packed, so a VEC3 of 4-byte components gives
                // stride 12.
                stride = (int?)view["byteStride"] ?? (n * size);
                len = count * n;
                // Offsets stack: binary chunk start, then the view's offset, then the accessor's
                // offset within the view.
                start = _binaryStart + ((int?)view["byteOffset"] ?? 0) + ((int?)acc["byteOffset"] ?? 0);
            }

            public float[] Floats(int idx)
            {
                Accessor(idx, out int start, out int stride, out int len, out int comp, out int count, out int n);
                var outv = new float[len];
                for (int c = 0; c < count; c++)
                    for (int k = 0; k < n; k++)
                    {
                        // Element c starts at c * stride and component k follows at k times the
                        // component size, which also reads interleaved views correctly.
                        int p = start + c * stride + k * (comp == 5126 || comp == 5125 ? 4 : comp == 5123 || comp == 5122 ? 2 : 1);
                        // Integer types become their raw numeric value, 5121 reads a single byte,
                        // and any other type yields 0.
                        outv[c * n + k] = comp == 5126 ? BitConverter.ToSingle(_bytes, p)
                            : comp == 5125 ? (float)BitConverter.ToUInt32(_bytes, p)
                            : comp == 5123 ? BitConverter.ToUInt16(_bytes, p)
                            : comp == 5122 ? BitConverter.ToInt16(_bytes, p)
                            : comp == 5121 ? _bytes[p] : 0;
                    }
                return outv;
            }

            public int[] Indices(int idx)
            {
                // Index accessors are read through Floats and truncated back to int.
                float[] f = Floats(idx);
                var outv = new int[f.Length];
                for (int i = 0; i < f.Length; i++) outv[i] = (int)f[i];
                return outv;
            }

            public Vector3[] Vectors3(int idx, bool flipZ)
            {
                float[] f = Floats(idx);
                var outv = new Vector3[f.Length / 3];
                for (int i = 0; i < outv.Length; i++)
                    outv[i] = new Vector3(f[i * 3], f[i * 3 + 1], flipZ ? -f[i * 3 + 2] : f[i * 3 + 2]);
                return outv;
            }

            public Vector2[] Vectors2(int idx)
            {
                float[] f = Floats(idx);
                var outv = new Vector2[f.Length / 2];
                // V is flipped because glTF puts the texture origin at the top-left and Unity at
                // the bottom-left.
                for (int i = 0; i < outv.Length; i++) outv[i] = new Vector2(f[i * 2], 1f - f[i * 2 + 1]);
                return outv;
            }

            /// <summary>Unity bind pose = mirror M * inverseBindMatrix * M,
            /// i.e. the glTF matrix transposed with Z flipped (M is its own
            /// inverse, so this also serves as the skinner's bind matrix).</summary>
            public Matrix4x4[] BindPoses(int idx)
            {
                // Each matrix takes 16 floats stored column by column. So flat index row * 4 +
                // col, where row walks the stored columns, lands in m[col, row].
                float[] f = Floats(idx);
                var outv = new Matrix4x4[f.Length / 16];
                for (int i = 0; i < outv.Length; i++)
                {
                    var m = Matrix4x4.identity;
                    for (int row = 0; row < 4; row++)
                        for (int col = 0; col < 4; col++)
                        {
                            // Entries in matrix row 2 or column 2 are negated, except [2,2] where
                            // the two signs cancel; this applies the Z mirror on both sides.
                            float s = (col == 2 ? -1f : 1f) * (row == 2 ? -1f : 1f);
                            m[col, row] = f[i * 16 + row * 4 + col] * s;
                        }
                    outv[i] = m;
                }
                return outv;
            }
        }
    }

    /// <summary>
    /// One animation, holding its channels and the latest key time among them.
    /// </summary>
    internal sealed class GlbClip
    {
        public string Name;
        public float Duration;
        public readonly List<GlbTrack> Channels = new List<GlbTrack>();
    }

    /// <summary>
    /// One sampled property of one node: Times holds the key times and Values holds Arity floats
    /// per key.
    /// </summary>
    internal sealed class GlbTrack
    {
        public int Node;
        public string Path;
        public float[] Times;
        public float[] Values;
        public int Arity;

        /// <summary>Index of the last key at or before t.</summary>
        public int Locate(float t)
        {
            // Binary search for the last key time not after t. A t before the first key returns 0,
            // and among equal times the last one is returned.
            int lo = 0, hi = Times.Length - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the loop advancing when lo is set to mid.
                int mid = (lo + hi + 1) / 2;
                if (Times[mid] <= t) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }
    }
}
