/* Stand-in for the host program's native core, and for the Windows C runtime's wcstok on 16-bit
   wide characters (glibc's wchar_t is 32 bits). Only the functions that Module1 declares. */
#include <malloc.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint16_t wchar16;

typedef struct
{
	double x1, y1, x2, y2;
} DRECT;

/* The pool flag picks the host's memory pool; there is one heap here. */
bool falloc_(uint64_t size, void **p, bool pool, bool zero)
{
	*p = zero ? calloc(1, size) : malloc(size);
	return *p != NULL;
}

void ffree_(void **p)
{
	free(*p);
	*p = NULL;
}

bool frealloc_(uint64_t size, void **p)
{
	void *q = realloc(*p, size);
	if (q == NULL)
		return false;
	*p = q;
	return true;
}

bool GetMem_(uint64_t size, void **p, bool onlyGrow)
{
	if (*p != NULL && onlyGrow && malloc_usable_size(*p) >= size)
		return true;
	return frealloc_(size, p);
}

bool RectsEqual(DRECT *a, DRECT *b)
{
	return a->x1 == b->x1 && a->y1 == b->y1 && a->x2 == b->x2 && a->y2 == b->y2;
}

static void put_text(const char *name, const wchar16 *s)
{
	if (s == NULL)
		return;
	fprintf(stderr, " %s=", name);
	for (; *s; s++)
		fputc(*s < 128 ? *s : '?', stderr);
}

void ReportError(int level, int resourceId, const wchar16 *text, const void *guid, int errorId, const wchar16 *msg0, const wchar16 *msg1)
{
	fprintf(stderr, "level=%d error=%d resource=%d", level, errorId, resourceId);
	put_text("text", text);
	put_text("msg0", msg0);
	put_text("msg1", msg1);
	fputc('\n', stderr);
}

static bool is_delimiter(wchar16 c, const wchar16 *delimiters)
{
	for (; *delimiters; delimiters++)
		if (*delimiters == c)
			return true;
	return false;
}

wchar16 *wcstok(wchar16 *s, const wchar16 *delimiters, wchar16 **context)
{
	static wchar16 *own;
	if (context == NULL)
		context = &own;
	if (s == NULL)
		s = *context;
	if (s == NULL)
		return NULL;
	while (*s && is_delimiter(*s, delimiters))
		s++;
	if (*s == 0)
	{
		*context = NULL;
		return NULL;
	}
	wchar16 *token = s;
	while (*s && !is_delimiter(*s, delimiters))
		s++;
	*context = *s ? s + 1 : NULL;
	*s = 0;
	return token;
}
