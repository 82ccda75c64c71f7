/*
 * Shared by the stand-ins for the readers' libraries (OTPTool1.dll, OTPTool2.dll, winscard.dll).
 * They drive no device: the readers and the token come from environment variables.
 *   STUB_READERS  reader names separated by ';' (unset: "Stub Reader 0"; empty: no reader)
 *   STUB_SERIAL   the serial number of the token on every listed reader (unset: 1000000001;
 *                 empty: no token)
 */
#ifndef STUB_H
#define STUB_H

/* Writes the reader names into buf, each ending in a NUL, with one more NUL after the last, and
 * returns the length of that list; 0 when there is no reader. Nothing is written when buf is NULL
 * or shorter than the list. */
int stub_readers(char *buf, int size);

/* The serial of the token on the reader, or NULL when the reader has no token. */
const char *stub_token(const char *reader);

/* Non-zero when s is a non-empty string of an even number of hex digits. */
int stub_is_hex(const char *s);

#endif
