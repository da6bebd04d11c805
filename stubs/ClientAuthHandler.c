/* Stand-in for the agent's ClientAuthHandler.dll. decryptWithMasterKey reverses this stand-in's
 * own scheme: the password's bytes XOR-ed with MASTER_KEY (repeated), written in hexadecimal.
 * The README shows a command that encrypts a password so. Returns a new string, or NULL for a
 * text that is not such hexadecimal. */
#include <stdlib.h>
#include <string.h>

#define MASTER_KEY "rds-stand-in-master-key"

static int hexdigit(char c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    return -1;
}

char *decryptWithMasterKey(const char *srcStr)
{
    size_t length = strlen(srcStr), keyLength = strlen(MASTER_KEY);
    if (length % 2 != 0)
        return NULL;
    char *plain = malloc(length / 2 + 1);
    if (plain == NULL)
        return NULL;
    for (size_t i = 0; i < length / 2; i++) {
        int high = hexdigit(srcStr[2 * i]), low = hexdigit(srcStr[2 * i + 1]);
        if (high < 0 || low < 0) {
            free(plain);
            return NULL;
        }
        plain[i] = (char)((high << 4 | low) ^ MASTER_KEY[i % keyLength]);
    }
    plain[length / 2] = '\0';
    return plain;
}
