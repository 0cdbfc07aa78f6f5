/*
 * Tracks variable names: it can add a name or check whether a name is already known.
 */
namespace Zenletia.Common.Tools.Matching;

public interface IPrepareContext
{
	void AddVariable(string variableName);

	bool HasVariable(string variableName);
}
