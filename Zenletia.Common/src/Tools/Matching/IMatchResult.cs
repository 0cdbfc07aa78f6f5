namespace Zenletia.Common.Tools.Matching;

/// <summary>
/// Outcome of one match with the values bound by name.
/// </summary>
public interface IMatchResult
{
	/// <summary>
	/// Gets a <see cref="bool">value</see> that indicates if the match was successful or not.
	/// </summary>
	bool Success { get; }

	/// <summary>
	/// Merges bindings from another result into one result.
	/// </summary>
	IMatchResult Combine(IMatchResult matchResult);

	int BindingCount { get; }

	IEnumerable<string> BindingNames { get; }

	/// <summary>
	/// Looks up the value bound under a name.
	/// </summary>
	object this[string bindingName] { get; }
}
