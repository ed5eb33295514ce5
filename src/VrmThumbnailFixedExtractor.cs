/*
 * Extracts the thumbnail image embedded in a VRM 1.0 or VRM 0.x GLB and decodes it into a
 * Texture2D, and saves or loads textures as PNG files. Extraction walks the GLB layout: the
 * header, then the JSON chunk parsed into minimal classes, then the thumbnail index from
 * VRMC_vrm.meta.thumbnailImage or else VRM.meta.texture. That index leads through
 * images[index].bufferView to an offset and length inside the binary chunk that follows. The
 * byte-array overload bounds-checks that range itself. Each returned texture is newly created, and
 * the caller must destroy it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class VrmThumbnailFixedExtractor
{
	//---------------------------------------------------------------------
	// ミニ glTF + VRM1 対応
	[Serializable]
	class GltfMin
	{
		public ExtensionsMin extensions;
		public List<ImageMin> images;
		public List<BufferViewMin> bufferViews;
	}

	[Serializable]
	class ExtensionsMin
	{
		public VRM1Min VRMC_vrm;            // VRM1
		public VRM0Min VRM;                 // 古い VRM0
	}
	//---------------------------------------------------------------------
	[Serializable]
	class VRM1Min
	{
		public MetaMin meta;
	}

	//---------------------------------------------------------------------
	[Serializable]
	class VRM0Min
	{
		public MetaMin meta;
	}

	//---------------------------------------------------------------------
	[Serializable]
	class MetaMin
	{
		/// <summary>
		/// The -1 initializers stand for an index the JSON omits, which the range checks in
		/// ExtractThumbnail reject.
		/// </summary>
		public int thumbnailImage = -1;     // VRM1
		public int texture = -1;            // VRM0
	}

	//---------------------------------------------------------------------
	[Serializable]
	class ImageMin
	{
		public string mimeType;
		public int bufferView = -1;
	}

	//---------------------------------------------------------------------
	[Serializable]
	class BufferViewMin
	{
		/// <summary>
		/// Offsets are relative to the start of the binary chunk's data; a missing byteOffset stays
		/// 0.
		/// </summary>
		public int byteOffset;      // 0   必須フィールドに
		public int byteLength;      // 0   必須フィールドに
		public int buffer = -1;     // なければ -1
	}

	//---------------------------------------------------------------------
	// VRM / GLB から JPEG サムネイルを取り出して Texture2D で返す
	//---------------------------------------------------------------------
	public static Texture2D ExtractThumbnail(string vrmFilePath)
	{
		if (!File.Exists(vrmFilePath))
		{
			return null;
		}

		try
		{
			using (var fs = File.OpenRead(vrmFilePath))
			using (var br = new BinaryReader(fs))
			{
				// --- GLB ヘッダー ---
				uint magic = br.ReadUInt32();
				if (magic != 0x46546C67)
				{
					return null;
				}
				br.ReadUInt32();        // version
				br.ReadUInt32();        // total length

				// --- JSON チャンク ---
				uint jsonLen = br.ReadUInt32();
				uint jsonType = br.ReadUInt32();
				if (jsonType != 0x4E4F534A)
				{
					return null;
				}

				// GLB pads the JSON chunk to a multiple of four bytes and counts the padding in
				// its length, so reading jsonLen bytes leaves the stream at the next chunk header.
				byte[] jsonData = br.ReadBytes((int)jsonLen);
				GltfMin gltf = JsonUtility.FromJson<GltfMin>(System.Text.Encoding.UTF8.GetString(jsonData));
				if (null == gltf || null == gltf.images || null == gltf.bufferViews)
				{
					return null;
				}
				// --- thumbnailImage / texture の取得 ---
				int thumbnailIdx = -1;
				// VRM 1.0 metadata wins when present, and the VRM 0.x index is used only
				// otherwise; with neither, the index stays -1.
				if (null != gltf.extensions?.VRMC_vrm?.meta)
				{
					thumbnailIdx = gltf.extensions.VRMC_vrm.meta.thumbnailImage;
				}
				else if (null != gltf.extensions?.VRM?.meta)
				{
					thumbnailIdx = gltf.extensions.VRM.meta.texture;
				}
				// For example, thumbnailImage 3 with three images fails this check and returns
				// null.
				if (thumbnailIdx < 0 || thumbnailIdx >= gltf.images.Count)
				{
					return null;
				}

				ImageMin imgInfo = gltf.images[thumbnailIdx];
				if (imgInfo.bufferView < 0 || imgInfo.bufferView >= gltf.bufferViews.Count)
				{
					return null;
				}

				BufferViewMin bv = gltf.bufferViews[imgInfo.bufferView];

				// --- BIN チャンクへ移動 ---
				br.ReadUInt32();        // binLen
				// Treats the chunk right after JSON as the binary chunk; its length is read but
				// not used.
				uint binType = br.ReadUInt32();
				if (binType != 0x004E4942) // "BIN\0"
				{
					return null;
				}

				long binStart = fs.Position;
				// Here a negative byteLength makes ReadBytes throw, and the catch handles it,
				// while a range past the end returns fewer bytes for LoadImage to try.
				fs.Position = binStart + bv.byteOffset;
				byte[] imageBytes = br.ReadBytes(bv.byteLength);

				// --- Texture2D に展開 ---
				Texture2D tex = new Texture2D(2, 2);
				// LoadImage resizes the 2x2 placeholder to the image size; on failure the texture
				// is destroyed and null is returned.
				if (tex.LoadImage(imageBytes))
				{
					return tex;
				}
				else
				{
					UnityEngine.Object.Destroy(tex);
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogError("VRMサムネイルの直接抽出に失敗しました: " + e.Message);
		}

		return null;
	}
	//---------------------------------------------------------------------
	// VRM / GLB の byte[] からサムネイル（ JPEG ）を取り出して Texture2D で返す
	//---------------------------------------------------------------------
	public static Texture2D ExtractThumbnail(byte[] vrmData)
	{
		if (null == vrmData || vrmData.Length == 0)
		{
			return null;
		}

		try
		{
			using (var ms = new MemoryStream(vrmData))
			using (var br = new BinaryReader(ms))
			{
				// --- GLB ヘッダー ---
				uint magic = br.ReadUInt32();
				if (magic != 0x46546C67)              // "glTF"
				{
					return null;
				}
				br.ReadUInt32();                        // version
				br.ReadUInt32();                        // total length

				// --- JSON チャンク ---
				uint jsonLen = br.ReadUInt32();
				uint jsonType = br.ReadUInt32();
				if (jsonType != 0x4E4F534A)              // "JSON"
				{
					return null;
				}

				byte[] jsonData = br.ReadBytes((int)jsonLen);
				var json = System.Text.Encoding.UTF8.GetString(jsonData);
				GltfMin gltf = JsonUtility.FromJson<GltfMin>(json);
				if (null == gltf || null == gltf.images || null == gltf.bufferViews)
				{
					return null;
				}
				// --- thumbnailImage / texture の取得 ---
				ExtensionsMin baseEx = gltf.extensions;
				int thumbnailIdx = -1;
				if (null != baseEx?.VRMC_vrm?.meta)
				{
					thumbnailIdx = baseEx.VRMC_vrm.meta.thumbnailImage;
				}
				else if (null != baseEx?.VRM?.meta)
				{
					thumbnailIdx = baseEx.VRM.meta.texture;
				}
				if (thumbnailIdx < 0 || thumbnailIdx >= gltf.images.Count)
				{
					return null;
				}

				ImageMin imgInfo = gltf.images[thumbnailIdx];
				if (imgInfo.bufferView < 0 || imgInfo.bufferView >= gltf.bufferViews.Count)
				{
					return null;
				}

				BufferViewMin bv = gltf.bufferViews[imgInfo.bufferView];

				// --- BIN チャンクへ移動 ---
				br.ReadUInt32();                        // binLen
				uint binType = br.ReadUInt32();
				if (binType != 0x004E4942)              // "BIN\0"
				{
					return null;
				}

				long binStart = ms.Position;
				// Example: binStart 1000, byteOffset 200 and byteLength 5000 need 6200 bytes, so a
				// 5800-byte array returns null.
				if (bv.byteOffset < 0 || bv.byteLength <= 0)
				{
					return null;
				}
				if (binStart + bv.byteOffset + bv.byteLength > ms.Length)
				{
					return null;
				}

				ms.Position = binStart + bv.byteOffset;
				byte[] imageBytes = br.ReadBytes(bv.byteLength);
				// A short read means a truncated image, so it is rejected rather than decoded.
				if (imageBytes.Length != bv.byteLength)
				{
					return null;
				}

				// --- Texture2D に展開 ---
				var tex = new Texture2D(2, 2);
				if (tex.LoadImage(imageBytes))
				{
					return tex;
				}
				else
				{
					UnityEngine.Object.Destroy(tex);
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogError("VRMサムネイルの直接抽出に失敗しました: " + e.Message);
		}

		return null;
	}

	//---------------------------------------------------------------------
	// Texture2D を PNG ファイルとして保存するメソッド
	//---------------------------------------------------------------------
	public static void SaveTextureAsPng(Texture2D texture, string filePath)
	{
		// A null texture throws, unlike extraction, which returns null for bad input.
		if (null == texture)
		{
			throw new ArgumentNullException(nameof(texture));
		}

		// PNG としてエンコード
		byte[] bytes = texture.EncodeToPNG();
		if (null == bytes)
		{
			throw new Exception("PNGへの変換に失敗しました。");
		}

		// ディレクトリを作成（必要であれば）
		string directoryPath = Path.GetDirectoryName(filePath);
		// A bare file name has no directory part, so the file goes to the current directory; an
		// existing file is overwritten.
		if (!string.IsNullOrEmpty(directoryPath))
		{
			Directory.CreateDirectory(directoryPath);
		}

		// ファイルとして保存
		File.WriteAllBytes(filePath, bytes);
	}

	//---------------------------------------------------------------------
	// PNG ファイルからテクスチャを読み込むメソッド
	//---------------------------------------------------------------------
	public static Texture2D LoadTextureFromPng(string filePath)
	{
		// A missing file returns null, while other read errors from ReadAllBytes propagate.
		if (!File.Exists(filePath))
		{
			return null;
		}

		// ファイルからバイナリデータを読み込み
		byte[] fileData = File.ReadAllBytes(filePath);

		// 新規に Texture2D を作成し、バイナリから読み込む
		Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
		bool success = tex.LoadImage(fileData); // LoadImage は指定した Texture2D のサイズを自動調整してくれる
		if (!success)
		{
			UnityEngine.Object.Destroy(tex);
			return null;
		}

		return tex;
	}
}
