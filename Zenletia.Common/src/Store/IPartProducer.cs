/*
 * A producer receives a file's name, encoding, stream and load context through Initialize, then
 * pushes parts to a consumer through Produce.
 */
using System.IO;
using System.Text;

namespace Zenletia.Common.Store;

public interface IPartProducer<out T>
{
	void Initialize(string filename, Encoding encoding, Stream input, in LoadContext context);
	void Produce(IPartConsumer<T> consumer);
}

public interface IPartConsumer<in T>
{
	void Consume(T part);
}
