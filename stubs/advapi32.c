/* Stand-in for Windows' advapi32.dll: the three token calls that ProxyHelper makes. A token holds
 * the user id of the calling process (a process handle from Mono names no process that this
 * library can look up); its user SID is the Unix user's, S-1-22-1-<uid>. CloseHandle, in the
 * kernel32 stand-in, frees a token. */
#include <stdio.h>
#include <stdlib.h>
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

/* The SID that GetTokenInformation points to lives here: its caller reads it after freeing both
 * its buffer and the token. */
static SID token_sid;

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
    *reqLength = sizeof(TOKEN_USER);
    if (tokenInfoClass != TokenUser || tokenInfoLength < (int)sizeof(TOKEN_USER))
        return 0;
    SID sid = { 1, 2, { 0, 0, 0, 0, 0, 22 }, { 1, *hToken } };
    token_sid = sid;
    TokenInformation->Sid = &token_sid;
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
