using System;
using System.IO;

namespace Zenletia.Common.Serialization;

/// <summary>
/// Facts about the build of this assembly.
/// </summary>
internal static class ThisAssembly
{
	/// <summary>
	/// When this assembly was built: the time its file was written, in UTC.
	/// </summary>
	public static readonly DateTime DateTime = File.GetLastWriteTimeUtc(typeof(ThisAssembly).Assembly.Location);
}
