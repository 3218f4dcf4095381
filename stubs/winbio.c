/* Stand-in for winbio.dll, the Windows Biometric Framework, which Wine does not have, so that the
   bridge's FingerReader runs under Wine. No biometric service: the folder C:\stubs\finger is an
   attached fingerprint sensor (unit 1); a word written to C:\stubs\finger\touch lays the finger with
   that pattern on it once (empty: a bad capture); C:\stubs\finger\templates holds the enrolments, lines
   "<pattern> <SID> <subfactor>". Only the functions that FingerReader imports. */
#include <windows.h>
#include <sddl.h>
#include <stdio.h>
#include <stdlib.h>

#define SENSOR "C:\\stubs\\finger"
#define TOUCH SENSOR "\\touch"
#define TEMPLATES SENSOR "\\templates"
#define API __declspec(dllexport) HRESULT WINAPI

#define WINBIO_E_INVALID_UNIT ((HRESULT)0x80098002)
#define WINBIO_E_UNKNOWN_ID ((HRESULT)0x80098003)
#define WINBIO_E_CANCELED ((HRESULT)0x80098004)
#define WINBIO_E_BAD_CAPTURE ((HRESULT)0x80098008)
#define WINBIO_E_INVALID_DEVICE_STATE ((HRESULT)0x8009800F)
#define WINBIO_E_DUPLICATE_ENROLLMENT ((HRESULT)0x8009801C)
#define WINBIO_I_MORE_DATA ((HRESULT)0x00090001)
#define WINBIO_ID_TYPE_SID 3
#define SCANS 3

typedef struct { ULONG type; ULONG size; BYTE sid[SECURITY_MAX_SID_SIZE]; } Identity;
typedef struct { volatile LONG open, canceled; BOOL enrolling; UCHAR sub; int scans; char pattern[64]; } Session;

static Session sessions[16];

static BOOL Attached(void)
{
    DWORD attributes = GetFileAttributesA(SENSOR);
    return attributes != INVALID_FILE_ATTRIBUTES && (attributes & FILE_ATTRIBUTE_DIRECTORY);
}

static Session *Find(ULONG handle)
{
    return handle >= 1 && handle <= 16 && sessions[handle - 1].open ? &sessions[handle - 1] : NULL;
}

/* Waits until a finger is laid on the sensor and takes its pattern, or until WinBioCancel. */
static HRESULT Touch(Session *session, char *pattern)
{
    for (;; Sleep(100))
    {
        if (InterlockedExchange(&session->canceled, 0)) return WINBIO_E_CANCELED;
        FILE *file = fopen(TOUCH, "r");
        if (!file) continue;
        Sleep(50);
        if (fscanf(file, "%63s", pattern) != 1) *pattern = 0;
        fclose(file);
        if (DeleteFileA(TOUCH)) return *pattern ? S_OK : WINBIO_E_BAD_CAPTURE;
    }
}

/* The next line of the templates that holds a pattern, a SID and a subfactor. */
static BOOL NextTemplate(FILE *file, char *pattern, char *sid, unsigned *sub)
{
    char line[256];
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "%63s %191s %u", pattern, sid, sub) == 3) return TRUE;
    return FALSE;
}

/* The template of a pattern: its SID and subfactor. */
static BOOL Enrolled(const char *pattern, char *sid, UCHAR *sub)
{
    char text[64], owner[192];
    unsigned factor;
    BOOL found = FALSE;
    FILE *file = fopen(TEMPLATES, "r");
    if (!file) return FALSE;
    while (!found && NextTemplate(file, text, owner, &factor)) found = !strcmp(text, pattern);
    fclose(file);
    if (found && sid) strcpy(sid, owner);
    if (found && sub) *sub = (UCHAR)factor;
    return found;
}

static HRESULT ToIdentity(const char *sid, Identity *identity)
{
    PSID binary;
    if (!ConvertStringSidToSidA(sid, &binary)) return E_INVALIDARG;
    identity->type = WINBIO_ID_TYPE_SID;
    identity->size = GetLengthSid(binary);
    CopySid(sizeof identity->sid, identity->sid, binary);
    LocalFree(binary);
    return S_OK;
}

API WinBioOpenSession(ULONG factor, ULONG pool, ULONG flags, ULONG *units, SIZE_T unitCount, GUID *database, ULONG *handle)
{
    if (!Attached()) return WINBIO_E_INVALID_UNIT;
    for (ULONG i = 0; i < 16; i++)
        if (!InterlockedCompareExchange(&sessions[i].open, 1, 0))
        {
            sessions[i].canceled = 0;
            sessions[i].enrolling = FALSE;
            *handle = i + 1;
            return S_OK;
        }
    return E_OUTOFMEMORY;
}

API WinBioCloseSession(ULONG handle)
{
    Session *session = Find(handle);
    if (!session) return E_HANDLE;
    session->open = 0;
    return S_OK;
}

API WinBioCancel(ULONG handle)
{
    Session *session = Find(handle);
    if (!session) return E_HANDLE;
    session->canceled = 1;
    return S_OK;
}

API WinBioIdentify(ULONG handle, ULONG *unit, Identity *identity, UCHAR *sub, ULONG *reject)
{
    Session *session = Find(handle);
    char pattern[64], sid[192];
    HRESULT result;
    if (!session) return E_HANDLE;
    *reject = 0;
    if ((result = Touch(session, pattern)) != S_OK) return result;
    *unit = 1;
    return Enrolled(pattern, sid, sub) ? ToIdentity(sid, identity) : WINBIO_E_UNKNOWN_ID;
}

/* One unit, the sensor, while it is attached; of its schema only the first member, the unit ID. */
API WinBioEnumBiometricUnits(ULONG factor, ULONG **schemas, SIZE_T *count)
{
    *count = Attached();
    *schemas = NULL;
    if (*count) *(*schemas = malloc(sizeof(ULONG))) = 1;
    return S_OK;
}

/* The subfactors enrolled under the identity's SID. */
API WinBioEnumEnrollments(ULONG handle, ULONG unit, Identity *identity, UCHAR **subs, SIZE_T *count)
{
    char text[64], owner[192], *sid;
    unsigned factor;
    FILE *file;
    if (!Find(handle)) return E_HANDLE;
    if (unit != 1) return WINBIO_E_INVALID_UNIT;
    if (identity->type != WINBIO_ID_TYPE_SID || !ConvertSidToStringSidA(identity->sid, &sid)) return E_INVALIDARG;
    *subs = malloc(256);
    *count = 0;
    if ((file = fopen(TEMPLATES, "r")))
    {
        while (*count < 256 && NextTemplate(file, text, owner, &factor))
            if (!_stricmp(owner, sid)) (*subs)[(*count)++] = (UCHAR)factor;
        fclose(file);
    }
    LocalFree(sid);
    return S_OK;
}

API WinBioEnrollBegin(ULONG handle, UCHAR sub, ULONG unit)
{
    Session *session = Find(handle);
    if (!session) return E_HANDLE;
    if (unit != 1) return WINBIO_E_INVALID_UNIT;
    session->enrolling = TRUE;
    session->sub = sub;
    session->scans = 0;
    return S_OK;
}

/* Three touches of one pattern make an enrolment; a touch of another pattern is a bad capture. */
API WinBioEnrollCapture(ULONG handle, ULONG *reject)
{
    Session *session = Find(handle);
    char pattern[64];
    HRESULT result;
    if (!session) return E_HANDLE;
    if (!session->enrolling) return WINBIO_E_INVALID_DEVICE_STATE;
    *reject = 0;
    if ((result = Touch(session, pattern)) != S_OK) return result;
    if (session->scans && strcmp(pattern, session->pattern)) return WINBIO_E_BAD_CAPTURE;
    strcpy(session->pattern, pattern);
    return ++session->scans < SCANS ? WINBIO_I_MORE_DATA : S_OK;
}

/* Stores the pattern under the SID of the process's user, unless it is enrolled already. */
API WinBioEnrollCommit(ULONG handle, Identity *identity, BOOLEAN *isNew)
{
    Session *session = Find(handle);
    BYTE user[sizeof(TOKEN_USER) + SECURITY_MAX_SID_SIZE];
    DWORD length;
    HANDLE token;
    char *sid;
    FILE *file;
    if (!session) return E_HANDLE;
    if (!session->enrolling || session->scans < SCANS) return WINBIO_E_INVALID_DEVICE_STATE;
    if (Enrolled(session->pattern, NULL, NULL)) return WINBIO_E_DUPLICATE_ENROLLMENT;
    if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, &token)) return HRESULT_FROM_WIN32(GetLastError());
    BOOL known = GetTokenInformation(token, TokenUser, user, sizeof user, &length) && ConvertSidToStringSidA(((TOKEN_USER *)user)->User.Sid, &sid);
    CloseHandle(token);
    if (!known) return HRESULT_FROM_WIN32(GetLastError());
    if (!(file = fopen(TEMPLATES, "a")))
    {
        LocalFree(sid);
        return E_ACCESSDENIED;
    }
    fprintf(file, "%s %s %u\n", session->pattern, sid, session->sub);
    fclose(file);
    ToIdentity(sid, identity);
    LocalFree(sid);
    session->enrolling = FALSE;
    *isNew = TRUE;
    return S_OK;
}

API WinBioEnrollDiscard(ULONG handle)
{
    Session *session = Find(handle);
    if (!session) return E_HANDLE;
    session->enrolling = FALSE;
    return S_OK;
}

API WinBioFree(void *address)
{
    free(address);
    return S_OK;
}

API WinBioAcquireFocus(void) { return S_OK; }

API WinBioReleaseFocus(void) { return S_OK; }
