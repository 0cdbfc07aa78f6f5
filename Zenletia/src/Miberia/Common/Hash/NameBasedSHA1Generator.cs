/*
 * Derives a SHA-1 value from a namespace GUID's bytes, in Guid.ToByteArray order with no byte
 * swapping, followed by the UTF-8 name. Instances reuse the base class's cached buffer and
 * algorithm, while the static Create allocates both.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Miberia.Common.Hash;

public class NameBasedSHA1Generator : HashGenerator<SHA1Value>
{
    public NameBasedSHA1Generator(Guid namespaceId) : base(namespaceId)
    {
    }

    protected override HashAlgorithm CreateAlgorithm()
    {
        return SHA1.Create();
    }

    protected override SHA1Value CreateHash(HashAlgorithm algorithm, byte[] data, int count)
    {
        return Create(algorithm, data, count);
    }

    protected override SHA1Value CreateHash(Guid namespaceId, string name)
    {
        return Create(namespaceId, name);
    }

    public static SHA1Value Create(Guid namespaceId, string name)
    {
        var encoding = Encoding.UTF8;
        var namespaceBytes = namespaceId.ToByteArray();
        // The capacity equals the name's UTF-8 byte count plus 16, so the prefix and the name fit
        // without resizing.
        var buffer = new HashBuffer(encoding.GetEncoder(), encoding.GetByteCount(name) + 16, namespaceBytes, 0, 16);
        var count = buffer.Write(name);

        using (var hashAlgorithm = SHA1.Create())
            return Create(hashAlgorithm, buffer.Data, count);
    }

    private static SHA1Value Create(HashAlgorithm algorithm, byte[] data, int count)
    {
        algorithm.TransformBlock(data, 0, count, null, 0);
        algorithm.TransformFinalBlock(data, 0, 0);
        return new SHA1Value(algorithm.Hash);
    }
}
