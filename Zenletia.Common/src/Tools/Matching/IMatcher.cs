using Zenletia.Common.AST;
using System.Collections.Generic;
using System.Text;


namespace Zenletia.Common.Tools.Matching;

/// <summary>
/// Matches atoms, compounds and sequences against a pattern, returning null when there is no match.
/// </summary>
public interface IMatcher
{
	/// <summary>
	/// Try to match an atom with the <see cref="IAst"/> object.
	/// </summary>
	/// <param name="atom">The atom to try to match.</param>
	/// <returns>If successful returns an <see cref="IMatchResult"/> object otherwise null.</returns>
	IMatchResult MatchAtom(Atom atom);

	/// <summary>
	/// Try to match an compound's root with the <see cref="IAst"/> object.
	/// </summary>
	/// <param name="compound">The compound's root to try to match.</param>
	/// <returns>If successful returns an <see cref="IMatchResult"/> object otherwise null.</returns>
	IMatchResult MatchCompound(ICompound compound);

	/// <summary>
	/// Try to match an sequence with the <see cref="IAst"/> object.
	/// </summary>
	/// <param name="sequence">The sequence to try to match.</param>
	/// <returns>If successful returns an <see cref="IMatchResult"/> object otherwise null.</returns>
	IMatchResult MatchSequence(ISequence<ICompound> sequence);

	/// <summary>
	/// Returns an enumerable of <see cref="IMatchResult"/> objects 
	/// that will try to match all possibilities of the given atom.
	/// </summary>
	/// <param name="atom">The atom of which to try all possible matches.</param>
	/// <param name="current">A already filled bindings object that will try to bind to the given atom.</param>
	/// <returns>
	/// Returns an IEnumarable containing the <see cref="IMatchResult"/> object
	/// with the matched context filled with the given bindings object.
	/// </returns>
	IEnumerable<IMatchResult> MultiMatchAtom(Atom atom, IMatchResult current, IMatchContext ctxt);

	/// <summary>
	/// Returns an enumerable of <see cref="IMatchResult"/> objects 
	/// that will try to match all possibilities of the given compound root.
	/// </summary>
	/// <param name="compound">The compound root of which to try all possible matches.</param>
	/// <param name="current">A already filled bindings object that will try to bind to the given compound.</param>
	/// <returns>
	/// Returns an IEnumarable containing the <see cref="IMatchResult"/> object
	/// with the matched context filled with the given bindings object.
	/// </returns>
	IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt);

	/// <summary>
	/// Will generate the equivalent matchine interpter bytecode of the actual compound root to use on a matchine interpreter.
	/// </summary>
	/// <param name="builder"> <see cref="StringBuilder">StringBuilder</see> to use to construct the pattern.</param>
	void GenerateMatchinePattern(StringBuilder builder);
}
