/*
 * Builds name-based GUIDs by putting the namespace GUID in big-endian field order, prefixing it to
 * the UTF-8 name, hashing with MD5 for V3 or SHA-1 otherwise, and stamping version and variant
 * bits on the first 16 hash bytes. Instances reuse the base class's cached buffer, while the
 * static Create allocates its own.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Miberia.Common.Hash;

public class NameBasedGuidGenerator : HashGenerator<Guid>
{
    private readonly Version version;

    public NameBasedGuidGenerator(Guid namespaceId, Version version)
        : base(namespaceId) => this.version = version;

    protected override HashAlgorithm CreateAlgorithm()
    {
        HashAlgorithm? hashAlgorithm;

        if (version == Version.V3) hashAlgorithm = MD5.Create();
        else hashAlgorithm = SHA1.Create();

        return hashAlgorithm;
    }

    protected override HashBuffer CreateHashBuffer(byte[] namespaceBytes)
    {
        // Guid.ToByteArray stores its first three fields little-endian, so the swap gives the same
        // prefix as the static path.
        if (namespaceBytes != null) SwapByteOrder(namespaceBytes);
        return base.CreateHashBuffer(namespaceBytes);
    }

    protected override Guid CreateHash(HashAlgorithm algorithm, byte[] data, int count)
    {
        return Create(algorithm, data, count, version);
    }

    protected override Guid CreateHash(Guid namespaceId, string name)
    {
        return Create(namespaceId, name, version);
    }

    public static Guid Create(Guid namespaceId, string name, Version version)
    {
        var encoding = Encoding.UTF8;
        var namespaceBytes = namespaceId.ToByteArray();

        SwapByteOrder(namespaceBytes);
        // The capacity is the name's exact UTF-8 byte count plus the 16 prefix bytes, so Write
        // never has to grow the array.
        var buffer = new HashBuffer(
            encoding.GetEncoder(), encoding.GetByteCount(name) + 16,
            namespaceBytes, 0, 16);
        var count = buffer.Write(name);
        HashAlgorithm hashAlgorithm;

        if (version == Version.V3) hashAlgorithm = MD5.Create();
        else hashAlgorithm = SHA1.Create();

        using (hashAlgorithm)
        {
            return Create(hashAlgorithm, buffer.Data, count, version);
        }
    }

    private static Guid Create(HashAlgorithm algorithm, byte[] data, int count, Version version)
    {
        algorithm.TransformBlock(data, 0, count, null, 0);
        // This zero-length final block finishes the hash after all the data has gone through
        // TransformBlock.
        algorithm.TransformFinalBlock(data, 0, 0);
        var hash = algorithm.Hash;
        var guidBytes = new byte[16];

        Array.Copy(hash, 0, guidBytes, 0, 16);
        // This keeps the low nibble and puts the version in the high one, so 0xAB with V5 becomes
        // 0x5B; byte 8 keeps its low six bits with top bits 10, so 0xFF becomes 0xBF.
        guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | ((int)version << 4));
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
        SwapByteOrder(guidBytes);
        return new Guid(guidBytes);
    }

    private static void SwapByteOrder(byte[] guid)
    {
        SwapBytes(guid, 0, 3);
        SwapBytes(guid, 1, 2);
        SwapBytes(guid, 4, 5);
        SwapBytes(guid, 6, 7);
    }

    private static void SwapBytes(byte[] guid, int left, int right)
    {
        var hold = guid[left];

        guid[left] = guid[right];
        guid[right] = hold;
    }

    public enum Version
    {
        V3 = 3,
        V5 = 5
    }
}
