/*
 * Matches a sequence at a given index, either once or as an enumeration of results built on a
 * current match within a context, and writes a matchine pattern into a StringBuilder.
 */
using Zenletia.Common.AST;
using System.Collections.Generic;
using System.Text;

namespace Zenletia.Common.Tools.Matching;

public interface ISeqMatcher<in T> where T : class, IAst
{
	IMatchResult Match(int index, ISequence<T> sequence);

	IEnumerable<IMatchResult> MultiMatch(int index, ISequence<T> sequence, IMatchResult current, IMatchContext ctxt);

	void GenerateMatchinePattern(StringBuilder builder);

	void GeneratingMatchinePatterm(StringBuilder builder);
}
