/*
 * Decodes a stream of byte chunks in a chosen code page into strings. Trailing bytes of a
 * multibyte character split across chunks are held back so the next call can complete them.
 * SetCharacterEncoding picks a converter and clears held bytes. The multibyte converters scan each
 * chunk, pass an incomplete tail to SaveLastBytes and decode the rest, while InsertSavedBytes
 * prepends held bytes on the next call. Flush decodes whatever is still held; because this state
 * lives on the instance, one instance serves one stream and calls must not overlap.
 */
using System;
using System.Text;
using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Text
{
    public class IChWideTextBuffer
    {
        /// <summary>
        /// Converter applied to each incoming chunk; SetCharacterEncoding replaces it.
        /// </summary>
        public CharacterEncoding.ConvertHandler Convert
        {
            get
            {
                return m_ConvertFunc;
            }
            set
            {
                m_ConvertFunc = value;
            }
        }

        public CharacterEncoding.CodePage CodePage
        {
            get
            {
                return (CharacterEncoding.CodePage)m_uCodePage;
            }
        }

        /// <summary>
        /// Tail bytes held from the last chunk; only the first m_iSavedBytes entries are
        /// meaningful.
        /// </summary>
        private byte[] m_ARR_btSaved;
        /// <summary>
        /// Reused scratch array that holds the saved bytes followed by the new chunk; it grows only
        /// when too small.
        /// </summary>
        private byte[] m_ARR_btTempDecodeSrc;
        private int m_iSavedBytes;
        private uint m_uCodePage;

        /// <summary>
        /// Until an encoding is set, chunks are converted raw, with no bytes held.
        /// </summary>
        public CharacterEncoding.ConvertHandler m_ConvertFunc = CharacterEncoding.GetAsUnicodeString_RAW;

        /// <summary>
        /// Code page numbers that get their own boundary scanners instead of the generic DBCS or
        /// SBCS path.
        /// </summary>
        private const uint _CONST_uCodePage_JIS_0208_0212 = 20932;
        private const uint _CONST_uCodePage_EUC_JP = 51932;
        private const uint _CONST_uCodePage_GB18030 = 54936;
        private const uint _CONST_uCodePage_UTF7 = 65000;

        /// <summary>
        /// Scanner contract: returns how many tail bytes it saved as incomplete, or 0.
        /// </summary>
        private delegate int DecodeCallback(byte[] ARR_btSrc, int iOffset, int iSize);

        public IChWideTextBuffer()
        {
        }

        public IChWideTextBuffer(CharacterEncoding.CodePage enCodePage)
        {
            SetCharacterEncoding(enCodePage);
        }

        public string Flush()
        {
            // Converters that never save bytes, such as the table and raw converters, leave
            // nothing to flush here.
            if (m_ConvertFunc != null && m_ARR_btSaved != null && m_iSavedBytes > 0)
			{
				int iSavedBytes = m_iSavedBytes;
				// The count is reset before decoding, so the buffer reads as empty afterwards even
				// if decoding yields nothing.
				m_iSavedBytes = 0;
				return m_uCodePage == (uint)CharacterEncoding.CodePage.utf8 ? System.Text.Encoding.UTF8.GetString(m_ARR_btSaved, 0, iSavedBytes) : ByteArrayToString(m_ARR_btSaved, 0, iSavedBytes);
			}

            return string.Empty;
        }

        public bool IsEmpty()
        {
            return m_iSavedBytes <= 0;
        }

        //인코딩 설정 전에 IChWideTextBuffer.Convert 대신 Decode_XXX()를 진행 중이 아님을 확인 해 줘야 함.
        public void SetCharacterEncoding(CharacterEncoding.CodePage enCodePage)
        {
            CharacterEncoding.ConvertHandler ConvertFunc = null;
            m_uCodePage = (uint)enCodePage;
            // Bytes held under the previous encoding are discarded.
            m_iSavedBytes = 0;
            switch (enCodePage)
            {
                case CharacterEncoding.CodePage.utf8:
                    ConvertFunc = Decode_UTF8;
                    break;

                case CharacterEncoding.CodePage.us_ascii_dos:
                    // For these three, the built-in table converter is used only when the system
                    // lacks the code page; otherwise ConvertFunc stays null and the system path
                    // below applies.
                    if (UnicodeHelper.IsValidCodePage(m_uCodePage) == false)
                        ConvertFunc = CharacterEncoding.GetAsUnicodeString_CP437;
                    break;
                case CharacterEncoding.CodePage.central_european:
                    if (UnicodeHelper.IsValidCodePage(m_uCodePage) == false)
                        ConvertFunc = CharacterEncoding.GetAsUnicodeString_Win1250;
                    break;
                case CharacterEncoding.CodePage.western_european:
                    if (UnicodeHelper.IsValidCodePage(m_uCodePage) == false)
                        ConvertFunc = CharacterEncoding.GetAsUnicodeString_Win1252;
                    break;
            }

            if (ConvertFunc == null)
            {
                // For a system code page the default is a stateless single-byte decode. Known
                // multibyte layouts get a scanner: 20932 and 51932 use the EUC-JP scanner, 54936
                // the GB18030 scanner, 65000 the UTF-7 handling, and others are chosen by IsDBCS.
                if (UnicodeHelper.IsValidCodePage(m_uCodePage))
                {
                    ConvertFunc = Decode_SBCS;
                    switch (m_uCodePage)
                    {
                        case _CONST_uCodePage_JIS_0208_0212:
                        case _CONST_uCodePage_EUC_JP:
                            ConvertFunc = Decode_EUC_JP;
                            break;
                        case _CONST_uCodePage_GB18030:
                            ConvertFunc = Decode_GB18030;
                            break;
                        case _CONST_uCodePage_UTF7:
                            ConvertFunc = Decode_UTF7;
                            break;
                        default:
                            if (UnicodeHelper.IsDBCS(m_uCodePage))
                            {
                                ConvertFunc = Decode_DBCS;
                            }
                            break;
                    }
                }
                else
                {
                    // Code pages the system does not know fall back to raw conversion, with no
                    // bytes held.
                    ConvertFunc = CharacterEncoding.GetAsUnicodeString_RAW;
                }
            }

            m_ConvertFunc = ConvertFunc;
        }

        private string ByteArrayToString(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            return UnicodeHelper.MultiByteArrayToString(m_uCodePage, ARR_btSrc, iOffset, iSize);
        }

        private string Decode_SBCS(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            return ByteArrayToString(ARR_btSrc, iOffset, iSize);
        }

        /// <summary>
        /// Prepends held bytes, lets the scanner save an incomplete tail, and decodes the
        /// remainder. Example: the DBCS chunk 41 B0 ends with a lone lead byte B0; the scanner
        /// saves it and returns 1, 41 is decoded, and the next chunk's trail byte completes the
        /// character.
        /// </summary>
        private string DecodeCallback_BASE(DecodeCallback DecodeFunc, byte[] ARR_btSrc, int iOffset, int iSize)
        {
	        if (m_iSavedBytes > 0) //Insert saved bytes
	        {
		        InsertSavedBytes(ref ARR_btSrc, ref iOffset, ref iSize);
	        }

	        int iLeadingBytes = DecodeFunc.Invoke(ARR_btSrc, iOffset, iSize);
	        if(iLeadingBytes > 0)
	        {
		        iSize -= iLeadingBytes;
	        }

            if (iSize > 0)
            {
                // If decoding the remaining bytes returns nothing, they are all held together with
                // the tail, and SaveLastBytes overwrites the tail the scanner saved.
                string strDecoded = ByteArrayToString(ARR_btSrc, iOffset, iSize);
                if (string.IsNullOrEmpty(strDecoded) == false) // Successfully converted. We are done.
		        {
			        return strDecoded;	
		        }

		        //ByteArrayToString returned empty.
                
		        //Saving all bytes other than leading bytes is redundant because leading bytes are groupped by the current SaveLastBytes() implementation.
		        SaveLastBytes(ARR_btSrc, iOffset, iSize + iLeadingBytes);
            }

            return string.Empty;
        }

        private string Decode_DBCS(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            return DecodeCallback_BASE(DecodeCallback_DBCS, ARR_btSrc, iOffset, iSize);
        }

        private int DecodeCallback_DBCS(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            // Any byte with bit 7 set counts as a lead byte and its trail byte is skipped; a lead
            // byte in the last position is saved and reported.
            for (int k = iOffset, j = iOffset + iSize; k < j; k++)
            {
                if ((ARR_btSrc[k] & 0x80) != 0)
                {
                    if ((k + 1) < j)
                    {
                        ++k;
                    }
                    else
                    {
                        SaveLastBytes(ARR_btSrc, k, 1);
                        return 1;
                    }
                }
            }
            return 0;
        }

        private string Decode_EUC_JP(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            return DecodeCallback_BASE(DecodeCallback_EUC_JP, ARR_btSrc, iOffset, iSize);
        }

        private int DecodeCallback_EUC_JP(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            // 0x8F starts a 3-byte sequence and any other high byte a 2-byte one. Example: a chunk
            // ending 8F A1 has k+2 equal to the end, so both bytes are saved and 2 is returned.
            for (int k = iOffset, j = iOffset + iSize; k < j; k++)
            {
                if ((ARR_btSrc[k] & 0x80) != 0)
                {
                    if (ARR_btSrc[k] == 0x8f)//3Byte
                    {
                        if ((k + 2) < j)
                        {
                            k += 2;
                            continue;
                        }
                    }
                    else if ((k + 1) < j)
                    {
                        ++k;
                        continue;
                    }

                    //1Byte or 2Byte saved to buffer.
                    j = j - k;
                    SaveLastBytes(ARR_btSrc, k, j);
                    return j;
                }
            }
            return 0;
        }

        private string Decode_GB18030(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            return DecodeCallback_BASE(DecodeCallback_GB18030, ARR_btSrc, iOffset, iSize);
        }

        private int DecodeCallback_GB18030(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            // A high lead byte followed by a digit byte 0x30 to 0x39 opens a 4-byte sequence; any
            // other follower makes a 2-byte one. When a 4-byte sequence is cut off, k steps back
            // to the lead so saving starts there. Example: a chunk ending 81 30 81 saves those
            // three bytes.
            for (int k = iOffset, j = iOffset + iSize; k < j; k++)
            {
                if ((ARR_btSrc[k] & 0x80) != 0)//multibyte lead byte
                {
                    if ((k + 1) < j)
                    {
                        //Check last or second to last
                        ++k;                            
                        if (ARR_btSrc[k] >= 0x30 && ARR_btSrc[k] <= 0x39)
                        {
                            //4Byte
                            if ((k + 2) < j)
                            {
                                k += 2;
                                continue;
                            }
                            --k;
                        }
                        else
                        {
	                        //2Byte
                            continue;
                        }	
                    }

                    //1Byte or 3Byte saved to buffer.
                    j = j - k;
                    SaveLastBytes(ARR_btSrc, k, j);
                    return j;
                }//if multibyte lead byte(bit 8 is set)
            }//For
            return 0;
        }

        private string Decode_UTF7(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            if (m_iSavedBytes > 0)
            {
                InsertSavedBytes(ref ARR_btSrc, ref iOffset, ref iSize);
            }

            byte btLast = 0;
            int last = iOffset + iSize - 1;
            // Walks back over trailing Base64 letters, digits and '/'; if that run is preceded by
            // '+', a shifted sequence may still be open. Example: a b + A G E stops on '+', holds
            // four bytes, and decodes only "ab".
            for (; last >= iOffset; --last)
            {
                btLast = ARR_btSrc[last];
                if ((btLast >= 0x41 && btLast <= 0x5a) ||
                     (btLast >= 0x61 && btLast <= 0x7a) ||
                     (btLast >= 0x30 && btLast <= 0x39) ||
                     btLast == 0x2f)
                {
                     continue;
                }
		        break;
            }
            // When every byte is in the set, last falls below the start; clamping keeps it in
            // range, and since the first byte is then not '+', nothing is held.
            if(last < iOffset)
            {
	             last = iOffset;
            }
            if(btLast == 0x2b)//'+'
            {
	             SaveLastBytes(ARR_btSrc, last, iOffset + iSize - last);
	             iSize = last - iOffset;
            }

            return iSize <= 0 ? string.Empty : ByteArrayToString(ARR_btSrc, iOffset, iSize);
        }

        private string Decode_UTF8(byte[] ARR_btSrc, int iOffset, int iSize)
        {
            if (m_iSavedBytes > 0)
            {
                InsertSavedBytes(ref ARR_btSrc, ref iOffset, ref iSize);
            }

            int j = iOffset + iSize;
            for (int k = iOffset; k < j; k++)
            {
                byte btCheck = ARR_btSrc[k];
                if ((btCheck & 0x80) != 0)//multibyte lead byte
                {
                    //2-6 Bytes
                    int iMultiByteLength = 0;
                    // Counts the 1 bits below the top bit to get the number of continuation bytes:
                    // 0xE3 (1110 0011) gives 2, while a stray continuation byte gives 0 and is
                    // stepped over alone.
                    for (int iIndex = 1; iIndex < 7; iIndex++)
                    {
                        if ((btCheck << iIndex & 0x80) == 0)
                        {
                            break;
                        }
                        iMultiByteLength++;
                    }

                    // If the lead byte's last continuation byte lies past the end, the tail from
                    // the lead is held. Example: 41 E3 81 holds E3 81 and decodes only "A".
                    if ((k + iMultiByteLength) >= j)
                    {
                        j -= k;
                        SaveLastBytes(ARR_btSrc, k, j);
                        iSize -= j;
                        break;
                    }
                    k += iMultiByteLength;
                }
            }
            // UTF-8 is decoded by the framework decoder rather than the code page path.
            return iSize <= 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(ARR_btSrc, iOffset, iSize);
        }

        private void SaveLastBytes(byte[] ARR_btSave, int iOffset, int iSize)
        {
            // Replaces any bytes already held; the array grows only when too small and is never
            // shrunk.
            if (m_ARR_btSaved == null || iSize > m_ARR_btSaved.Length)
            {
                m_ARR_btSaved = new byte[iSize];
            }
            System.Buffer.BlockCopy(ARR_btSave, iOffset, m_ARR_btSaved, 0, iSize);
            m_iSavedBytes = iSize;
        }

        //ReEntrancy : release purpose
        private void InsertSavedBytes(ref byte[] ARR_btSrc, ref int iOffset, ref int iSize)
        {
            // On return the caller's array, offset and size refer to the scratch array, with held
            // bytes first, then the chunk, at offset 0.
            if (m_iSavedBytes <= 0)
            {
                return;
            }

            if (m_ARR_btTempDecodeSrc == null || iSize + m_iSavedBytes > m_ARR_btTempDecodeSrc.Length)
            {
                m_ARR_btTempDecodeSrc = new byte[iSize + m_iSavedBytes];
            }

            System.Buffer.BlockCopy(m_ARR_btSaved, 0, m_ARR_btTempDecodeSrc, 0, m_iSavedBytes);
            System.Buffer.BlockCopy(ARR_btSrc, iOffset, m_ARR_btTempDecodeSrc, m_iSavedBytes, iSize);
            iOffset = 0;
            iSize = iSize + m_iSavedBytes;
            ARR_btSrc = m_ARR_btTempDecodeSrc;
            // Resetting the count keeps the held bytes from being inserted twice; the scratch
            // array stays separate from m_ARR_btSaved, so a later SaveLastBytes can copy out of
            // it.
            m_iSavedBytes = 0;
        }
    }
}
