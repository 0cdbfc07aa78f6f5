namespace Zenletia.Common.Store;

/// <summary>
/// Bit flags; Any is zero, meaning no state is required.
/// </summary>
[Flags]
public enum RefState : byte
{
	Any = 0,
	Loaded = 1,
	Fixed = 2,
	Completed = 4,
	/// <summary>
	/// A version: fixed, and its item is loaded from storage on demand.
	/// </summary>
	Loading = Loaded | Fixed,
	Unloaded = Any,
}
