/*
 * Windows API stand-in: the few advapi32, kernel32, user32 and shell32 functions that the setup's
 * UAC helper and BootstrapperCore's Command.GetCommandLineArgs call, for running under Mono on
 * Linux (Mono maps the Windows library names here with dllmap). It answers from the running
 * process's own user: root is elevated with a high integrity level, everyone else is not elevated
 * with a medium one. Mono reads a P/Invoke's last error from errno, so errors are set there.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define BCM_SETSHIELD 0x160C

#define TokenElevationType 18
#define TokenLinkedToken 19
#define TokenElevation 20
#define TokenIntegrityLevel 25

#define TokenElevationTypeDefault 1
#define SECURITY_MANDATORY_MEDIUM_RID 0x2000
#define SECURITY_MANDATORY_HIGH_RID 0x3000

/* SID with one sub-authority, laid out as Windows lays it out. */
typedef struct { uint8_t revision; uint8_t count; uint8_t authority[6]; uint32_t sub_authority[1]; } sid_t;

/* TOKEN_MANDATORY_LABEL: SID_AND_ATTRIBUTES { PSID Sid; DWORD Attributes; } */
typedef struct { void *sid; DWORD attributes; } mandatory_label_t;

/* An access token handle is the id of the user it stands for, as Mono's WindowsIdentity reads a token. */
static void *token_of(uid_t uid)
{
	return (void *)(uintptr_t)uid;
}

static uid_t uid_of(void *token)
{
	return (uid_t)(uintptr_t)token;
}

static BOOL fail(int error)
{
	errno = error;
	return 0;
}

BOOL OpenProcessToken(void *process, DWORD desired_access, void **token)
{
	(void)process; (void)desired_access;
	*token = token_of(geteuid());
	return 1;
}

BOOL DuplicateToken(void *existing, int impersonation_level, void **duplicate)
{
	(void)impersonation_level;
	*duplicate = existing;
	return 1;
}

BOOL GetTokenInformation(void *handle, int information_class, void *information, DWORD length, DWORD *return_length)
{
	uid_t uid = uid_of(handle);
	DWORD needed;

	switch (information_class) {
	case TokenElevationType:
	case TokenElevation:
		needed = sizeof(DWORD);
		break;
	case TokenLinkedToken:
		needed = sizeof(void *);
		break;
	case TokenIntegrityLevel:
		needed = sizeof(mandatory_label_t) + sizeof(sid_t);
		break;
	default:
		return fail(ERROR_INVALID_PARAMETER);
	}
	*return_length = needed;
	if (!information || length < needed)
		return fail(ERROR_INSUFFICIENT_BUFFER);

	switch (information_class) {
	case TokenElevationType:
		*(DWORD *)information = TokenElevationTypeDefault;
		break;
	case TokenElevation:
		*(DWORD *)information = uid == 0;
		break;
	case TokenLinkedToken:
		*(void **)information = handle;
		break;
	case TokenIntegrityLevel: {
		mandatory_label_t *label = information;
		sid_t *sid = (sid_t *)(label + 1);
		static const uint8_t mandatory_label_authority[6] = { 0, 0, 0, 0, 0, 16 };
		sid->revision = 1;
		sid->count = 1;
		memcpy(sid->authority, mandatory_label_authority, sizeof(sid->authority));
		sid->sub_authority[0] = uid == 0 ? SECURITY_MANDATORY_HIGH_RID : SECURITY_MANDATORY_MEDIUM_RID;
		label->sid = sid;
		label->attributes = 0x20; /* SE_GROUP_INTEGRITY */
		break;
	}
	}
	return 1;
}

DWORD *GetSidSubAuthority(void *sid, DWORD sub_authority)
{
	return &((sid_t *)sid)->sub_authority[sub_authority];
}

/* A token handle holds nothing to free. */
BOOL CloseHandle(void *handle)
{
	(void)handle;
	return 1;
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

/* Buttons have no shield here: BCM_SETSHIELD is taken and nothing else is done. */
intptr_t SendMessage(void *window, DWORD message, uintptr_t wparam, intptr_t lparam)
{
	(void)window; (void)wparam; (void)lparam;
	return message == BCM_SETSHIELD ? 1 : 0;
}

static int is_blank(WCHAR c)
{
	return c == ' ' || c == '\t';
}

/*
 * Splits a command line as Windows does: the program name ends at the first blank, or at its
 * closing quote; after it, blanks separate arguments outside quotes, 2n backslashes before a quote
 * give n backslashes and the quote opens or closes quoting, 2n+1 give n backslashes and a literal
 * quote, and "" inside quotes gives a literal quote. The pointers and the strings are one block,
 * for LocalFree.
 */
WCHAR **CommandLineToArgvW(const WCHAR *command_line, int *count)
{
	size_t length = 0, argc = 0, i;
	const WCHAR *p;
	WCHAR **argv, *out;

	if (!command_line || !count) {
		errno = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	while (command_line[length])
		length++;

	/* At most one argument for every character and one more, each with its terminator. */
	argv = malloc((length + 2) * sizeof(WCHAR *) + (2 * length + 2) * sizeof(WCHAR));
	if (!argv) {
		errno = ENOMEM;
		return NULL;
	}
	out = (WCHAR *)(argv + length + 2);
	p = command_line;

	/* The program name. */
	argv[argc++] = out;
	if (*p == '"') {
		for (p++; *p && *p != '"'; p++)
			*out++ = *p;
		if (*p == '"')
			p++;
	} else {
		for (; *p && !is_blank(*p); p++)
			*out++ = *p;
	}
	*out++ = 0;

	for (;;) {
		int quoted = 0;
		while (is_blank(*p))
			p++;
		if (!*p)
			break;
		argv[argc++] = out;
		while (*p && (quoted || !is_blank(*p))) {
			if (*p == '\\') {
				size_t slashes = 0;
				while (*p == '\\') {
					slashes++;
					p++;
				}
				if (*p == '"') {
					for (i = 0; i < slashes / 2; i++)
						*out++ = '\\';
					if (slashes % 2) {
						*out++ = '"';
						p++;
					}
				} else {
					for (i = 0; i < slashes; i++)
						*out++ = '\\';
				}
			} else if (*p == '"') {
				if (quoted && p[1] == '"') {
					*out++ = '"';
					p += 2;
				} else {
					quoted = !quoted;
					p++;
				}
			} else {
				*out++ = *p++;
			}
		}
		*out++ = 0;
	}
	*count = (int)argc;
	return argv;
}
