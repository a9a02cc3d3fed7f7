// Stand-in for the AdamMil.Utilities library, which no registry serves: only the members pad.cs calls, written from its calls.
using System.IO;

namespace AdamMil.Utilities
{

public static class PathUtility
{
  /// <summary>Returns the full path, without a trailing separator, for use as a key that names one file or folder.</summary>
  public static string NormalizePath(string path)
  {
    path = Path.GetFullPath(path);
    string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar.ToString()) ? path : trimmed; // keep the root's separator
  }

  /// <summary>Returns the files in <paramref name="directory"/> whose names match the <c>*</c> and <c>?</c> wildcards of
  /// <paramref name="pattern"/>.
  /// </summary>
  public static string[] GetFiles(string directory, string pattern, SearchOption searchOption)
  {
    return Directory.GetFiles(directory, pattern, searchOption);
  }
}

} // namespace AdamMil.Utilities
