/*
 * Pulls an avatar's name out of a VRM file by reading only the GLB header and JSON chunk, without
 * loading the model. Both overloads parse that chunk into small serializable structs that mirror
 * extensions.VRMC_vrm.meta.name, and JsonUtility skips every other field. They differ only in what
 * they return on failure.
 */
using System;
using System.IO;
using UnityEngine;

public static class VrmMetaReader
{
    /// <summary>
    /// Each struct holds one step of the path to the name; the ?? below turns a null name into an
    /// empty string.
    /// </summary>
    [Serializable] private struct Extensions { public VRMC_vrm VRMC_vrm; }
    [Serializable] private struct VRMC_vrm { public Meta      meta;     }
    [Serializable] private struct Meta       { public string  name;     }
    [Serializable] private struct VrmJson    { public Extensions extensions; }

    public static string GetVrmName(string vrmFilePath)
    {
        // Missing files give an empty string, while non-GLB data or any exception falls back to
        // the file name without extension, so "avatars/hero.vrm" gives "hero".
        if (!File.Exists(vrmFilePath))
        {
            return string.Empty;
        }

        try
        {
            using (var fs = new FileStream(vrmFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                uint magic = br.ReadUInt32();
                br.ReadUInt32();        // ver
                br.ReadUInt32();        // len
                // The 12-byte header is magic, version and total length, and only the magic is
                // checked; input shorter than that throws EndOfStreamException, which the catch
                // turns into the fallback.
                if (magic != 0x46546C67)
                    return Path.GetFileNameWithoutExtension(vrmFilePath);

                // The first chunk header follows: its byte length, then a type that must mark
                // JSON.
                uint jsonLen = br.ReadUInt32();
                uint jsonType = br.ReadUInt32();
                if (jsonType != 0x4E4F534A)
                    return Path.GetFileNameWithoutExtension(vrmFilePath);

                // A length above int.MaxValue turns negative in the cast and makes ReadBytes
                // throw, which is caught.
                byte[] jsonData = br.ReadBytes((int)jsonLen);
                VrmJson vrmJson = JsonUtility.FromJson<VrmJson>(System.Text.Encoding.UTF8.GetString(jsonData));
                Debug.Log("CharName:[" + vrmJson.extensions.VRMC_vrm.meta.name + "]");
                return vrmJson.extensions.VRMC_vrm.meta.name ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("高速パースに失敗しました: " + ex.Message);
            return Path.GetFileNameWithoutExtension(vrmFilePath);
        }
    }

    //----------------------------------------------------------------------
    public static string GetVrmName(byte[] vrmData)
    {
        // Every failure here returns an empty string, since there is no file name to fall back on.
        if (vrmData == null || vrmData.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            using (var ms = new MemoryStream(vrmData))
            using (var br = new BinaryReader(ms))
            {
                // GLB ヘッダー: magic(4), version(4), length(4)
                uint magic = br.ReadUInt32();
                br.ReadUInt32(); // version
                br.ReadUInt32(); // total length

                // magic が "glTF" (0x46546C67) でない場合は VRM ではない
                if (magic != 0x46546C67)
                {
                    return string.Empty;
                }

                // JSON チャンク: length(4), type(4), data
                uint jsonLen  = br.ReadUInt32();
                uint jsonType = br.ReadUInt32();
                if (jsonType != 0x4E4F534A)
                {
                    return string.Empty;
                }

                byte[] jsonData = br.ReadBytes((int)jsonLen);
                string jsonText = System.Text.Encoding.UTF8.GetString(jsonData);
                VrmJson vrmJson = JsonUtility.FromJson<VrmJson>(jsonText);
                string name = vrmJson.extensions.VRMC_vrm.meta.name;
                Debug.Log("CharName:[" + name + "]");
                return name ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("高速パースに失敗しました: " + ex.Message);
            return string.Empty;
        }
    }
}
