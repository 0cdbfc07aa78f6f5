/*
 * Items are identified by a UniqueId, whose name serves as the default item name; text items add
 * an encoding, an indent string and a language.
 */
using System.Text;

namespace Zenletia.Common.Store;

public interface IRepositoryItem
{
	UniqueId Id { get; }

	string GetItemName() => Id.GetItemName();
}


public interface ITextItem : IRepositoryItem
{
	Encoding Encoding { get; }
	
	string IndentString { get; }

	string Language { get; }
}
