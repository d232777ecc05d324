/*
 * Stand-in of the maker's native security engine CalritroEngine (not its code): only the functions that run
 * on this platform. The AES functions pass the bytes through unchanged.
 */
#include <string.h>

int W_aesEncryptMemSize(int pLen)
{
	return pLen;
}

static int pass(const unsigned char *src, unsigned int srcLen, unsigned char *buf, unsigned int bufLen)
{
	if (srcLen > bufLen)
		return -1;
	memcpy(buf, src, srcLen);
	return (int)srcLen;
}

int W_aesEncrypt(const unsigned char *src, unsigned int srcLen, unsigned char *buf, unsigned int bufLen)
{
	return pass(src, srcLen, buf, bufLen);
}

int W_aesDecrypt(const unsigned char *src, unsigned int srcLen, unsigned char *buf, unsigned int bufLen)
{
	return pass(src, srcLen, buf, bufLen);
}
