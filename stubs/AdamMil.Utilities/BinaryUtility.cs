// Stand-in for the AdamMil.Utilities library, which no registry serves: only the members pad.cs calls, written from its calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AdamMil.Utilities
{

public static class BinaryUtility
{
  /// <summary>Determines whether the two arrays hold the same bytes.</summary>
  public static bool AreEqual(byte[] a, byte[] b)
  {
    if(a == null || b == null) return a == b;
    if(a.Length != b.Length) return false;
    for(int i=0; i<a.Length; i++)
    {
      if(a[i] != b[i]) return false;
    }
    return true;
  }

  /// <summary>Parses pairs of hex digits into bytes. Returns false if the text is not made of such pairs.</summary>
  public static bool TryParseHex(string hex, bool ignoreWhitespace, out byte[] data)
  {
    data = null;
    if(hex == null) return false;
    if(ignoreWhitespace) hex = string.Concat(hex.Where(c => !char.IsWhiteSpace(c)));
    if((hex.Length & 1) != 0) return false;

    byte[] bytes = new byte[hex.Length / 2];
    for(int i=0; i<bytes.Length; i++)
    {
      int high = HexValue(hex[i*2]), low = HexValue(hex[i*2+1]);
      if(high < 0 || low < 0) return false;
      bytes[i] = (byte)(high << 4 | low);
    }
    data = bytes;
    return true;
  }

  static int HexValue(char c)
  {
    if(c >= '0' && c <= '9') return c - '0';
    if(c >= 'A' && c <= 'F') return c - 'A' + 10;
    if(c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
  }
}

public static class ByteArrayExtensions
{
  /// <summary>Returns the bytes as hex, two digits a byte.</summary>
  public static string ToHex(this byte[] data)
  {
    return BitConverter.ToString(data).Replace("-", "");
  }

  /// <summary>Returns a new array holding the first <paramref name="length"/> elements.</summary>
  public static byte[] Trim(this byte[] data, int length)
  {
    byte[] trimmed = new byte[length];
    Array.Copy(data, trimmed, length);
    return trimmed;
  }
}

public static class ByteExtensions
{
  /// <summary>Returns the byte as two hex digits.</summary>
  public static string ToHex(this byte value)
  {
    return value.ToString("X2");
  }
}

public static class StreamExtensions
{
  /// <summary>Returns the hash of the stream's contents from its position to its end.</summary>
  public static byte[] Hash(this Stream stream, HashAlgorithm hashAlgorithm)
  {
    return hashAlgorithm.ComputeHash(stream);
  }
}

public static class StringExtensions
{
  /// <summary>Determines whether the string contains the given character.</summary>
  public static bool Contains(this string str, char c)
  {
    return str.IndexOf(c) != -1;
  }
}

public static unsafe class Unsafe
{
  /// <summary>Copies <paramref name="byteCount"/> bytes from <paramref name="source"/> to <paramref name="destination"/>.</summary>
  public static void Copy(void* source, void* destination, int byteCount)
  {
    Buffer.MemoryCopy(source, destination, byteCount, byteCount);
  }
}

} // namespace AdamMil.Utilities
