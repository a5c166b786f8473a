/*
 * Stand-in for the pieces of the Visual C++ runtime (msvcp140, and EncodePointer/DecodePointer of
 * KERNEL32) that BarBeatTracker calls. It is not the Microsoft runtime: only the members that
 * src/Module1.cs calls, written from those callers, built as a 32-bit libmsvcp140.so for the i386
 * Mono. malloc, free and memmove come from the C library through "msvcrt".
 *
 * Layouts, as Module1 reads them:
 *   basic_streambuf: get area (begin, next, end) then put area (base, next, end), six pointers.
 *   basic_ios: state int at 0, stream buffer pointer at 4.
 *   basic_ostream: pointer to its basic_ios at 0.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define THISCALL __attribute__((thiscall))

typedef struct { char *gbeg, *gnext, *gend, *pbase, *pnext, *pend; } streambuf;
typedef struct { int state; streambuf *buf; } ios;
typedef struct { ios *base; } ostream;

enum { badbit = 4 };

char *THISCALL GetGetBegin(streambuf *s) { return s->gbeg; }
char *THISCALL GetGetPointer(streambuf *s) { return s->gnext; }
char *THISCALL GetGetEnd(streambuf *s) { return s->gend; }
char *THISCALL GetPutBase(streambuf *s) { return s->pbase; }
char *THISCALL GetPutPointer(streambuf *s) { return s->pnext; }
char *THISCALL GetPutEnd(streambuf *s) { return s->pend; }
void THISCALL BumpGetPointer(streambuf *s, int n) { s->gnext += n; }

void THISCALL SetGetArea(streambuf *s, char *begin, char *next, char *end)
{
    s->gbeg = begin;
    s->gnext = next;
    s->gend = end;
}

void THISCALL SetPutArea(streambuf *s, char *base, char *next, char *end)
{
    s->pbase = base;
    s->pnext = next;
    s->pend = end;
}

/* Writes one char into the put area; a full or missing buffer sets badbit instead. */
ostream *THISCALL PutChar(ostream *os, char c)
{
    streambuf *s = os->base->buf;
    if (s != NULL && s->pnext != NULL && s->pnext < s->pend)
        *s->pnext++ = c;
    else
        os->base->state |= badbit;
    return os;
}

void THISCALL DestroyIosBase(ios *base) { base->buf = NULL; }

void ThrowBadArrayNewLength(void)
{
    fputs("bad array new length\n", stderr);
    abort();
}

void _invalid_parameter_noinfo_noreturn(void)
{
    fputs("invalid parameter\n", stderr);
    abort();
}

void _cexit(void) { fflush(NULL); }

static uintptr_t cookie;

static uintptr_t pointer_cookie(void)
{
    while (cookie == 0)
        cookie = ((uintptr_t)getpid() * 2654435761u) ^ (uintptr_t)time(NULL) ^ (uintptr_t)&cookie;
    return cookie;
}

void *EncodePointer(void *p) { return (void *)((uintptr_t)p ^ pointer_cookie()); }
void *DecodePointer(void *p) { return (void *)((uintptr_t)p ^ pointer_cookie()); }
