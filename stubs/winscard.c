/*
 * Stand-in for winscard.dll, through which CommAPI_c200m lists the C200M readers. It drives no
 * device: see stub.h for the readers it reports.
 */
#include <stddef.h>
#include <stdint.h>

#include "stub.h"

#define SCARD_S_SUCCESS 0x00000000u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu

unsigned int SCardEstablishContext(unsigned int dwScope, void *pvReserved1, void *pvReserved2, intptr_t *phContext)
{
    *phContext = 1;
    return SCARD_S_SUCCESS;
}

/* The two-call pattern: with no buffer, only the size that the list needs is given. */
unsigned int SCardListReadersA(intptr_t hContext, const char *mszGroups, char *mszReaders, unsigned int *pcchReaders)
{
    int needed = stub_readers(NULL, 0);

    if (needed == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    if (mszReaders != NULL)
    {
        if ((int)*pcchReaders < needed)
            return SCARD_E_INSUFFICIENT_BUFFER;
        stub_readers(mszReaders, needed);
    }
    *pcchReaders = needed;
    return SCARD_S_SUCCESS;
}

unsigned int SCardReleaseContext(intptr_t hContext)
{
    return SCARD_S_SUCCESS;
}
