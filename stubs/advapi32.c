/* Stand-in for Windows' advapi32.dll: the token and SID calls that ProxyHelper makes. A token holds
 * the user id of the calling process (a process handle from Mono names no process that this
 * library can look up); its user SID is the Unix user's, S-1-22-1-<uid>. CloseHandle, in the
 * kernel32 stand-in, frees a token. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef struct {
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[2];
} SID;

typedef struct {
    SID *Sid;
    int32_t Attributes;
} TOKEN_USER;

enum { TokenUser = 1 };

int OpenProcessToken(void *ProcessHandle, int32_t DesiredAccess, uid_t **TokenHandle)
{
    uid_t *token = malloc(sizeof *token);
    if (token == NULL)
        return 0;
    *token = getuid();
    *TokenHandle = token;
    return 1;
}

int GetTokenInformation(uid_t *hToken, int tokenInfoClass, TOKEN_USER *TokenInformation,
                        int tokenInfoLength, int *reqLength)
{
    *reqLength = sizeof(TOKEN_USER) + sizeof(SID);
    if (tokenInfoClass != TokenUser || tokenInfoLength < *reqLength)
        return 0;
    /* As on Windows, the SID follows the TOKEN_USER in the caller's buffer. */
    SID sid = { 1, 2, { 0, 0, 0, 0, 0, 22 }, { 1, *hToken } };
    SID *in_buffer = (SID *)(TokenInformation + 1);
    *in_buffer = sid;
    TokenInformation->Sid = in_buffer;
    TokenInformation->Attributes = 0;
    return 1;
}

int ConvertSidToStringSid(SID *pSID, char **pStringSid)
{
    uint64_t authority = 0;
    for (int i = 0; i < 6; i++)
        authority = authority << 8 | pSID->IdentifierAuthority[i];
    char *text = malloc(16 + 11 * (2 + pSID->SubAuthorityCount));
    if (text == NULL)
        return 0;
    int n = sprintf(text, "S-%u-%llu", pSID->Revision, (unsigned long long)authority);
    for (int i = 0; i < pSID->SubAuthorityCount; i++)
        n += sprintf(text + n, "-%u", pSID->SubAuthority[i]);
    *pStringSid = text;
    return 1;
}

int GetLengthSid(SID *pSid)
{
    return 8 + 4 * pSid->SubAuthorityCount;
}

int CopySid(int nDestinationSidLength, SID *pDestinationSid, SID *pSourceSid)
{
    int length = GetLengthSid(pSourceSid);
    if (nDestinationSidLength < length)
        return 0;
    memcpy(pDestinationSid, pSourceSid, length);
    return 1;
}
