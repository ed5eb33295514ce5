// What the avatar list reads from a VRM without loading it: the meta name and the thumbnail, from a file and from bytes.
using System.Text;
using UnityEngine;

public sealed class VrmFileTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary directory for the files it writes, and Dispose deletes it
    /// with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("vrmfile").FullName;
    /// <summary>
    /// The two PNGs differ in size, 1×1 here and 3×2 below, so an extracted texture's size shows
    /// which image a reader picked.
    /// </summary>
    static readonly byte[] Other = new Texture2D(1, 1).EncodeToPNG();
    static readonly byte[] Thumbnail = new Texture2D(3, 2).EncodeToPNG();

    public void Dispose() => Directory.Delete(_dir, true);

    // A GLB whose image 1 (bufferView 0, second in the BIN chunk) is the thumbnail and image 0 another picture.
    static byte[] Glb(string meta)
    {
        // Image order and bufferView order are crossed. Image 0 uses bufferView 1, which is Other
        // at offset 0. Image 1 uses bufferView 0, which is Thumbnail right after Other. A reader
        // that took the image index as a bufferView index would therefore return the 1×1 picture.
        string json = "{\"extensions\":{" + meta + "},\"images\":[{\"bufferView\":1},{\"bufferView\":0}],\"bufferViews\":["
            + $"{{\"buffer\":0,\"byteOffset\":{Other.Length},\"byteLength\":{Thumbnail.Length}}},{{\"buffer\":0,\"byteOffset\":0,\"byteLength\":{Other.Length}}}]}}";
        // GLB chunks are padded with spaces to a multiple of 4 bytes, so 301 characters become
        // 304. The character count equals the byte count only because this JSON is ASCII.
        byte[] jsonChunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        byte[] bin = Other.Concat(Thumbnail).ToArray();
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(0x46546C67u);
        w.Write(2u);
        // The total length counts the 12-byte header and each chunk's 8-byte length-and-type
        // header, besides the two payloads.
        w.Write(12 + 8 + jsonChunk.Length + 8 + bin.Length);
        w.Write(jsonChunk.Length);
        w.Write(0x4E4F534Au);
        w.Write(jsonChunk);
        w.Write(bin.Length);
        w.Write(0x004E4942u);
        w.Write(bin);
        return stream.ToArray();
    }

    /// <summary>
    /// "outofrange" points the meta at image 2, though only images 0 and 1 exist. Any other kind,
    /// such as "png", is a bare PNG with no glTF around it.
    /// </summary>
    static byte[] Data(string kind) => kind switch
    {
        "vrm1" => Glb("\"VRMC_vrm\":{\"meta\":{\"name\":\"Alicia\",\"thumbnailImage\":1}}"),
        "vrm0" => Glb("\"VRM\":{\"meta\":{\"title\":\"Old\",\"texture\":1}}"),
        "nothumbnail" => Glb("\"VRMC_vrm\":{\"meta\":{\"name\":\"Alicia\"}}"),
        "outofrange" => Glb("\"VRMC_vrm\":{\"meta\":{\"name\":\"Alicia\",\"thumbnailImage\":2}}"),
        _ => Thumbnail
    };

    /// <summary>
    /// The file name matters: for a file that is no glTF, the expected name is this name without
    /// ".vrm".
    /// </summary>
    string Write(string name, byte[] data)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NameIsTheVrm1MetaName(bool fromFile)
    {
        byte[] data = Data("vrm1");
        Assert.Equal("Alicia", fromFile ? VrmMetaReader.GetVrmName(Write("Avatar_A.vrm", data)) : VrmMetaReader.GetVrmName(data));
    }

    [Fact]
    public void NameOfWhatIsNoGltfIsTheFileNameOrEmpty()
    {
        // Only a path supplies a fallback name. Bytes, a missing file and an empty array all give
        // "".
        Assert.Equal("Avatar_Png", VrmMetaReader.GetVrmName(Write("Avatar_Png.vrm", Data("png"))));
        Assert.Equal("", VrmMetaReader.GetVrmName(Data("png")));
        Assert.Equal("", VrmMetaReader.GetVrmName(Path.Combine(_dir, "missing.vrm")));
        Assert.Equal("", VrmMetaReader.GetVrmName(Array.Empty<byte>()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AGltfWithoutVrm1MetaHasNoName(bool fromFile)
    {
        byte[] data = Data("vrm0");
        // The VRM 0 meta has a title, but the name reader must not take it. Null and "" both pass.
        Assert.True(string.IsNullOrEmpty(fromFile ? VrmMetaReader.GetVrmName(Write("Avatar_Old.vrm", data)) : VrmMetaReader.GetVrmName(data)));
    }

    [Theory]
    [InlineData("vrm1", true)]
    [InlineData("vrm1", false)]
    [InlineData("vrm0", true)]
    [InlineData("vrm0", false)]
    public void ThumbnailIsTheImageTheMetaPointsAt(string kind, bool fromFile)
    {
        Texture2D texture = Extract(kind, fromFile);
        // 3×2 proves the thumbnail was found, both through VRM 0's texture index and through VRM
        // 1's thumbnailImage.
        Assert.Equal((3, 2), (texture.width, texture.height));
    }

    [Theory]
    [InlineData("png", true)]
    [InlineData("png", false)]
    [InlineData("nothumbnail", true)]
    [InlineData("nothumbnail", false)]
    [InlineData("outofrange", true)]
    [InlineData("outofrange", false)]
    public void NoThumbnailFromWhatIsNoGltfOrHasNoThumbnailImage(string kind, bool fromFile)
    {
        Assert.Null(Extract(kind, fromFile));
    }

    Texture2D Extract(string kind, bool fromFile) => fromFile
        ? VrmThumbnailFixedExtractor.ExtractThumbnail(Write(kind + ".vrm", Data(kind)))
        : VrmThumbnailFixedExtractor.ExtractThumbnail(Data(kind));
}
