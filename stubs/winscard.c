/* Stand-in for winscard.dll, the Windows smart card (PC/SC) service, so that the bridge's CardReader
   runs under Wine, whose own winscard.dll is a stub. No real service: every file
   C:\stubs\readers\<reader name> is a reader, holding the UID (hex) of the card that lies on it, empty
   when none does; without the readers folder the service is not running. Only the functions that
   CardReader imports. */
#define WINSCARDAPI __declspec(dllexport)
#include <windows.h>
#include <winscard.h>
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>

#define READERS "C:\\stubs\\readers"

typedef struct { DWORD length; BYTE uid[32]; } Card;

LONG WINAPI SCardEstablishContext(DWORD scope, LPCVOID reserved1, LPCVOID reserved2, LPSCARDCONTEXT context)
{
    DWORD attributes = GetFileAttributesA(READERS);
    if (attributes == INVALID_FILE_ATTRIBUTES || !(attributes & FILE_ATTRIBUTE_DIRECTORY)) return SCARD_E_NO_SERVICE;
    *context = 1;
    return SCARD_S_SUCCESS;
}

LONG WINAPI SCardReleaseContext(SCARDCONTEXT context) { return SCARD_S_SUCCESS; }

/* The reader names, each ended by a zero and the list by another; without a buffer only the length. */
LONG WINAPI SCardListReadersA(SCARDCONTEXT context, LPCSTR groups, LPSTR readers, LPDWORD length)
{
    char list[4096];
    DWORD used = 0;
    WIN32_FIND_DATAA found;
    HANDLE find = FindFirstFileA(READERS "\\*", &found);
    if (find == INVALID_HANDLE_VALUE) return SCARD_E_NO_SERVICE;
    do
    {
        DWORD size = strlen(found.cFileName) + 1;
        if (!(found.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) && used + size < sizeof list)
        {
            memcpy(list + used, found.cFileName, size);
            used += size;
        }
    } while (FindNextFileA(find, &found));
    FindClose(find);
    if (!used) return SCARD_E_NO_READERS_AVAILABLE;
    list[used++] = 0;
    if (readers && *length < used) return SCARD_E_INSUFFICIENT_BUFFER;
    if (readers) memcpy(readers, list, used);
    *length = used;
    return SCARD_S_SUCCESS;
}

/* Reads the card that lies on the reader now; an empty reader fails as a removed card does. */
LONG WINAPI SCardConnectA(SCARDCONTEXT context, LPCSTR reader, DWORD shareMode, DWORD preferredProtocols, LPSCARDHANDLE card, LPDWORD activeProtocol)
{
    char path[MAX_PATH], text[256];
    DWORD read = 0, digits = 0;
    Card *found;
    HANDLE file;
    snprintf(path, sizeof path, READERS "\\%s", reader);
    file = CreateFileA(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_EXISTING, 0, NULL);
    if (file == INVALID_HANDLE_VALUE) return SCARD_E_UNKNOWN_READER;
    ReadFile(file, text, sizeof text, &read, NULL);
    CloseHandle(file);
    found = calloc(1, sizeof *found);
    for (DWORD i = 0; i < read && found->length < sizeof found->uid; i++)
    {
        if (!isxdigit((unsigned char)text[i])) continue;
        int nibble = isdigit((unsigned char)text[i]) ? text[i] - '0' : toupper((unsigned char)text[i]) - 'A' + 10;
        if (digits++ % 2 == 0) found->uid[found->length] = nibble << 4;
        else found->uid[found->length++] |= nibble;
    }
    if (!found->length)
    {
        free(found);
        return SCARD_W_REMOVED_CARD;
    }
    *card = (SCARDHANDLE)found;
    *activeProtocol = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

LONG WINAPI SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
    free((Card *)card);
    return SCARD_S_SUCCESS;
}

/* GET DATA (FF CA 00 00 00) answers the UID and 90 00; any other command 6A 81, not supported. */
LONG WINAPI SCardTransmit(SCARDHANDLE card, LPCSCARD_IO_REQUEST sendPci, LPCBYTE send, DWORD sendLength, LPSCARD_IO_REQUEST receivePci, LPBYTE receive, LPDWORD receiveLength)
{
    static const BYTE getUid[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
    Card *lying = (Card *)card;
    BOOL uid = sendLength == sizeof getUid && !memcmp(send, getUid, sizeof getUid);
    DWORD length = uid ? lying->length : 0;
    if (*receiveLength < length + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(receive, lying->uid, length);
    receive[length] = uid ? 0x90 : 0x6A;
    receive[length + 1] = uid ? 0x00 : 0x81;
    *receiveLength = length + 2;
    return SCARD_S_SUCCESS;
}
