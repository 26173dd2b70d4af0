/* Stand-in for the Windows API that ConfigSettings.SplitArgs calls under Mono:
   CommandLineToArgvW (shell32.dll) and LocalFree (kernel32.dll).
   Built with gcc into libshell32.so and libkernel32.so. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;

/* Splits a UTF-16 line: blanks separate, quotes group, 2n backslashes + quote -> n backslashes
   and the quote toggles grouping, 2n+1 -> n backslashes and a literal quote, other backslashes
   are literal. Returns one block, the pointers then the strings, and sets the count. */
WCHAR **CommandLineToArgvW(const WCHAR *lpCmdLine, int *pNumArgs)
{
	size_t nLen = 0, nMaxArgs, nSlashes;
	int nArgs = 0, bQuoted;
	const WCHAR *pIn = lpCmdLine;
	WCHAR **ppArgv, *pOut;

	while (lpCmdLine[nLen]) nLen++;
	nMaxArgs = nLen / 2 + 1;
	ppArgv = malloc(nMaxArgs * sizeof(WCHAR *) + (nLen + nMaxArgs) * sizeof(WCHAR));
	if (ppArgv == NULL) return NULL;
	pOut = (WCHAR *)(ppArgv + nMaxArgs);
	for (;;) {
		while (*pIn == ' ' || *pIn == '\t') pIn++;
		if (*pIn == 0) break;
		ppArgv[nArgs++] = pOut;
		bQuoted = 0;
		while (*pIn && (bQuoted || (*pIn != ' ' && *pIn != '\t'))) {
			if (*pIn == '\\') {
				for (nSlashes = 0; *pIn == '\\'; pIn++) nSlashes++;
				if (*pIn == '"') {
					for (; nSlashes > 1; nSlashes -= 2) *pOut++ = '\\';
					if (nSlashes) *pOut++ = '"'; else bQuoted = !bQuoted;
					pIn++;
				} else {
					for (; nSlashes > 0; nSlashes--) *pOut++ = '\\';
				}
			} else if (*pIn == '"') {
				bQuoted = !bQuoted;
				pIn++;
			} else {
				*pOut++ = *pIn++;
			}
		}
		*pOut++ = 0;
	}
	*pNumArgs = nArgs;
	return ppArgv;
}

void *LocalFree(void *hMem)
{
	free(hMem);
	return NULL;
}
