namespace JalneTro.Helpers;

/// <summary>
/// Record equality compares path, length, write time and duration, so a rewritten file no longer
/// equals a stored instance.
/// </summary>
internal sealed record SmartCutsSource(string Path, long FileLength, DateTime LastWriteTimeUtc, TimeSpan Duration)
{
	/// <summary>
	/// Captures the identity of a source file. Missing or unreadable sources are returned as <see langword="null"/>.
	/// </summary>
	internal static SmartCutsSource? Read(string sourcePath, TimeSpan duration)
	{
		if (string.IsNullOrWhiteSpace(sourcePath))
		{
			return null;
		}

		try
		{
			// FullName stores the absolute path.
			var information = new FileInfo(sourcePath);
			return information.Exists
				? new SmartCutsSource(information.FullName, information.Length, information.LastWriteTimeUtc, duration)
				: null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}
}
