/*
 * Converts between byte arrays and their text forms (ASCII, hex, Base64 and URL encoding), reads
 * and writes big-endian integers, fills arrays and prints hex dumps, all as static helpers with no
 * state of their own. The streaming decoders DecodeBase64ToStream and UrlDecode(Stream, …) take
 * data in chunks and carry an unfinished group between calls in a caller-owned IChBlob passed by
 * ref. For Base64 the caller calls FlushBase64ToStream after the last chunk to emit what is left.
 * Whole-buffer Base64 and hex conversions go through the Windows CryptographicBuffer API, while
 * the hand-written decoders build each byte from 6-bit or 4-bit pieces.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Security.Cryptography;

namespace ValvoVia;

internal static class ByteUtil
{
    /// <summary>
    /// Shared zero-length result returned by several methods for empty input, so those results need
    /// no allocation.
    /// </summary>
    public static readonly byte[] Empty = [];

    /// <summary>
    /// Returns false at once when the lengths differ, otherwise compares byte by byte; two empty
    /// spans are equal.
    /// </summary>
    public static bool IsEqual(ReadOnlySpan<byte> ARR_btArg_1, ReadOnlySpan<byte> ARR_btArg_2) =>
        ARR_btArg_1.Length == ARR_btArg_2.Length &&
        ARR_btArg_1.SequenceEqual(ARR_btArg_2);

    /// <summary>
    /// Counts the leading zeros, shifts the rest to the front of the same array and then resizes.
    /// The caller's array is changed in place: {0,0,5,6} returns {5,6}, while the passed array now
    /// holds {5,6,5,6}. An all-zero input returns an empty array, and an input with no leading zero
    /// is returned as is.
    /// </summary>
    public static byte[] RemoveLeadingZeroBytes(byte[] ARR_btTarget)
    {
        var iClipped = 0;
        for (var i = 0; i < ARR_btTarget.Length; i++)
        {
            if (ARR_btTarget[i] != 0)
                break;
            ++iClipped;
        }

        if (iClipped > 0)
        {
            var iSz = ARR_btTarget.Length - iClipped;
            Buffer.BlockCopy(ARR_btTarget, iClipped, ARR_btTarget, 0, iSz);
            // Array.Resize allocates a shorter array and copies into it, so the returned array
            // differs from the passed one whenever bytes were clipped.
            Array.Resize(ref ARR_btTarget, iSz);
        }

        return ARR_btTarget;
    }

    /// <summary>
    /// ByteArrayToAsciiString
    /// </summary>
    public static string ByteArrayToAsciiString(byte[] ARR_btText) =>
        ByteArrayToAsciiString(ARR_btText, 0, ARR_btText?.Length ?? 0);

    /// <summary>
    /// Maps each byte straight to the char with the same code (0–255), one byte per char. Null, an
    /// offset at or past the end, or a non-positive size give an empty string. A size running past
    /// the end is clamped, so offset 3 and size 10 on 5 bytes reads 2 bytes.
    /// </summary>
    public static string ByteArrayToAsciiString(byte[] ARR_btText, int iOffset, int iSize)
    {
        var strStr = string.Empty;
        if (ARR_btText != null && iOffset < ARR_btText.Length && iSize > 0)
        {
            if (iOffset + iSize > ARR_btText.Length)
                iSize = ARR_btText.Length - iOffset;

            while (iSize-- > 0)
            {
                strStr += (char)ARR_btText[iOffset++];
            }
        }

        return strStr;
    }

    /// <summary>
    /// StringToAsciiByteArray
    /// </summary>
    /// <param name="strText"></param>
    /// <returns></returns>
    public static byte[] StringToAsciiByteArray(string strText)
    {
        // Keeps only the low 8 bits of each char, so chars above 0xFF are truncated rather than
        // rejected (U+20AC becomes 0xAC); null or empty gives Empty.
        if (!string.IsNullOrEmpty(strText))
        {
            var ARR_btStr = new byte[strText.Length];

            for (var i = 0; i < strText.Length; i++)
                ARR_btStr[i] = (byte)strText[i];

            return ARR_btStr;
        }

        return Empty;
    }

    // input:     "e0 cb 4e bf 23 ac", bReverse: false
    // output: { 0xe0, 0xcb, 0x4e, 0xbf, 0x23, 0xac }
    // input:     "e0 cb 4e bf 23 ac", bReverse: true
    // output: { 0xac, 0x23, 0xbf, 0x4e, 0xcb, 0xe0 }
    public static byte[] HexStringToByteArray(string strHex, bool bReverse = false)
    {
        if (!string.IsNullOrWhiteSpace(strHex))
        {
            // The output buffer has one slot per input char, more than any parse can fill, and is
            // trimmed once parsing ends.
            var ARR_bt = new byte[strHex.Length];
            // In reverse mode bytes are stored from the buffer's end backwards, so the first pair
            // parsed lands last.
            var iBtIdx = bReverse ? strHex.Length - 1 : 0;
            for (var i = 0; i < strHex.Length; i++)
            {
                // Spaces are skipped; any other char starts a two-char pair, and a lone char at
                // the very end is ignored.
                if (strHex[i] != ' ' && i + 1 < strHex.Length)
                {
                    // The first pair that fails to parse as hex stops the scan, keeping the bytes
                    // parsed so far.
                    if (byte.TryParse(strHex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, provider: null, out var btVal))
                    {
                        // Steps over the pair's second char so the loop's own increment moves past
                        // the whole pair.
                        i++;
                        ARR_bt[iBtIdx] = btVal;
                        if (bReverse)
                        {
                            if (--iBtIdx < 0)
                                break;
                        }
                        else
                        {
                            if (++iBtIdx >= strHex.Length)
                                break;
                        }
                    }
                    else
                        break;
                }
            }

            byte[] ARR_btRet = null;
            // Trace of "e0 cb" reversed: the index starts at 4, e0 goes to slot 4 and cb to slot
            // 3, and the index ends at 2. Incrementing it to 3 copies slots 3–4, giving {cb, e0}.
            if (bReverse)
            {
                ++iBtIdx;
                ARR_btRet = new byte[ARR_bt.Length - iBtIdx];
                Buffer.BlockCopy(ARR_bt, iBtIdx, ARR_btRet, 0, ARR_btRet.Length);
            }
            else
            {
                // Going forward, the index equals the number of bytes stored.
                ARR_btRet = new byte[iBtIdx];
                Buffer.BlockCopy(ARR_bt, 0, ARR_btRet, 0, ARR_btRet.Length);
            }

            return ARR_btRet;
        }

        return Empty;
    }

    /// <summary>
    /// Turns an ASCII hex digit into its value 0–15 in place, in either case. Any other byte
    /// becomes 0 and the method returns false.
    /// </summary>
    public static bool HexToByte(ref byte btHex)
    {
        if (btHex >= (byte)'a' && btHex <= (byte)'f')
        {
            btHex = (byte)(10 + (btHex - (byte)'a'));
            return true;
        }

        if (btHex >= (byte)'A' && btHex <= (byte)'F')
        {
            btHex = (byte)(10 + (btHex - (byte)'A'));
            return true;
        }

        if (btHex >= (byte)'0' && btHex <= (byte)'9')
        {
            btHex = (byte)(btHex - (byte)'0');
            return true;
        }

        btHex = 0;
        return false;
    }

    // NOTE: Ascii code must be HEX code '0' ~ '9', 'a' ~ 'f', 'A' ~ 'F'
    public static bool HexToByte(char chSrc, out byte btRet)
    {
        // Chars above 0xFF are rejected before the cast, so their low byte cannot pass as a hex
        // digit.
        if ((chSrc & 0xff00) == 0)
        {
            btRet = (byte)chSrc;
            return HexToByte(ref btRet);
        }

        btRet = 0;
        return false;
    }

    /// <summary>
    /// Combines two ASCII hex digits into one byte and ignores the success flags, so an invalid
    /// digit contributes 0: 'a','F' gives 0xAF and 'g','1' gives 0x01.
    /// </summary>
    public static byte HexToByte(byte btHigh, byte btLow)
    {
        HexToByte(ref btHigh);
        HexToByte(ref btLow);

        return (byte)((btHigh << 4) | btLow);
    }

    /// <summary>
    /// Builds a char 0–255 from two hex digit chars. On any invalid digit chRet is reset to 0 and
    /// false is returned.
    /// </summary>
    public static bool HexToChar(char chHigh, char chLow, out char chRet)
    {
        chRet = (char)0;
        if (!HexToByte(chHigh, out var btVal))
            return false;
        chRet = (char)(btVal << 4);

        if (!HexToByte(chLow, out btVal))
        {
            chRet = (char)0;
            return false;
        }

        chRet |= (char)btVal;
        return true;
    }
    /// <summary>
    /// Writes two lowercase hex digits per byte with no separator, so {0x0A,0xFF} gives "0aff";
    /// null gives an empty string.
    /// </summary>
    public static string ByteArrayToHexString(byte[] ARR_btFrom)
    {
        var strHex = string.Empty;
        if (ARR_btFrom != null)
            for (var i = 0; i < ARR_btFrom.Length; i++)
                strHex += $"{ARR_btFrom[i]:x2}";

        return strHex;
    }

    //
    // Summary:
    //     Get byte array (piece)
    //
    public static byte[] ExtractByteArray(byte[] ARR_btFrom, int iStart, int iLen, bool bSkipLeadingZeros = false)
    {
        // With skipping on, leading zeros inside the slice are dropped: start 0 and length 4 on
        // {0,0,7,8} yields {7,8}.
        if (bSkipLeadingZeros)
            while (iLen > 0 && iStart < (iStart + iLen) && ARR_btFrom[iStart] == 0)
            {
                ++iStart;
                --iLen;
            }

        // A slice that is empty or all zeros returns Empty instead of a new array.
        if (iLen > 0)
        {
            var ARR_btRet = new byte[iLen];
            Buffer.BlockCopy(ARR_btFrom, iStart, ARR_btRet, 0, iLen);
            return ARR_btRet;
        }

        return Empty;
    }

    // NOTE: true if check successful
    public static bool IsBitSet(this byte btFlags, byte btFlagToCheck) =>
        (btFlags & btFlagToCheck) != 0;

    // NOTE: true if check successful
    public static bool IsBitSet(this ushort uFlags, ushort uFlagToCheck) =>
        (uFlags & uFlagToCheck) != 0;

    // NOTE: true if check successful
    public static bool IsBitSet(this uint uFlags, uint uFlagToCheck) =>
        (uFlags & uFlagToCheck) != 0;

    #region ReadValue_BE

    /// <summary>
    /// Picks the big-endian reader by T's TypeCode. Unsigned types reuse the signed reader and
    /// reinterpret the bits, so {0xFF,0xFE} read as ushort gives 65534 and read as short gives -2.
    /// Types other than the six integer types throw NotImplementedException. The source must hold
    /// 2, 4 or 8 bytes from the offset.
    /// </summary>
    public static T ReadValue_BE<T>(byte[] ARR_btSrc, int iOffset = 0)
    {
        switch (Type.GetTypeCode(typeof(T)))
        {
            case TypeCode.Int16: return (T)Convert.ChangeType(ReadValue_INT16_BE(ARR_btSrc, iOffset), typeof(T));
            case TypeCode.UInt16: return (T)Convert.ChangeType((ushort)ReadValue_INT16_BE(ARR_btSrc, iOffset), typeof(T));
            case TypeCode.Int32: return (T)Convert.ChangeType(ReadValue_INT32_BE(ARR_btSrc, iOffset), typeof(T));
            case TypeCode.UInt32: return (T)Convert.ChangeType((uint)ReadValue_INT32_BE(ARR_btSrc, iOffset), typeof(T));
            case TypeCode.Int64: return (T)Convert.ChangeType(ReadValue_INT64_BE(ARR_btSrc, iOffset), typeof(T));
            case TypeCode.UInt64: return (T)Convert.ChangeType((ulong)ReadValue_INT64_BE(ARR_btSrc, iOffset), typeof(T));
        }

        throw new NotImplementedException();
    }

    /// <summary>
    /// The bytes are promoted to int before shifting, so {0x12,0x34} gives 0x1234 before the cast
    /// to short.
    /// </summary>
    private static short ReadValue_INT16_BE(byte[] ARR_btSrc, int iOffset = 0) =>
        (short)((ARR_btSrc[iOffset] << 8) | ARR_btSrc[iOffset + 1]);
    private static int ReadValue_INT32_BE(byte[] ARR_btSrc, int iOffset = 0) =>
        (ARR_btSrc[iOffset] << 24) | (ARR_btSrc[iOffset + 1] << 16) | (ARR_btSrc[iOffset + 2] << 8) | ARR_btSrc[iOffset + 3];
    /// <summary>
    /// Each byte is widened to long before shifting, because an int shift count is taken modulo 32
    /// and shifts of 32 or more would otherwise wrap.
    /// </summary>
    private static long ReadValue_INT64_BE(byte[] ARR_btSrc, int iOffset = 0) =>
        ((long)ARR_btSrc[iOffset + 0] << 56) | ((long)ARR_btSrc[iOffset + 1] << 48) | ((long)ARR_btSrc[iOffset + 2] << 40) | ((long)ARR_btSrc[iOffset + 3] << 32) |
        ((long)ARR_btSrc[iOffset + 4] << 24) | ((long)ARR_btSrc[iOffset + 5] << 16) | ((long)ARR_btSrc[iOffset + 6] << 8) | ARR_btSrc[iOffset + 7];

    #endregion

    /// <summary>
    /// Writes the low 2, 4 or 8 bytes of the value, most significant first, for the six integer
    /// types; any other T throws NotImplementedException.
    /// </summary>
    public static void WriteValue_BE<T>(byte[] ARR_btDest, T tValue, int iOffset = 0)
    {
        switch (Type.GetTypeCode(typeof(T)))
        {
            case TypeCode.Int16:
            case TypeCode.UInt16:
            {
                // Every value goes through a 64-bit two's-complement pattern. A ulong is used
                // directly because Convert.ToInt64 would overflow above long.MaxValue, and other
                // types are widened by Convert.ToInt64. An int of -2 becomes 0xFFFFFFFFFFFFFFFE,
                // so the 32-bit branch writes FF FF FF FE.
                ulong ulValue = tValue is ulong ulRaw ? ulRaw : unchecked((ulong)Convert.ToInt64((object)tValue ?? 0));
                ARR_btDest[iOffset + 0] = (byte)(ulValue >> 8);
                ARR_btDest[iOffset + 1] = (byte)(ulValue);
            }
            break;

            case TypeCode.Int32:
            case TypeCode.UInt32:
            {
                ulong ulValue = tValue is ulong ulRaw ? ulRaw : unchecked((ulong)Convert.ToInt64((object)tValue ?? 0));
                ARR_btDest[iOffset + 0] = (byte)(ulValue >> 0x18);
                ARR_btDest[iOffset + 1] = (byte)(ulValue >> 0x10);
                ARR_btDest[iOffset + 2] = (byte)(ulValue >> 0x08);
                ARR_btDest[iOffset + 3] = (byte)(ulValue);
            }
            break;

            case TypeCode.Int64:
            case TypeCode.UInt64:
            {
                ulong ulValue = tValue is ulong ulRaw ? ulRaw : unchecked((ulong)Convert.ToInt64((object)tValue ?? 0));
                ARR_btDest[iOffset + 0] = (byte)(ulValue >> 56);
                ARR_btDest[iOffset + 1] = (byte)(ulValue >> 48);
                ARR_btDest[iOffset + 2] = (byte)(ulValue >> 40);
                ARR_btDest[iOffset + 3] = (byte)(ulValue >> 32);
                ARR_btDest[iOffset + 4] = (byte)(ulValue >> 24);
                ARR_btDest[iOffset + 5] = (byte)(ulValue >> 16);
                ARR_btDest[iOffset + 6] = (byte)(ulValue >> 8);
                ARR_btDest[iOffset + 7] = (byte)(ulValue >> 0);
            }
            break;

            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Fills iLength elements from iOffset with tVal by setting the first one and then copying the
    /// already-filled region onto the region right after it, doubling each copy. Offsets become
    /// byte offsets through Marshal.SizeOf because Buffer.BlockCopy counts bytes and accepts only
    /// arrays of primitive types. Trace for int, offset 2, length 5: the byte range is 8–28, and
    /// copies of 4, 8 and then a clamped 4 bytes fill elements 2–6.
    /// </summary>
    public static void MemSet<T>(T[] DestArray, int iOffset, int iLength, T tVal)
     where T : struct
    {
        DestArray[iOffset] = tVal;
        var iValTypeSz = System.Runtime.InteropServices.Marshal.SizeOf(tVal);

        var iDestOffset = (iOffset + 1) * iValTypeSz;
        iLength = (iOffset + iLength) * iValTypeSz;
        iOffset *= iValTypeSz;

        while (iDestOffset < iLength)
        {
            var iSz = iDestOffset - iOffset;
            // The last copy is clamped so it ends exactly at the end of the fill.
            if (iSz > iLength - iDestOffset)
                iSz = iLength - iDestOffset;

            Buffer.BlockCopy(DestArray, iOffset, DestArray, iDestOffset, iSz);
            iDestOffset += iSz;
        }
    }

    /// <summary>
    /// Decodes the text from the start offset in groups of four alphabet chars, skipping every
    /// other char, including '=' padding and whitespace. A full group gives three bytes. A shorter
    /// final group gives one byte for two chars and two bytes for three, and a lone char gives
    /// none.
    /// </summary>
    public static void DecodeBase64Text(Stream DestStream, string strBase64Text, int iBase64StartOffset = 0)
    {
        var arrBase64 = new byte[4];

        while (iBase64StartOffset < strBase64Text.Length)
        {
            var iGroupStart = iBase64StartOffset;
            arrBase64[0] = Base64_ReadEncodedRawByte(strBase64Text, ref iBase64StartOffset);
            arrBase64[1] = Base64_ReadEncodedRawByte(strBase64Text, ref iBase64StartOffset);
            arrBase64[2] = Base64_ReadEncodedRawByte(strBase64Text, ref iBase64StartOffset);
            arrBase64[3] = Base64_ReadEncodedRawByte(strBase64Text, ref iBase64StartOffset);

            // The reader returns 0 both for 'A' and at the end of the text, so the group's real
            // size is found by counting alphabet chars in the span actually consumed.
            var iCount = Base64_CountEncodedChars(strBase64Text, iGroupStart, iBase64StartOffset);
            if (iCount == 4)
                Base64_WriteToStream(DestStream, arrBase64);
            else
            {
                if (iCount > 1)
                    DestStream.WriteByte((byte)((arrBase64[0] << 2) | (arrBase64[1] >> 4))); // 6 + 2
                if (iCount > 2)
                    DestStream.WriteByte((byte)((arrBase64[1] << 4) | (arrBase64[2] >> 2))); // 4 + 4
            }
        }
    }

    /// <summary>
    /// Counts the chars in the half-open range from start to end that belong to the Base64
    /// alphabet.
    /// </summary>
    private static int Base64_CountEncodedChars(string strSrcText, int iStart, int iEnd)
    {
        var iCount = 0;
        for (var i = iStart; i < iEnd; i++)
            if (ToBase64Value(strSrcText[i]).HasValue)
                ++iCount;
        return iCount;
    }

    /// <summary>
    /// Advances past non-alphabet chars and returns the next 6-bit value, or 0 when the text runs
    /// out, leaving the index at the end.
    /// </summary>
    private static byte Base64_ReadEncodedRawByte(string strSrcText, ref int iIdx)
    {
        while (iIdx < strSrcText.Length)
        {
            byte? btBase64 = ToBase64Value(strSrcText[iIdx++]);
            if (btBase64.HasValue)
                return btBase64.Value;
        }

        return 0;
    }

    /// <summary>
    /// ToBase64Value
    /// </summary>
    public static byte? ToBase64Value(char chBase64Encoded) =>
        (chBase64Encoded & 0xff00) == 0 ?
            ToBase64Value((byte)chBase64Encoded) : null;

    // get raw value from base64 encoded text
    public static byte? ToBase64Value(byte btBase64Encoded) =>
        // Upper case alphabet (0 ~ 25)
        btBase64Encoded >= 'A' && btBase64Encoded <= 'Z' ? (byte)(btBase64Encoded - 'A') :
        // lower case alphabat (26 ~ 51)
        btBase64Encoded >= 'a' && btBase64Encoded <= 'z' ? (byte)(26 + (btBase64Encoded - 'a')) :
        // digit numbers (52 ~ 61)
        btBase64Encoded >= '0' && btBase64Encoded <= '9' ? (byte)(52 + (btBase64Encoded - '0')) :
        // plus, slash (62, 63)
        btBase64Encoded == '+' ? (byte)62 :
        btBase64Encoded == '/' ? (byte)63 :
        // none
                                 null;

    /// <summary>
    /// Decodes bytes from the offset up to the exclusive upper bound and keeps 1–3 leftover values
    /// in SavedPartialBlob for the next call, creating the blob on first need. A leftover from an
    /// earlier call is first completed with values from this chunk. If the chunk ends before four
    /// values are gathered, the method returns and keeps them. After the last chunk,
    /// FlushBase64ToStream emits what remains.
    /// </summary>
    public static void DecodeBase64ToStream(Stream DestStream, byte[] ARR_btData, int iOffset, int iOffsetUpperBound, ref IChBlob SavedPartialBlob)
    {
        if (SavedPartialBlob != null && SavedPartialBlob.Length > 0)
        {
            // NOTE: if partial saved pieces found (length should be MOD 4), try to get read remaining bytes
            while (SavedPartialBlob.Length < 4 &&
                    Base64_ReadEncodedRawByte(ARR_btData, ref iOffset, iOffsetUpperBound, out var btBase64))
                SavedPartialBlob.Append(btBase64);

            // NOTE: end-of-data. stop now.
            if (SavedPartialBlob.Length < 4)
                return;

            // Writes the completed group and empties the blob, so the append at the end starts
            // from position 0.
            Base64_WriteToStream(DestStream, SavedPartialBlob.GetBytes(out _));
            SavedPartialBlob.ResetLength();
        }

        // Holds the values of the group being built; only complete groups of four are written
        // here.
        var iSaveLength = 0;
        var ARR_btBase64 = new byte[4];
        while (Base64_ReadEncodedRawByte(ARR_btData, ref iOffset, iOffsetUpperBound, out var btBase64))
        {
            ARR_btBase64[iSaveLength++] = btBase64;
            if (iSaveLength == 4)
            {
                Base64_WriteToStream(DestStream, ARR_btBase64);
                iSaveLength = 0;
            }
        }

        // NOTE: process remaining bytes later
        if (iSaveLength > 0)
        {
            if (SavedPartialBlob == null)
                SavedPartialBlob = new IChBlob(256);

            // For example, a chunk with six alphabet chars writes three bytes and saves two values
            // for the next call.
            SavedPartialBlob.Append(ARR_btBase64, 0, iSaveLength);
        }
    }

    /// <summary>
    /// Unlike the string reader, this one signals the end of data with false, so the chunked
    /// decoder needs no separate count.
    /// </summary>
    private static bool Base64_ReadEncodedRawByte(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound, out byte btRead)
    {
        while (iOffset < iOffsetUpperBound)
        {
            byte? btRaw64 = ToBase64Value(ARR_btData[iOffset++]);
            if (btRaw64.HasValue)
            {
                btRead = btRaw64.Value;
                return true;
            }
        }

        btRead = 0;
        return false;
    }

    /// <summary>
    /// Packs four 6-bit values into three bytes; the byte casts drop any bits shifted past 8.
    /// Values 19, 22, 5, 46 give 76|1 = 77, 96|1 = 97 and 64|46 = 110.
    /// </summary>
    private static void Base64_WriteToStream(Stream DestStream, byte[] ARR_btRawBase64)
    {
        if (ARR_btRawBase64 == null)
            return;

        // Reconstruct bits from base64 raw values
        // FROM:    XXXXXXXX | XXXXXXXX | XXXXXXXX
        // TO:      [6C    ] [6C    ] [6C    ] [6C    ]
        DestStream.WriteByte((byte)((ARR_btRawBase64[0] << 2) | (ARR_btRawBase64[1] >> 4))); // 6 + 2
        DestStream.WriteByte((byte)((ARR_btRawBase64[1] << 4) | (ARR_btRawBase64[2] >> 2))); // 4 + 4
        DestStream.WriteByte((byte)((ARR_btRawBase64[2] << 6) | (ARR_btRawBase64[3]))); // 2 + 6
    }

    /// <summary>
    /// Writes the values still held in the saved blob after the last chunk and returns how many
    /// were left (0–3). Two values yield one byte and three yield two, as for a short final group,
    /// while one value yields its six bits shifted to the top of a byte. The blob is emptied
    /// whenever it held anything.
    /// </summary>
    public static int FlushBase64ToStream(Stream DestStream, IChBlob SavedPartialBlob)
    {
        var iRemains = 0;
        if (SavedPartialBlob != null && (iRemains = SavedPartialBlob.Length) > 0)
        {
            switch (iRemains)
            {
                case 1:
                    DestStream.WriteByte((byte)(SavedPartialBlob.GetByteAt(0) << 2));
                    break;
                case 2:
                    DestStream.WriteByte((byte)((SavedPartialBlob.GetByteAt(0) << 2) | (SavedPartialBlob.GetByteAt(1) >> 4))); // 6 + 2
                    break;
                case 3:
                    {
                        var btEntry = SavedPartialBlob.GetByteAt(1);
                        DestStream.WriteByte((byte)((SavedPartialBlob.GetByteAt(0) << 2) | (btEntry >> 4))); // 6 + 2
                        DestStream.WriteByte((byte)((btEntry << 4) | (SavedPartialBlob.GetByteAt(2) >> 2))); // 4 + 4
                    }
                    break;
            }
            SavedPartialBlob.ResetLength();
        }

        return iRemains;
    }

    /// <summary>
    /// Wraps the whole array as an IBuffer with AsBuffer and lets CryptographicBuffer encode it.
    /// </summary>
    public static string EncodeToBase64String(byte[] ARR_btSource) =>
        CryptographicBuffer.EncodeToBase64String(ARR_btSource.AsBuffer());


    /// <summary>
    /// A non-positive length returns an empty string before any buffer view is made.
    /// </summary>
    public static string EncodeToBase64String(byte[] ARR_btSource, int iOffset, int iLength)
    {
        if (iLength <= 0)
            return string.Empty;

        return CryptographicBuffer.EncodeToBase64String(ARR_btSource.AsBuffer(iOffset, iLength));
    }

    public static byte[] DecodeFromBase64String(string strBase64) =>
        CryptographicBuffer.DecodeFromBase64String(strBase64).ToArray();

    public static string EncodeToHexString(byte[] ARR_btSource) =>
        CryptographicBuffer.EncodeToHexString(ARR_btSource.AsBuffer());

    /// <summary>
    /// Splits the hex output into chunks of iChunkSize bytes, with strChunkMark between them: bytes
    /// 01 to 05 with size 2 and mark " " give "0102 0304 05". A size of 0 or less gives one
    /// unbroken string, and null or empty input gives an empty string.
    /// </summary>
    public static string EncodeToHexStringChunks(this byte[] ARR_btSource, int iChunkSize = 0/* 0 if do not split */, string strChunkMark = "")
    {
        if (ARR_btSource == null || ARR_btSource.Length == 0)
            return string.Empty;

        if (iChunkSize > 0)
        {
            var strHexChunk = string.Empty;
            int iOffset = 0, iChunkLen = 0;
            while (iOffset < ARR_btSource.Length)
            {
                if (iOffset > 0)
                    strHexChunk += strChunkMark;

                iChunkLen = Math.Min(iChunkSize, ARR_btSource.Length - iOffset);
                strHexChunk += EncodeToHexString(ARR_btSource, iOffset, iChunkLen);
                iOffset += iChunkLen;
            }

            return strHexChunk;
        }

        return EncodeToHexString(ARR_btSource);
    }

    public static string EncodeToHexString(byte[] ARR_btSource, int iOffset, int iLength)
    {
        if (iLength <= 0)
            return string.Empty;

        return CryptographicBuffer.EncodeToHexString(ARR_btSource.AsBuffer(iOffset, iLength));
    }

    public static byte[] DecodeFromHexString(string strHex) =>
        CryptographicBuffer.DecodeFromHexString(strHex).ToArray();

    /// <summary>
    /// URL-decodes a chunk of bytes into the stream: "%XY" becomes one byte, '+' becomes a space,
    /// bytes up to and including space are dropped and others are copied. A '%' too close to the
    /// chunk's end to have both digits is saved, with what follows, in SavedPartialBlob and
    /// finished on the next call. Invalid hex digits decode as 0 here.
    /// </summary>
    public static void UrlDecode(Stream DestStream, byte[] ARR_btData, int iOffset, int iOffsetUpperBound, ref IChBlob SavedPartialBlob)
    {
        if (SavedPartialBlob != null && SavedPartialBlob.Length > 0)
        {
            // Fills the saved sequence up to 3 bytes, '%' plus two digits: a chunk ending in "%4"
            // followed by one starting "1x" writes 0x41 and then 'x'.
            while (iOffset < iOffsetUpperBound && SavedPartialBlob.Length < 3)
                SavedPartialBlob.Append(ARR_btData[iOffset++]);

            // The chunk was too short to finish the sequence, so it stays saved for the next call.
            if (SavedPartialBlob.Length < 3)
                return;

            DestStream.WriteByte(HexToByte(SavedPartialBlob.GetByteAt(1), SavedPartialBlob.GetByteAt(2)));
            SavedPartialBlob.ResetLength();
        }

        while (iOffset < iOffsetUpperBound)
        {
            if (ARR_btData[iOffset] == ASCII.CHAR_PERCNT)
            {
                // NOTE: '%' data should have rest 2 bytes
                if (iOffset + 2 < iOffsetUpperBound)
                {
                    DestStream.WriteByte(HexToByte(ARR_btData[iOffset + 1], ARR_btData[iOffset + 2]));
                    iOffset += 3;
                }
                else
                {
                    if (SavedPartialBlob == null)
                        SavedPartialBlob = new IChBlob(256);
                    SavedPartialBlob.Append(ARR_btData, iOffset, iOffsetUpperBound - iOffset);
                    break;
                }
            }
            else if (ARR_btData[iOffset] == ASCII.CHAR_PLUS)
            {
                DestStream.WriteByte(ASCII.CHAR_SP);
                iOffset++;
            }
            else
            {
                if (ARR_btData[iOffset] > ASCII.CHAR_SP)
                    DestStream.WriteByte(ARR_btData[iOffset]);
                iOffset++;
            }
        }
    }

    /// <summary>
    /// Decodes the string in one pass. It stops at the first char above 0xFF, or at a '%' not
    /// followed by two valid hex digits, and keeps what was decoded before. "a%41+b" gives the
    /// bytes 'a', 0x41, ' ', 'b'. Returns null for null or empty input or when no bytes result.
    /// </summary>
    public static byte[] UrlDecode(string strEncoded)
    {
        if (!string.IsNullOrEmpty(strEncoded))
        {
            Byte btHigh, btLow;
            var blob = new IChBlob(256);
            for (var i = 0; i < strEncoded.Length; i++)
            {
                if ((strEncoded[i] & 0xff00) != 0)
                    break;

                if (strEncoded[i] == 0x25) // '%'
                {
                    if (i + 2 >= strEncoded.Length ||
                        !HexToByte(strEncoded[i + 1], out btHigh) ||
                        !HexToByte(strEncoded[i + 2], out btLow))
                        break;

                    blob.Append((byte)((btHigh << 4) | btLow));
                    i += 2;
                }
                else if (strEncoded[i] == 0x2B) // '+'
                    blob.Append((byte)0x20); // ' '
                else if (strEncoded[i] > 0x20)
                    blob.Append((byte)strEncoded[i]);
            }

            return blob.Length > 0 ? blob.DetachByteArray(true) : null;
        }

        return null;
    }

    #region Hex dump

    /// <summary>
    /// Dumps the whole array by passing its full length as the upper bound.
    /// </summary>
    public static void PrintAsHexDisplayLines(byte[] ARR_btSource, Action<string> PrintHexLineFunc)
        => PrintAsHexDisplayLines(ARR_btSource, 0, ARR_btSource.Length, PrintHexLineFunc);

    /// <summary>
    /// Formats bytes from the offset up to the exclusive bound as lines of 16: each byte as two hex
    /// digits and a space, an extra space after the eighth byte, then a column of printable ASCII
    /// 32–126 with '.' for all others. The hex part of a full line is 49 chars and is padded to 53,
    /// so the char column lines up on short lines too. A final partial line is still printed.
    /// </summary>
    public static void PrintAsHexDisplayLines(byte[] ARR_btSource, int iOffset, int iOffsetUpperBound, Action<string> PrintHexLineFunc)
    {
        var strLine = string.Empty;
        var strChars = string.Empty;
        var iCountInLine = 0;
        while (iOffset < iOffsetUpperBound)
        {
            strLine += ARR_btSource[iOffset].ToString("x2") + " ";
            strChars += (ARR_btSource[iOffset] >= 32 && ARR_btSource[iOffset] <= 126) ? (char)ARR_btSource[iOffset] : '.';
            if (++iCountInLine == 8)
                strLine += " ";
            if (iCountInLine == 16)
            {
                PrintHexLineFunc(strLine.PadRight(53) + strChars);
                strLine = strChars = string.Empty;
                iCountInLine = 0;
            }
            iOffset++;
        }

        if (!string.IsNullOrEmpty(strLine))
            PrintHexLineFunc(strLine.PadRight(53) + strChars);
    }

    /// <summary>
    /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol, and
    /// the same holds for the two methods below.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void DEBUG_HexDump(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
    {
        PrintAsHexDisplayLines(ARR_btData, iOffset, iOffsetUpperBound, (strLine) =>
        {
        });
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void DEBUG_HexDump(byte[] ARR_btData)
    {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void DEBUG_HexDumpAsByteArray(byte[] ARR_btData)
    {
        string strHexDump = "\t";
        for (int i = 0; i < ARR_btData.Length; i++)
        {
            strHexDump += $"0x{ARR_btData[i]:x2}, ";
            if ((i + 1) % 16 == 0)
            {
                strHexDump = "\t";
            }
        }
    }

    #endregion
}
