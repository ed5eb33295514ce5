// Stand-in for UniVRM10's loader (Vrm10, Vrm10Instance, ControlRigGenerationOption), written for this project.
// Reads the GLB's JSON and binary chunks into an avatar: the node tree, the humanoid bones on an Animator,
// and a SkinnedMeshRenderer per mesh node. glTF is right-handed: VRM 1.0 flips X, VRM 0.x flips Z, as UniVRM does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        None,
        Generate,
    }

    // Sits on the root of a loaded VRM avatar.
    public class Vrm10Instance : MonoBehaviour
    {
    }

    public static class Vrm10
    {
        const string MToonShader = "VRM10/Universal Render Pipeline/MToon10", LitShader = "Universal Render Pipeline/Lit";

        /// <summary>
        /// controlRigGenerationOption is accepted but ignored by both loaders. No control rig is
        /// built, whereas UniVRM builds one for Generate.
        /// </summary>
        public static Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = false,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true) =>
            Load(() => File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), canLoadVrm0X, showMeshes);

        public static Task<Vrm10Instance> LoadBytesAsync(byte[] bytes, bool canLoadVrm0X = false,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true) =>
            Load(() => bytes, null, canLoadVrm0X, showMeshes);

        // The file is read and parsed off the main thread; the objects are built on it.
        static async Task<Vrm10Instance> Load(Func<byte[]> read, string name, bool canLoadVrm0X, bool showMeshes)
        {
            var (json, bin) = await Task.Run(() => ParseGlb(read()));
            var done = new TaskCompletionSource<Vrm10Instance>(TaskCreationOptions.RunContinuationsAsynchronously);
            EngineHost.RunOnMainThread(() =>
            {
                try
                {
                    using (json)
                    {
                        done.SetResult(Build(json.RootElement, bin, name, canLoadVrm0X, showMeshes));
                    }
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return await done.Task;
        }

        // GLB: 12-byte header ("glTF", version 2, length), then chunks (length, type, data): JSON first, BIN after.
        static (JsonDocument, byte[]) ParseGlb(byte[] glb)
        {
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 16) != 0x4E4F534A)
            {
                throw new FormatException("not a GLB file");
            }
            int jsonLength = BitConverter.ToInt32(glb, 12), binAt = 20 + jsonLength;
            JsonDocument json = JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, jsonLength));
            byte[] bin = Array.Empty<byte>();
            if (binAt + 8 <= glb.Length && BitConverter.ToUInt32(glb, binAt + 4) == 0x004E4942)
            {
                bin = new byte[BitConverter.ToInt32(glb, binAt)];
                Buffer.BlockCopy(glb, binAt + 8, bin, 0, bin.Length);
            }
            return (json, bin);
        }

        static JsonElement Get(JsonElement e, string key) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v) ? v : default;

        static string Str(JsonElement e, string key) => Get(e, key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

        static int Int(JsonElement e, string key, int fallback) => Get(e, key) is { ValueKind: JsonValueKind.Number } v ? v.GetInt32() : fallback;

        static IEnumerable<JsonElement> Items(JsonElement e) =>
            e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Array.Empty<JsonElement>();

        // Not a VRM (or a VRM 0.x the caller doesn't accept): no avatar.
        static Vrm10Instance Build(JsonElement gltf, byte[] bin, string name, bool canLoadVrm0X, bool showMeshes)
        {
            JsonElement vrm = Get(Get(gltf, "extensions"), "VRMC_vrm"), vrm0 = default;
            if (vrm.ValueKind == JsonValueKind.Undefined)
            {
                vrm = vrm0 = Get(Get(gltf, "extensions"), "VRM");
                if (vrm0.ValueKind == JsonValueKind.Undefined || !canLoadVrm0X)
                {
                    return null;
                }
            }
            bool v0 = vrm0.ValueKind != JsonValueKind.Undefined;
            // Mirror of the axis glTF and Unity disagree on.
            Vector3 s = v0 ? new Vector3(1f, 1f, -1f) : new Vector3(-1f, 1f, 1f);

            var root = new GameObject(name ?? Str(Get(vrm, "meta"), v0 ? "title" : "name") ?? "VRM");
            var nodes = new List<Transform>();
            foreach (JsonElement node in Items(Get(gltf, "nodes")))
            {
                Transform t = new GameObject(Str(node, "name") ?? "node" + nodes.Count).transform;
                if (Get(node, "translation") is { ValueKind: JsonValueKind.Array } p)
                {
                    t.localPosition = Vector3.Scale(s, new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle()));
                }
                if (Get(node, "rotation") is { ValueKind: JsonValueKind.Array } r)
                {
                    t.localRotation = new Quaternion(-s.x * r[0].GetSingle(), -r[1].GetSingle(), -s.z * r[2].GetSingle(), r[3].GetSingle());
                }
                if (Get(node, "scale") is { ValueKind: JsonValueKind.Array } sc)
                {
                    t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());
                }
                nodes.Add(t);
            }
            int i = 0;
            foreach (JsonElement node in Items(Get(gltf, "nodes")))
            {
                foreach (JsonElement child in Items(Get(node, "children")))
                {
                    nodes[child.GetInt32()].SetParent(nodes[i], false);
                }
                i++;
            }
            foreach (Transform t in nodes)
            {
                if (t.parent is null)
                {
                    t.SetParent(root.transform, false);
                }
            }

            // No humanoid Avatar is made from the bones, as UniVRM does for the Animator. The bone
            // transforms are only handed to the Animator one by one.
            var animator = root.AddComponent<Animator>();
            // VRM 1.0: {"hips": {"node": 2}, ...}, counting thumb bones from the metacarpal (Unity from the proximal);
            // VRM 0.x: [{"bone": "hips", "node": 2}, ...].
            JsonElement bones = Get(Get(vrm, "humanoid"), "humanBones");
            if (bones.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty bone in bones.EnumerateObject())
                {
                    string unity = bone.Name.Replace("ThumbProximal", "ThumbIntermediate").Replace("ThumbMetacarpal", "ThumbProximal");
                    SetBone(animator, unity, nodes, Int(bone.Value, "node", -1));
                }
            }
            foreach (JsonElement bone in Items(bones))
            {
                SetBone(animator, Str(bone, "bone"), nodes, Int(bone, "node", -1));
            }

            i = 0;
            foreach (JsonElement node in Items(Get(gltf, "nodes")))
            {
                if (Int(node, "mesh", -1) is int meshIndex and >= 0)
                {
                    AddRenderer(gltf, bin, vrm0, s, nodes[i].gameObject, meshIndex, showMeshes);
                }
                i++;
            }
            // The returned Vrm10Instance carries none of UniVRM's data, such as meta, runtime,
            // expressions, look-at or spring bones, and none of these are read from the file.
            return root.AddComponent<Vrm10Instance>();
        }

        static void SetBone(Animator animator, string vrmBone, List<Transform> nodes, int node)
        {
            if (node >= 0 && Enum.TryParse(vrmBone, true, out HumanBodyBones bone) && bone != HumanBodyBones.LastBone)
            {
                animator.SetBoneTransform(bone, nodes[node]);
            }
        }

        // One Mesh holding every primitive, and a Material for each primitive.
        static void AddRenderer(JsonElement gltf, byte[] bin, JsonElement vrm0, Vector3 s, GameObject go, int meshIndex, bool showMeshes)
        {
            // Only positions and indices are read. Normals, UVs, bone weights, bind poses and
            // morph targets, which UniVRM imports, are skipped, so the renderer gets no bones and
            // the mesh no blend shapes.
            JsonElement gltfMesh = Get(gltf, "meshes")[meshIndex];
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var materials = new List<Material>();
            foreach (JsonElement prim in Items(Get(gltfMesh, "primitives")))
            {
                int first = vertices.Count;
                float[] pos = ReadAccessor(gltf, bin, Int(Get(prim, "attributes"), "POSITION", -1));
                for (int v = 0; v < pos.Length; v += 3)
                {
                    vertices.Add(Vector3.Scale(s, new Vector3(pos[v], pos[v + 1], pos[v + 2])));
                }
                int indices = Int(prim, "indices", -1);
                float[] idx = indices >= 0 ? ReadAccessor(gltf, bin, indices) : null;
                int count = idx?.Length ?? pos.Length / 3;
                // The mirror turns the winding over: each triangle's last two corners swap.
                for (int t = 0; t + 2 < count; t += 3)
                {
                    foreach (int k in new[] { t, t + 2, t + 1 })
                    {
                        triangles.Add(first + (idx == null ? k : (int)idx[k]));
                    }
                }
                materials.Add(MakeMaterial(gltf, vrm0, Int(prim, "material", -1)));
            }
            var mesh = new Mesh { name = Str(gltfMesh, "name") ?? go.name, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.materials = materials.ToArray();
            renderer.enabled = showMeshes;
        }

        static Material MakeMaterial(JsonElement gltf, JsonElement vrm0, int index)
        {
            if (index < 0)
            {
                return new Material(Shader.Find(LitShader)) { name = "default" };
            }
            JsonElement m = Get(gltf, "materials")[index];
            string name = Str(m, "name") ?? "material" + index;
            bool mtoon = Get(Get(m, "extensions"), "VRMC_materials_mtoon").ValueKind != JsonValueKind.Undefined;
            foreach (JsonElement prop in Items(Get(vrm0, "materialProperties")))
            {
                mtoon |= Str(prop, "name") == name && Str(prop, "shader") == "VRM/MToon";
            }
            // Only the shader and name are set. Unlike UniVRM, no colours, textures or MToon
            // parameters are copied from the file.
            return new Material(Shader.Find(mtoon ? MToonShader : LitShader)) { name = name };
        }

        // An accessor's elements as floats, component after component (buffer 0 is the GLB's BIN chunk).
        static float[] ReadAccessor(JsonElement gltf, byte[] bin, int index)
        {
            // Sparse accessors, the normalized flag and matrix types are not handled, though
            // UniVRM's glTF reader handles them. Any type other than SCALAR, VEC2 or VEC3 is read
            // as four components.
            JsonElement acc = Get(gltf, "accessors")[index];
            JsonElement view = Get(gltf, "bufferViews")[Int(acc, "bufferView", 0)];
            int type = Int(acc, "componentType", 5126), count = Int(acc, "count", 0);
            int size = type == 5126 || type == 5125 ? 4 : type == 5123 || type == 5122 ? 2 : 1;
            int width = Str(acc, "type") switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, _ => 4 };
            int stride = Int(view, "byteStride", size * width), start = Int(view, "byteOffset", 0) + Int(acc, "byteOffset", 0);
            var values = new float[count * width];
            for (int e = 0; e < count; e++)
            {
                for (int c = 0; c < width; c++)
                {
                    int at = start + e * stride + c * size;
                    values[e * width + c] = type switch
                    {
                        5126 => BitConverter.ToSingle(bin, at),
                        5125 => BitConverter.ToUInt32(bin, at),
                        5123 => BitConverter.ToUInt16(bin, at),
                        5122 => BitConverter.ToInt16(bin, at),
                        5121 => bin[at],
                        _ => (sbyte)bin[at],
                    };
                }
            }
            return values;
        }
    }
}
