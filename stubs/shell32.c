/* A stand-in for the Windows shell's shell32.dll, for running the program under Mono on Linux.
 * It exports the three functions that the program imports. The registry's file associations are
 * played by the tab-separated table that SHELL32_HANDLERS names, one handler a line: extension,
 * id, display name, program. A pidl is the file's full path; a handler's Invoke runs its program
 * with that path as its one argument. Not a rebuild of the shell. */
#define _GNU_SOURCE
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
#define S_OK 0
#define S_FALSE 1
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)

extern char **environ;

/* One struct serves the enumerator, the handlers and the data object; each has its own vtable. */
typedef struct Object {
  void **vtable;
  long refs;
  FILE *table;               /* enumerator: the handlers table, or NULL */
  char *text;                /* enumerator: the extension; handler: its line; data object: the path */
  char *id, *name, *program; /* handler: the fields of its line */
} Object;

/* Converts size bytes of text between encodings; the result, from malloc, ends in zeros. */
static void *convert(const char *to, const char *from, const void *text, size_t size) {
  size_t left = size * 2;
  char *in = (char *)text, *result = calloc(1, left + 4), *out = result;
  iconv_t cd = iconv_open(to, from);
  iconv(cd, &in, &size, &out, &left);
  iconv_close(cd);
  return result;
}

static char *utf8(const WCHAR *text) {
  size_t length = 0;
  while (text[length]) length++;
  return convert("UTF-8", "UTF-16LE", text, length * 2);
}

static HRESULT QueryInterface(Object *self, const void *iid, void **result) {
  self->refs++;
  *result = self;
  return S_OK;
}

static unsigned AddRef(Object *self) { return ++self->refs; }

static unsigned Release(Object *self) {
  if (--self->refs) return self->refs;
  if (self->table) fclose(self->table);
  free(self->text);
  free(self);
  return 0;
}

static Object *create(void **vtable, char *text) {
  Object *self = calloc(1, sizeof(Object));
  self->vtable = vtable;
  self->refs = 1;
  self->text = text;
  return self;
}

static HRESULT GetName(Object *self, WCHAR **name) {
  *name = convert("UTF-16LE", "UTF-8", self->id, strlen(self->id));
  return S_OK;
}

static HRESULT GetUIName(Object *self, WCHAR **name) {
  *name = convert("UTF-16LE", "UTF-8", self->name, strlen(self->name));
  return S_OK;
}

static HRESULT Invoke(Object *self, Object *data) {
  if (!data->text) return E_FILE_NOT_FOUND;
  char *argv[] = { self->program, data->text, NULL };
  pid_t pid;
  /* As on Windows, a program that cannot be started is reported as a file that is not found. */
  if (posix_spawnp(&pid, self->program, NULL, NULL, argv, environ)) return E_FILE_NOT_FOUND;
  waitpid(pid, NULL, 0);
  return S_OK;
}

static void *handler_vtable[] = { QueryInterface, AddRef, Release, GetName, GetUIName, NULL, NULL, NULL, Invoke };
static void *data_vtable[] = { QueryInterface, AddRef, Release };

/* Gives the next line of the table whose extension is the enumerator's, or S_FALSE at its end. */
static HRESULT Next(Object *self, unsigned count, Object **handler, unsigned *fetched) {
  char *line = NULL;
  size_t size = 0;
  *handler = NULL;
  *fetched = 0;
  while (self->table && getline(&line, &size, self->table) >= 0) {
    char *field[4] = { line }, *tab = line;
    int n = 1;
    line[strcspn(line, "\r\n")] = 0;
    while (n < 4 && (tab = strchr(tab, '\t'))) { *tab++ = 0; field[n++] = tab; }
    if (n < 4 || strcasecmp(field[0], self->text)) continue;
    *handler = create(handler_vtable, line);
    (*handler)->id = field[1];
    (*handler)->name = field[2];
    (*handler)->program = field[3];
    *fetched = 1;
    return S_OK;
  }
  free(line);
  return S_FALSE;
}

static void *enum_vtable[] = { QueryInterface, AddRef, Release, Next };

HRESULT SHAssocEnumHandlers(const WCHAR *ext, unsigned filter, Object **result) {
  const char *path = getenv("SHELL32_HANDLERS");
  *result = create(enum_vtable, utf8(ext));
  (*result)->table = path ? fopen(path, "r") : NULL;
  return S_OK;
}

HRESULT SHParseDisplayName(const WCHAR *name, void *binding, char **pidl, unsigned attrs, unsigned *result) {
  char *path = utf8(name);
  *pidl = realpath(path, NULL);
  free(path);
  if (result) *result = 0;
  return *pidl ? S_OK : E_FILE_NOT_FOUND;
}

HRESULT SHCreateDataObject(void *folder, unsigned count, char **children, void *inner, const void *iid, Object **result) {
  *result = create(data_vtable, count == 1 && children[0] ? strdup(children[0]) : NULL);
  return S_OK;
}
