/*
 * Stand-in for OTPTool2.dll, the reader library of C200M tokens (CommAPI_c200m). It drives no
 * device: see stub.h for the readers and the token it reports. Every write prints what it
 * received to stderr. 0 is success, as in the real library.
 */
#include <stdio.h>
#include <string.h>
#include <time.h>

#include "stub.h"

#define UNCONNECTED 0x02
#define NO_SEED 0x1003
#define INVALID_CONFIG_PARAMS 0x1006
#define INVALID_TIME 0x2001
#define BUFFER_TOO_SMALL 0x2002

/* The token's verification value: 32 hex digits. */
static int verify(const char *reader, const char *t)
{
    if (stub_token(reader) == NULL)
        return UNCONNECTED;
    if (!stub_is_hex(t) || strlen(t) != 32)
        return INVALID_CONFIG_PARAMS;
    return 0;
}

static int copy_out(const char *value, unsigned char *buf, int *len)
{
    int n = (int)strlen(value);

    if (n > *len)
        return BUFFER_TOO_SMALL;
    memcpy(buf, value, n);
    *len = n;
    return 0;
}

int CardReadSnAndTime(const char *reader, unsigned char *pSN, int *snLen, unsigned char *pTime, int *timeLen)
{
    const char *serial = stub_token(reader);
    char now[20];
    time_t t = time(NULL);
    int e;

    if (serial == NULL)
        return UNCONNECTED;
    strftime(now, sizeof now, "%Y/%m/%d/%H/%M/%S", gmtime(&t));
    e = copy_out(serial, pSN, snLen);
    return e ? e : copy_out(now, pTime, timeLen);
}

int CardVerify(const char *reader, const char *t)
{
    return verify(reader, t);
}

int CardConfig(const char *reader, const char *t, const char *szAlg, unsigned int nStep, int nStandby,
               const char *pszTime, int nKeyLimit)
{
    int e = verify(reader, t);

    if (e)
        return e;
    if (szAlg == NULL || (strcmp(szAlg, "SHA1") != 0 && strcmp(szAlg, "SHA256") != 0))
        return INVALID_CONFIG_PARAMS;
    fprintf(stderr, "OTPTool2 CardConfig: reader=%s algorithm=%s step=%u standby=%d time=%s keyLimit=%d\n",
            reader, szAlg, nStep, nStandby, pszTime ? pszTime : "(none)", nKeyLimit);
    return 0;
}

int CardSetTime(const char *reader, const char *t, const char *pszTime, int nKeyLimit)
{
    int e = verify(reader, t);
    int year, month, day, hour, minute, second;

    if (e)
        return e;
    if (pszTime == NULL || sscanf(pszTime, "%4d/%2d/%2d/%2d/%2d/%2d", &year, &month, &day, &hour, &minute, &second) != 6)
        return INVALID_TIME;
    fprintf(stderr, "OTPTool2 CardSetTime: reader=%s time=%s keyLimit=%d\n", reader, pszTime, nKeyLimit);
    return 0;
}

int CardBurnSeed(const char *reader, const char *t, const unsigned char *hexSeed, int nSeedLen)
{
    int e = verify(reader, t);
    int i;

    if (e)
        return e;
    if (nSeedLen <= 0)
        return NO_SEED;
    fprintf(stderr, "OTPTool2 CardBurnSeed: reader=%s seed=", reader);
    for (i = 0; i < nSeedLen; i++)
        fprintf(stderr, "%02X", hexSeed[i]);
    fprintf(stderr, "\n");
    return 0;
}
