/* Stand-in for the agent's selfservicedll.dll. SetProxyPasswordFromUI keeps the proxy password
 * of an agent, named by its registry path, in the file
 * /tmp/selfservicedll/<agent path, '\' written as '_'>, where a test or a person reads it back.
 * Returns 0 when the password is stored, -1 otherwise. */
#include <stdio.h>
#include <sys/stat.h>

int SetProxyPasswordFromUI(const char *proxyPassword, const char *agent_path)
{
    char file[4096];
    int n = snprintf(file, sizeof file, "/tmp/selfservicedll/%s", agent_path);
    if (n < 0 || n >= (int)sizeof file)
        return -1;
    for (char *c = file; *c; c++)
        if (*c == '\\')
            *c = '_';
    mkdir("/tmp/selfservicedll", 0700);
    FILE *f = fopen(file, "w");
    if (f == NULL)
        return -1;
    fputs(proxyPassword, f);
    return fclose(f) == 0 ? 0 : -1;
}
