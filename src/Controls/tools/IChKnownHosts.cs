#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
  /// <summary>
  ///   The known-hosts list in OpenSSH's known_hosts format, one host key a line:
  ///   "[@marker] hosts key-type base64-key-blob [comment]", where hosts is a comma-separated list of patterns
  ///   ("name", "[name]:port" for a port other than 22, with * and ? wildcards and ! to exclude) or one hashed name
  ///   ("|1|base64-salt|base64-HMAC-SHA1(salt, name)", as ssh-keygen -H writes it).
  /// </summary>

  public static class IChKnownHosts
  {
    public enum EnumKnownHostConfirmResult
    {
      Disconnect,
      ContinueOnce,
      Continue
    }

    /// <summary>What the list says of a host's key: not listed, listed (the same key), or listed with another key.</summary>
    public enum EnumHostKeyStatus
    {
      Unknown,
      Match,
      Changed
    }

    public delegate bool KnownHostLineCallback<T>(string strRawSourceLine, string strHost, int iPort,
                                                   string strHostKeyType, int iHostKeyLength,
                                                   string strHostKeyFingerprintSHA256, T State);

    private const string _CONST_strHashedHostPrefix = "|1|";

    private class IChEntry
    {
      public string RawLine;
      public string Marker;
      public string Hosts;
      public string KeyType;
      public byte[] KeyBlob;
    }
    //class IChEntry

    /// <summary>A host key line, or null for an empty line, a comment or a line that is not one.</summary>
    private static IChEntry ParseLine(string strRawLine)
    {
      string[] ARR_strFields = strRawLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      int iField = 0;

      if (ARR_strFields.Length == 0 || ARR_strFields[0].StartsWith('#'))
      {
        return null;
      }

      string strMarker = ARR_strFields[0].StartsWith('@') ? ARR_strFields[iField++] : null;

      if (ARR_strFields.Length < iField + 3)
      {
        return null;
      }

      try
      {
        return new IChEntry()
        {
          RawLine = strRawLine,
          Marker = strMarker,
          Hosts = ARR_strFields[iField],
          KeyType = ARR_strFields[iField + 1],
          KeyBlob = Convert.FromBase64String(ARR_strFields[iField + 2])
        };
      }
      catch (FormatException)
      {
        return null;
      }
    }

    private static IEnumerable<IChEntry> ReadEntries(string strFilePath)
    {
      return File.Exists(strFilePath)
        ? File.ReadAllLines(strFilePath).Select(ParseLine).Where(ENTRY => ENTRY != null)
        : Enumerable.Empty<IChEntry>();
    }

    /// <summary>The name a host has in the list: "name" on port 22, else "[name]:port".</summary>
    private static string FormatHostName(string strHost, int iPort)
    {
      strHost = strHost.ToLowerInvariant();
      return iPort == SSHConst.DefaultPortNumber ? strHost : $"[{strHost}]:{iPort}";
    }

    private static bool IsHostMatch(string strHosts, string strHostName)
    {
      if (strHosts.StartsWith(_CONST_strHashedHostPrefix, StringComparison.Ordinal))
      {
        string[] ARR_strParts = strHosts.Substring(_CONST_strHashedHostPrefix.Length).Split('|');
        try
        {
          return ARR_strParts.Length == 2 &&
                 HMACSHA1.HashData(Convert.FromBase64String(ARR_strParts[0]), Encoding.UTF8.GetBytes(strHostName))
                   .AsSpan().SequenceEqual(Convert.FromBase64String(ARR_strParts[1]));
        }
        catch (FormatException)
        {
          return false;
        }
      }

      bool bMatch = false;
      foreach (string strPattern in strHosts.Split(','))
      {
        bool bNegated = strPattern.StartsWith('!');
        string strGlob = "^" + Regex.Escape(bNegated ? strPattern.Substring(1) : strPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";

        if (Regex.IsMatch(strHostName, strGlob, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
          if (bNegated)
          {
            return false;
          }
          bMatch = true;
        }
      }

      return bMatch;
    }

    private static string GetKeyType(byte[] ARR_btKeyBlob)
    {
      int iOffset = 0;
      return IChBlobReader.consume_STRING(out byte[] ARR_btKeyType, ARR_btKeyBlob, ref iOffset, ARR_btKeyBlob.Length)
        ? ByteUtil.ByteArrayToAsciiString(ARR_btKeyType)
        : string.Empty;
    }

    /// <summary>"SHA256:" and the unpadded base64 of the key blob's SHA-256, as ssh-keygen -l shows it.</summary>
    public static string GetFingerprintSHA256(byte[] ARR_btKeyBlob)
    {
      return "SHA256:" + ByteUtil.EncodeToBase64String(CryptoHelper.CalcHash_SHA256(ARR_btKeyBlob)).TrimEnd('=');
    }

    /// <summary>
    ///   Calls OnKnownHostLine for each host key line of the file (none if there is no file) until it returns false.
    /// </summary>
    public static void LoadKnownHostList<T>(string strFilePath, KnownHostLineCallback<T> OnKnownHostLine, T State)
    {
      foreach (IChEntry ENTRY in ReadEntries(strFilePath))
      {
        string strHost = ENTRY.Hosts;
        int iPort = SSHConst.DefaultPortNumber;
        Match PortMatch = Regex.Match(strHost, @"^\[(.+)\]:(\d+)$");

        if (PortMatch.Success && int.TryParse(PortMatch.Groups[2].Value, out int iParsedPort))
        {
          strHost = PortMatch.Groups[1].Value;
          iPort = iParsedPort;
        }

        int iKeyLength = IChPublicKeyFile.Create(ENTRY.KeyBlob, null)?.KeySizeInBits ?? 0;

        if (!OnKnownHostLine(ENTRY.RawLine, strHost, iPort, ENTRY.KeyType, iKeyLength, GetFingerprintSHA256(ENTRY.KeyBlob), State))
        {
          break;
        }
      }
    }

    /// <summary>Writes the file anew, one line for each item.</summary>
    public static void SaveKnownHostList<T>(string strFilePath, IEnumerable<T> Items, Func<T, string> ItemToRawLine)
    {
      StringBuilder sbText = new StringBuilder();
      foreach (T ITEM in Items)
      {
        sbText.Append(ItemToRawLine(ITEM).TrimEnd('\r', '\n')).Append('\n');
      }

      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFilePath)));
      File.WriteAllText(strFilePath, sbText.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    ///   The hashed host name of a line as a number (to keep hashed lines in a fixed order), or null when the line's
    ///   host names are not hashed.
    /// </summary>
    public static BigInteger? RawLineToBigInteger(string strRawLine)
    {
      IChEntry ENTRY = ParseLine(strRawLine ?? string.Empty);

      if (ENTRY != null && ENTRY.Hosts.StartsWith(_CONST_strHashedHostPrefix, StringComparison.Ordinal))
      {
        string[] ARR_strParts = ENTRY.Hosts.Substring(_CONST_strHashedHostPrefix.Length).Split('|');
        try
        {
          if (ARR_strParts.Length == 2)
          {
            return new BigInteger(Convert.FromBase64String(ARR_strParts[1]), isUnsigned: true, isBigEndian: true);
          }
        }
        catch (FormatException)
        {
        }
      }

      return null;
    }

    /// <summary>
    ///   The connect check: Match if a line for the host holds this key, Changed if lines for the host hold only other
    ///   keys of the same type, else Unknown. Marked lines (@cert-authority, @revoked) are not host keys of a host.
    /// </summary>
    public static EnumHostKeyStatus FindHostKey(string strFilePath, string strHost, int iPort, byte[] ARR_btHostKeyBlob)
    {
      string strHostName = FormatHostName(strHost, iPort);
      string strKeyType = GetKeyType(ARR_btHostKeyBlob);
      EnumHostKeyStatus enStatus = EnumHostKeyStatus.Unknown;

      foreach (IChEntry ENTRY in ReadEntries(strFilePath))
      {
        if (ENTRY.Marker == null && ENTRY.KeyType == strKeyType && IsHostMatch(ENTRY.Hosts, strHostName))
        {
          if (ByteUtil.IsEqual(ENTRY.KeyBlob, ARR_btHostKeyBlob))
          {
            return EnumHostKeyStatus.Match;
          }
          enStatus = EnumHostKeyStatus.Changed;
        }
      }

      return enStatus;
    }

    /// <summary>
    ///   Adds the host's key ("Continue" in the confirm pane); lines for the host with another key of the same type go.
    /// </summary>
    public static void AddHostKey(string strFilePath, string strHost, int iPort, byte[] ARR_btHostKeyBlob)
    {
      string strHostName = FormatHostName(strHost, iPort);
      string strKeyType = GetKeyType(ARR_btHostKeyBlob);
      List<string> LIST_Lines = File.Exists(strFilePath) ? File.ReadAllLines(strFilePath).ToList() : new List<string>();

      LIST_Lines.RemoveAll(strLine =>
      {
        IChEntry ENTRY = ParseLine(strLine);
        return ENTRY != null && ENTRY.Marker == null && ENTRY.KeyType == strKeyType && IsHostMatch(ENTRY.Hosts, strHostName);
      });
      LIST_Lines.Add($"{strHostName} {strKeyType} {Convert.ToBase64String(ARR_btHostKeyBlob)}");

      SaveKnownHostList(strFilePath, LIST_Lines, strLine => strLine);
    }
  }
  //class IChKnownHosts
}
//namespace
