/* Stand-in for Windows' advapi32.dll on machines without Windows: only LogonUser, which UserHelper calls.
 * Mono loads it as libadvapi32.so from LD_LIBRARY_PATH for DllImport("advapi32.dll").
 * LogonUser succeeds only for a DOMAIN\user and password listed in the accounts file that WIN32_STUB_ACCOUNTS names,
 * one "DOMAIN\user=password" line an account; domain and user are compared case-insensitively, the password exactly. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

int LogonUser(const char *username, const char *domain, const char *password, uint32_t logonType, uint32_t logonProvider, intptr_t *token)
{
	const char *path = getenv("WIN32_STUB_ACCOUNTS");
	char line[1024];
	intptr_t number = 0;
	FILE *accounts;

	*token = 0;
	if (path == NULL || username == NULL || domain == NULL || password == NULL || (accounts = fopen(path, "r")) == NULL)
		return 0;

	while (fgets(line, sizeof line, accounts) != NULL)
	{
		char *slash = strchr(line, '\\');
		char *equals = strchr(line, '=');
		number++;
		line[strcspn(line, "\r\n")] = '\0';
		if (slash == NULL || equals == NULL || equals < slash)
			continue;

		*slash = *equals = '\0';
		if (strcasecmp(line, domain) == 0 && strcasecmp(slash + 1, username) == 0 && strcmp(equals + 1, password) == 0)
		{
			*token = number;
			break;
		}
	}

	fclose(accounts);
	return *token != 0;
}
