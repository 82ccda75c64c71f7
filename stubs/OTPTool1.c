/*
 * Stand-in for OTPTool1.dll, the reader library of TOTP_CARD and C200_I34 tokens (CommAPI_1).
 * It drives no device: see stub.h for the readers and the token it reports. Every write prints
 * what it received to stderr. 170 is success, as in the real library.
 */
#include <stdio.h>
#include <string.h>

#include "stub.h"

#define NFCOTPCOMM_SUCC 170
#define NFCOTPCOMM_ERR_SDCONNECT 268632081
#define NFCOTPCOMM_ERR_SDLIST 268632082
#define NFCOTPCOMM_ERR_HEXTOBYTES 268566550

#define STUB_RND 7
#define STUB_RTC_TYPE 1
#define STUB_INTERVAL 30

int ListDevices(unsigned char *readers, int bufSize)
{
    memset(readers, 0, bufSize);
    if (stub_readers((char *)readers, bufSize) == 0)
        return NFCOTPCOMM_ERR_SDLIST;
    return NFCOTPCOMM_SUCC;
}

int readTokenInfo(const char *reader, unsigned char *rnd, unsigned char *alg, int *nInterval,
                  unsigned char *rtcType, unsigned char *versionMajor, unsigned char *versionMinor)
{
    if (stub_token(reader) == NULL)
        return NFCOTPCOMM_ERR_SDCONNECT;
    *rnd = STUB_RND;
    *alg = 0;
    *nInterval = STUB_INTERVAL;
    *rtcType = STUB_RTC_TYPE;
    *versionMajor = 2;
    *versionMinor = 1;
    return NFCOTPCOMM_SUCC;
}

int readTokenSN(const char *device, unsigned char *serial)
{
    const char *token = stub_token(device);

    if (token == NULL)
        return NFCOTPCOMM_ERR_SDCONNECT;
    /* the caller's buffer holds 30 bytes */
    strncpy((char *)serial, token, 29);
    return NFCOTPCOMM_SUCC;
}

/* A write needs a token on the reader and a seed of hex digits. */
static int check_write(const char *reader, const char *seed)
{
    if (stub_token(reader) == NULL)
        return NFCOTPCOMM_ERR_SDCONNECT;
    if (!stub_is_hex(seed))
        return NFCOTPCOMM_ERR_HEXTOBYTES;
    return NFCOTPCOMM_SUCC;
}

int WriteSeedAndTime(const char *reader, const char *seed, unsigned int nPeriod, unsigned int nOtpLen,
                     unsigned char rnd, int currentTime, unsigned char rtcType, unsigned int nInterval)
{
    int e = check_write(reader, seed);

    if (e != NFCOTPCOMM_SUCC)
        return e;
    fprintf(stderr, "OTPTool1 WriteSeedAndTime: reader=%s seed=%s period=%u otplen=%u rnd=%u time=%d rtcType=%u interval=%u algorithm=SHA1\n",
            reader, seed, nPeriod, nOtpLen, rnd, currentTime, rtcType, nInterval);
    return NFCOTPCOMM_SUCC;
}

int burnSeed(const char *reader, const char *seed, unsigned int nPeriod, unsigned int nOtpLen, unsigned char rnd)
{
    int e = check_write(reader, seed);

    if (e != NFCOTPCOMM_SUCC)
        return e;
    fprintf(stderr, "OTPTool1 burnSeed: reader=%s seed=%s period=%u otplen=%u rnd=%u algorithm=SHA1\n",
            reader, seed, nPeriod, nOtpLen, rnd);
    return NFCOTPCOMM_SUCC;
}
