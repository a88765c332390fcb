/*
 * Stand-in for the kernel32.dll code-page calls that ValvoVia.UnicodeHelper imports
 * (MultiByteToWideChar, WideCharToMultiByte, IsValidCodePage, GetCPInfoExW, EnumSystemCodePagesW),
 * done with iconv so that the program's text decoding runs on Linux. Built as libkernel32.dll.so.
 */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

#define MAX_DEFAULTCHAR 2
#define MAX_LEADBYTES 12
#define MAX_PATH 260

typedef struct
{
	uint32_t MaxCharSize;
	uint8_t DefaultChar[MAX_DEFAULTCHAR];
	uint8_t LeadBytes[MAX_LEADBYTES];
	WCHAR UnicodeDefaultChar;
	uint32_t CodePage;
	WCHAR CodePageName[MAX_PATH];
} CPINFOEXW;

typedef int (*CODEPAGE_ENUMPROCW)(const WCHAR *);

static const uint32_t s_code_pages[] = {
	437, 737, 775, 850, 852, 855, 857, 860, 861, 862, 863, 864, 865, 866, 869, 874, 932, 936, 949, 950,
	1250, 1251, 1252, 1253, 1254, 1255, 1256, 1257, 1258, 1361, 20127, 20866, 20932, 21866,
	28591, 28592, 28593, 28594, 28595, 28596, 28597, 28598, 28599, 28603, 28605, 50220, 51932, 51949, 54936,
	65000, 65001
};

static const char *code_page_name(uint32_t code_page, char *buf, size_t size)
{
	switch (code_page)
	{
	case 1200: return "UTF-16LE";
	case 1201: return "UTF-16BE";
	case 1361: return "JOHAB";
	case 20127: return "ASCII";
	case 20866: return "KOI8-R";
	case 21866: return "KOI8-U";
	case 20932: case 51932: return "EUC-JP";
	case 50220: return "ISO-2022-JP";
	case 51949: return "EUC-KR";
	case 54936: return "GB18030";
	case 65000: return "UTF-7";
	case 65001: return "UTF-8";
	}
	if (code_page >= 28591 && code_page <= 28605)
		snprintf(buf, size, "ISO-8859-%u", code_page - 28590);
	else
		snprintf(buf, size, "CP%u", code_page);
	return buf;
}

static iconv_t open_code_page(uint32_t code_page, int to_code_page)
{
	char buf[32];
	const char *name = code_page_name(code_page, buf, sizeof(buf));
	return to_code_page ? iconv_open(name, "UTF-16LE") : iconv_open("UTF-16LE", name);
}

/* Converts in whole; a NULL output only counts. Bytes that do not convert become the replacement. */
static size_t convert(iconv_t cd, const char *in, size_t in_len, size_t in_unit, char *out, size_t out_size,
	const char *replacement, size_t replacement_len)
{
	char scratch[256];
	size_t total = 0;
	char *in_p = (char *)in;

	iconv(cd, NULL, NULL, NULL, NULL);
	while (in_len > 0)
	{
		char *out_p = out ? out + total : scratch;
		size_t out_left = out ? out_size - total : sizeof(scratch);
		size_t before = out_left;
		size_t r = iconv(cd, &in_p, &in_len, &out_p, &out_left);
		total += before - out_left;
		if (r != (size_t)-1)
			break;
		if (errno == E2BIG)
		{
			if (out)
				return 0;
			continue;
		}
		/* EILSEQ or EINVAL: an unconvertible or incomplete unit */
		if (out && out_size - total < replacement_len)
			return 0;
		if (out)
			memcpy(out + total, replacement, replacement_len);
		total += replacement_len;
		in_p += in_unit;
		in_len -= in_len < in_unit ? in_len : in_unit;
	}
	if (in_len == 0)
	{
		char *out_p = out ? out + total : scratch;
		size_t out_left = out ? out_size - total : sizeof(scratch);
		size_t before = out_left;
		iconv(cd, NULL, NULL, &out_p, &out_left);
		total += before - out_left;
	}
	return total;
}

int IsValidCodePage(uint32_t code_page)
{
	iconv_t cd = open_code_page(code_page, 0);
	if (cd == (iconv_t)-1)
		return 0;
	iconv_close(cd);
	return 1;
}

int MultiByteToWideChar(uint32_t code_page, uint32_t flags, const char *mb, int mb_len, WCHAR *wide, int wide_len)
{
	static const char replacement[] = { (char)0xFD, (char)0xFF }; /* U+FFFD */
	iconv_t cd = open_code_page(code_page, 0);
	size_t bytes;
	(void)flags;
	if (cd == (iconv_t)-1 || mb == NULL)
		return 0;
	if (mb_len < 0)
		mb_len = (int)strlen(mb) + 1;
	bytes = convert(cd, mb, (size_t)mb_len, 1, wide_len > 0 ? (char *)wide : NULL, (size_t)wide_len * 2,
		replacement, sizeof(replacement));
	iconv_close(cd);
	return (int)(bytes / 2);
}

int WideCharToMultiByte(uint32_t code_page, uint32_t flags, const WCHAR *wide, int wide_len, char *mb, int mb_len,
	const char *default_char, int *used_default_char)
{
	iconv_t cd = open_code_page(code_page, 1);
	size_t bytes;
	(void)flags;
	if (used_default_char)
		*used_default_char = 0;
	if (cd == (iconv_t)-1 || wide == NULL)
		return 0;
	if (wide_len < 0)
	{
		wide_len = 0;
		while (wide[wide_len++] != 0) {}
	}
	bytes = convert(cd, (const char *)wide, (size_t)wide_len * 2, 2, mb_len > 0 ? mb : NULL, (size_t)mb_len,
		default_char ? default_char : "?", 1);
	iconv_close(cd);
	return (int)bytes;
}

int GetCPInfoExW(uint32_t code_page, uint32_t flags, CPINFOEXW *info)
{
	char buf[32], text[MAX_PATH];
	size_t i;
	(void)flags;
	if (!IsValidCodePage(code_page))
		return 0;
	memset(info, 0, sizeof(*info));
	info->CodePage = code_page;
	snprintf(text, sizeof(text), "%-5u (%s)", code_page, code_page_name(code_page, buf, sizeof(buf)));
	for (i = 0; text[i] != 0 && i < MAX_PATH - 1; i++)
		info->CodePageName[i] = (WCHAR)(unsigned char)text[i];
	return 1;
}

int EnumSystemCodePagesW(CODEPAGE_ENUMPROCW callback, uint32_t flags)
{
	size_t i, k;
	(void)flags;
	for (i = 0; i < sizeof(s_code_pages) / sizeof(s_code_pages[0]); i++)
	{
		char text[16];
		WCHAR wide[16];
		if (!IsValidCodePage(s_code_pages[i]))
			continue;
		snprintf(text, sizeof(text), "%u", s_code_pages[i]);
		for (k = 0; k < sizeof(text) && text[k] != 0; k++)
			wide[k] = (WCHAR)text[k];
		wide[k] = 0;
		if (!callback(wide))
			break;
	}
	return 1;
}
