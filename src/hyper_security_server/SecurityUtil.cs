/*
 * Produces the short hashes the security endpoints exchange: the fixed prefix and each element are
 * joined with "///", for example ("a","b") gives "Debriefing Protocol///a///b", and that text is
 * MD5-hashed and cut to its first eight lowercase hex digits.
 */
using System.Security.Cryptography;

namespace hyper
{
  public static class SecurityUtil
  {
    static string HexEncode(byte[] bytes)
    {
      var hex = "0123456789abcdef";
      string s = "";
      foreach (var b in bytes)
      {
        s += hex[b >> 4];
        s += hex[b & 15];
      }
      return s;
    }

    public static string HexMD5Hash(string s)
    {
      byte[] bytes = new byte[s.Length];

      for (int i = 0; i != s.Length; ++i)
      {
        // Each char keeps only its low byte, so characters above 255 lose their high byte before
        // hashing.
        bytes[i] = (byte)s[i];
      }

      var md5 = new MD5CryptoServiceProvider();
      return HexEncode(md5.ComputeHash(bytes));
    }

    public static string GetDebriefingProtocolHash(params string[] elems)
    {
      var sb = new System.Text.StringBuilder();

      sb.Append("Debriefing Protocol");

      foreach (var s in elems)
      {
        sb.Append("///");
        sb.Append(s);
      }

      return HexMD5Hash(sb.ToString()).Substring(0, 8);
    }
  }
}
