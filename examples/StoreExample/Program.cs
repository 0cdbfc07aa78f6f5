// Stores two items in a repository on the SQLite storage, reads them back by name and by id, and
// prints a name-based GUID. Usage: StoreExample <folder>
using System.ComponentModel.Composition.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Miberia.Common.Hash;
using Zenletia.Common.Store;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: StoreExample <folder>");
    return 1;
}

using var container = new CompositionContainer(new AssemblyCatalog(typeof(Repository).Assembly));
using var repo = new Repository(container, NullLoggerFactory.Instance, "Folder=" + args[0]);

var answer = repo.Store("answer", 42);
var greeting = repo.Store("greeting", "hello");
Console.WriteLine($"stored answer = {answer.Data} as {answer.Id}, greeting = {greeting.Data} as {greeting.Id}");

var byName = (RepositoryItem<int>)repo.RetrieveStored("answer");
var byId = (RepositoryItem<string>)repo.Retrieve(greeting.Id);
Console.WriteLine($"by name: answer = {byName.Data}; by id: {byId.GetItemName()} = {byId.Data}");

var dns = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
Console.WriteLine($"name-based GUID (v5) of \"answer\": {NameBasedGuidGenerator.Create(dns, "answer", NameBasedGuidGenerator.Version.V5)}");
return 0;
