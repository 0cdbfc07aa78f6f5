/*
 * Compares file names by their extension alone, ignoring case, so "A.TXT" and "dir/b.txt" are
 * equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zenletia.Common;

public class ExtensionComparer : IEqualityComparer<string>
{
	private ExtensionComparer() { }

	public static readonly ExtensionComparer Instance = new ExtensionComparer();

	public bool Equals(string x, string y)
	{
		return ReferenceEquals(x, y) || GetExtension(x).CompareTo(GetExtension(y), StringComparison.OrdinalIgnoreCase) == 0;
	}

	public int GetHashCode(string obj)
	{
		return string.GetHashCode(GetExtension(obj), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Scans backwards, and a dot found before any separator starts the extension, dot included:
	/// "x.tar.gz" gives ".gz", while "dir.d/file" and "file" give an empty span.
	/// </summary>
	private ReadOnlySpan<char> GetExtension(string itemName)
	{
		var span = itemName.AsSpan();

		for (int i = span.Length - 1; i >= 0; i--)
		{
			var c = span[i];

			if (c == '.')
				return span[i..];
			else if (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
				break;
		}

		return span[span.Length..];
	}
}
