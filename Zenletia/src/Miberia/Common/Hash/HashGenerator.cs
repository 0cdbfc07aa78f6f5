/*
 * Hashes a namespace GUID's bytes followed by a UTF-8 name into a T, with one cached algorithm and
 * buffer per instance. Create takes a lock flag without blocking: the winning caller uses the
 * cached state, and any concurrent caller takes the subclass's standalone path instead.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Miberia.Common.Hash;

public abstract class HashGenerator<T> : IDisposable
{
    private HashAlgorithm hashAlgorithm;
    private HashBuffer buffer;
    private int lck;

    private readonly Guid namespaceId;

    protected abstract HashAlgorithm CreateAlgorithm();

    protected abstract T CreateHash(HashAlgorithm algorithm, byte[] data, int count);

    protected abstract T CreateHash(Guid namespaceId, string name);

    protected HashGenerator(Guid namespaceId) => this.namespaceId = namespaceId;

    public T Create(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));

        // Only one caller at a time may touch the shared buffer and algorithm; a losing caller
        // allocates its own through the final return rather than waiting.
        if(Interlocked.CompareExchange(ref lck, 1, 0) == 0)
        {
            try
            {
                if (hashAlgorithm == null)
                {
                    hashAlgorithm = CreateAlgorithm();
                    // The namespace is always the prefix, Guid.Empty too, as on the static path.
                    buffer = CreateHashBuffer(namespaceId.ToByteArray());
                }

                // Writing starts after the namespace prefix, so the count covers prefix plus name,
                // and a grown array stays in the field.
                var count = buffer.Write(name);
                var result = CreateHash(hashAlgorithm, buffer.Data, count);

                hashAlgorithm.Initialize();
                return result;
            }
            finally
            {
                lck = 0;
            }
        }
        return CreateHash(namespaceId, name);
    }

    protected virtual HashBuffer CreateHashBuffer(byte[] namespaceBytes)
        => new HashBuffer(Encoding.UTF8.GetEncoder(), 50, namespaceBytes, 0, namespaceBytes == null ? 0 : namespaceBytes.Length);

    public virtual void Dispose()
    {
        hashAlgorithm?.Dispose();
        GC.SuppressFinalize(this);
    }
}
