/*
 * An indexable run of tokens that can find its last index within a token fragment and prepend
 * itself to a PlainAtom sequence builder using a parser.
 */
using Zenletia.Common.AST;
using Zenletia.Parsers.Coco;
using System.Runtime.CompilerServices;
using Zenletia.Matchine.Runtime.Collections;

namespace Zenletia.Common.Tools.Parser;

internal interface IStartSequence
{
	Token this[int index] { get; }
	int Length { get; }
	int GetLastIndex(in Fragment<Token> s);
	void PrependTo(Sequence.Builder<PlainAtom> seq, BaseParser parser);
}
