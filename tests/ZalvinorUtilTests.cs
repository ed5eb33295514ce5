// ZalvinorUtil's rules: AES-256-GCM decryption of the avatar files and the volume slider's gain in dB.
using System.Security.Cryptography;

public class ZalvinorUtilTests
{
    /// <summary>
    /// One random 256-bit key is shared by every test, so no case depends on a fixed key value.
    /// </summary>
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    // As the server seals MyAvatar files: nonce 12 | ciphertext | tag 16.
    static byte[] Encrypt(byte[] plain, byte[] key)
    {
        // The output is always 28 bytes longer than the input: an empty payload seals to 28 bytes
        // and 1000 bytes to 1028.
        byte[] sealedData = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), plain, sealedData.AsSpan(12, plain.Length), sealedData.AsSpan(12 + plain.Length, 16));
        return sealedData;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    public void DecryptWithTheRightKeyGivesThePlainText(int length)
    {
        byte[] plain = RandomNumberGenerator.GetBytes(length);
        Assert.Equal(plain, ZalvinorUtil.Decrypt(Encrypt(plain, Key), Key));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DecryptWithAWrongKeyOrTagFails(bool wrongTag)
    {
        byte[] data = Encrypt(RandomNumberGenerator.GetBytes(100), Key);
        byte[] key = Key;
        if (wrongTag)
        {
            // Flipping one bit of the last byte corrupts the authentication tag, so authentication
            // must fail.
            data[^1] ^= 1;
        }
        else
        {
            // The shared key is cloned first, so the other tests still see the unchanged key.
            key = (byte[])Key.Clone();
            key[0] ^= 1;
        }
        Assert.Throws<CryptographicException>(() => ZalvinorUtil.Decrypt(data, key));
    }

    [Theory]
    [InlineData(27, 32)]
    [InlineData(0, 32)]
    [InlineData(100, 16)]
    public void DecryptRejectsShortDataAndKeys(int dataLength, int keyLength)
    {
        // Here 27 bytes is one short of nonce plus tag, and a 16-byte key is not AES-256; both
        // must raise ArgumentException.
        Assert.Throws<ArgumentException>(() => ZalvinorUtil.Decrypt(new byte[dataLength], new byte[keyLength]));
    }

    [Theory]
    [InlineData(-80f, 0f, 0f, -80f)]
    [InlineData(-80f, 0f, -5f, -80f)]
    [InlineData(-40f, 0f, 0.0001f, -40f)]
    [InlineData(-80f, 0f, 50f, -6.02f)]
    [InlineData(-80f, 10f, 100f, 10f)]
    [InlineData(-80f, 10f, 150f, 10f)]
    [InlineData(-1000f, -1000f, 50f, -80f)]
    public void GainDbInterpolatesTheLinearGainAndIsSilentAtZero(float minDb, float maxDb, float slider, float expected)
    {
        // A slider of 50 gives a linear gain of 0.5, and 20·log10(0.5) ≈ −6.02 dB. Values of 0 or
        // below give minDb, and 150 gives the same as 100.
        Assert.Equal(expected, ZalvinorUtil.GetGainDb(minDb, maxDb, slider), 0.01f);
    }
}
