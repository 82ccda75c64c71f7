/*
 * Stand-in for the readers' libraries: the readers and the token that the other stubs report.
 * See stub.h.
 */
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#include "stub.h"

static const char *env_or(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value ? value : fallback;
}

static const char *reader_list(void)
{
    return env_or("STUB_READERS", "Stub Reader 0");
}

int stub_readers(char *buf, int size)
{
    const char *list = reader_list();
    int len = (int)strlen(list);
    int i;

    if (len == 0)
        return 0;
    if (buf != NULL && size >= len + 2)
    {
        for (i = 0; i < len; i++)
            buf[i] = list[i] == ';' ? '\0' : list[i];
        buf[len] = '\0';
        buf[len + 1] = '\0';
    }
    return len + 2;
}

const char *stub_token(const char *reader)
{
    const char *list = reader_list();
    const char *serial = env_or("STUB_SERIAL", "1000000001");
    size_t n;

    if (reader == NULL || *reader == '\0' || *serial == '\0')
        return NULL;
    n = strlen(reader);
    while (*list)
    {
        const char *end = strchr(list, ';');
        size_t len = end ? (size_t)(end - list) : strlen(list);
        if (len == n && strncmp(list, reader, n) == 0)
            return serial;
        list += len;
        if (*list == ';')
            list++;
    }
    return NULL;
}

int stub_is_hex(const char *s)
{
    size_t i;

    if (s == NULL || *s == '\0')
        return 0;
    for (i = 0; s[i]; i++)
    {
        if (!isxdigit((unsigned char)s[i]))
            return 0;
    }
    return i % 2 == 0;
}
