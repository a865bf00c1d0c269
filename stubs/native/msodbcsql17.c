/* Stand-in for the SQL Server ODBC driver's bulk-copy calls (msodbcsql17.dll): bcp_initW, bcp_control and bcp_exec done with plain ODBC calls on the caller's connection (FreeTDS under unixODBC). */
/* Data file: empty when there are no rows; else "ZBC1", int32 column count n, n kind bytes ('T' text as UTF-16LE,
   'B' binary), then per row and field an int32 byte length (-1 for NULL) and the bytes. Integers are little-endian. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>

#define DB_IN 1
#define DB_OUT 2
#define BCPBATCH 4
#define BCPKEEPNULLS 5
#define BCPKEEPIDENTITY 8
#define BCPHINTSW 11
#define BCPFILECP 12

/* One bulk copy at a time per thread: ODBCProcs.DoBcp calls init, control and exec on one thread. */
typedef struct {
  SQLHDBC dbc;
  int dir, keepid;
  SQLWCHAR *table, *hint;
  char *file;
} bcpstate;

static __thread bcpstate st;

static size_t wlen(const SQLWCHAR *w) {
  size_t n = 0;
  while (w[n]) n++;
  return n;
}

static SQLWCHAR *wdup(const SQLWCHAR *w) {
  size_t n = wlen(w) + 1;
  SQLWCHAR *r = malloc(n * sizeof(SQLWCHAR));
  if (r) memcpy(r, w, n * sizeof(SQLWCHAR));
  return r;
}

/* UTF-16 to UTF-8, for the file name. */
static char *utf8(const SQLWCHAR *w) {
  size_t n = wlen(w), i, o = 0;
  unsigned char *r = malloc(n * 3 + 1);
  if (!r) return NULL;
  for (i = 0; i < n; i++) {
    unsigned long c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) {
      c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00);
      i++;
    }
    if (c < 0x80) r[o++] = c;
    else if (c < 0x800) {
      r[o++] = 0xC0 | c >> 6;
      r[o++] = 0x80 | (c & 0x3F);
    } else if (c < 0x10000) {
      r[o++] = 0xE0 | c >> 12;
      r[o++] = 0x80 | (c >> 6 & 0x3F);
      r[o++] = 0x80 | (c & 0x3F);
    } else {
      r[o++] = 0xF0 | c >> 18;
      r[o++] = 0x80 | (c >> 12 & 0x3F);
      r[o++] = 0x80 | (c >> 6 & 0x3F);
      r[o++] = 0x80 | (c & 0x3F);
    }
  }
  r[o] = 0;
  return (char *)r;
}

/* Appends ASCII text to a wide buffer at *pos. */
static void wadd(SQLWCHAR *d, size_t *pos, const char *s) {
  while (*s) d[(*pos)++] = (unsigned char)*s++;
  d[*pos] = 0;
}

/* "<pre>[table]<post>", with ] doubled; the caller frees it. */
static SQLWCHAR *wsql(const char *pre, const SQLWCHAR *t, const char *post, size_t extra) {
  size_t n = wlen(t), p = 0, i;
  SQLWCHAR *r = malloc((strlen(pre) + 2 * n + strlen(post) + extra + 4) * sizeof(SQLWCHAR));
  if (!r) return NULL;
  wadd(r, &p, pre);
  wadd(r, &p, "[");
  for (i = 0; i < n; i++) {
    r[p++] = t[i];
    if (t[i] == ']') r[p++] = ']';
  }
  wadd(r, &p, "]");
  wadd(r, &p, post);
  return r;
}

static void clear(void) {
  free(st.table);
  free(st.hint);
  free(st.file);
  memset(&st, 0, sizeof(st));
}

/* The statement's diagnostic goes to stderr, as GetError only reads the connection's. */
static void report(SQLHSTMT h) {
  SQLCHAR state[8], msg[512];
  SQLINTEGER nat;
  SQLSMALLINT len;
  if (h && SQL_SUCCEEDED(SQLGetDiagRec(SQL_HANDLE_STMT, h, 1, state, &nat, msg, sizeof(msg), &len)))
    fprintf(stderr, "bcp_exec: [%s] %s\n", state, msg);
}

static int put32(FILE *f, long v) {
  unsigned char b[4] = { v & 0xFF, v >> 8 & 0xFF, v >> 16 & 0xFF, v >> 24 & 0xFF };
  return fwrite(b, 1, 4, f) == 4;
}

/* 1 read, 0 clean end of file, -1 short read. */
static int get32(FILE *f, long *v) {
  unsigned char b[4];
  size_t n = fread(b, 1, 4, f);
  if (n == 0) return 0;
  if (n < 4) return -1;
  *v = (long)(int)((unsigned long)b[0] | (unsigned long)b[1] << 8 | (unsigned long)b[2] << 16 | (unsigned long)b[3] << 24);
  return 1;
}

static int grow(char **b, size_t *cap, size_t need) {
  char *n;
  if (need <= *cap) return 1;
  if (need < *cap * 2) need = *cap * 2;
  if (!(n = realloc(*b, need))) return 0;
  *b = n;
  *cap = need;
  return 1;
}

static long bcpout(SQLHSTMT h, FILE *f) {
  SQLSMALLINT n, c, type;
  char *kind = NULL, *b = NULL;
  size_t cap = 0;
  long rows = -1, count = 0;
  SQLWCHAR *sql = st.table ? wsql("SELECT * FROM ", st.table, "", 0) : wdup(st.hint);
  if (!sql || !SQL_SUCCEEDED(SQLExecDirectW(h, sql, SQL_NTS)) || !SQL_SUCCEEDED(SQLNumResultCols(h, &n)) || n <= 0) goto done;
  if (!(kind = malloc(n)) || !grow(&b, &cap, 8192)) goto done;
  for (c = 0; c < n; c++) {
    SQLLEN t = 0;
    if (!SQL_SUCCEEDED(SQLColAttribute(h, c + 1, SQL_DESC_CONCISE_TYPE, NULL, 0, NULL, &t))) goto done;
    kind[c] = (t == SQL_BINARY || t == SQL_VARBINARY || t == SQL_LONGVARBINARY) ? 'B' : 'T';
  }
  for (;;) {
    SQLRETURN r = SQLFetch(h);
    if (r == SQL_NO_DATA) break;
    if (!SQL_SUCCEEDED(r)) goto done;
    if (count == 0 && (fwrite("ZBC1", 1, 4, f) != 4 || !put32(f, n) || fwrite(kind, 1, n, f) != (size_t)n)) goto done;
    for (c = 0; c < n; c++) {
      size_t len = 0, term = kind[c] == 'T' ? sizeof(SQLWCHAR) : 0;
      SQLLEN ind = 0;
      type = kind[c] == 'T' ? SQL_C_WCHAR : SQL_C_BINARY;
      for (;;) {
        size_t avail = cap - len - term;
        r = SQLGetData(h, c + 1, type, b + len, cap - len, &ind);
        if (r == SQL_NO_DATA) break;
        if (!SQL_SUCCEEDED(r)) goto done;
        if (ind == SQL_NULL_DATA) break;
        if (r == SQL_SUCCESS_WITH_INFO && (ind == SQL_NO_TOTAL || (size_t)ind > avail)) {
          len += avail;
          if (!grow(&b, &cap, len + (ind == SQL_NO_TOTAL ? cap : (size_t)ind - avail) + term + 64)) goto done;
          continue;
        }
        len += ind;
        break;
      }
      if (!put32(f, ind == SQL_NULL_DATA ? -1 : (long)len) || (ind != SQL_NULL_DATA && len && fwrite(b, 1, len, f) != len)) goto done;
    }
    count++;
  }
  rows = count;
done:
  if (rows < 0) report(h);
  free(sql);
  free(kind);
  free(b);
  return rows;
}

static void direct(SQLHDBC dbc, const char *pre, const char *post) {
  SQLHSTMT h;
  SQLWCHAR *sql = wsql(pre, st.table, post, 0);
  if (sql && SQL_SUCCEEDED(SQLAllocHandle(SQL_HANDLE_STMT, dbc, &h))) {
    SQLExecDirectW(h, sql, SQL_NTS);
    SQLFreeHandle(SQL_HANDLE_STMT, h);
  }
  free(sql);
}

static long bcpin(SQLHSTMT h, FILE *f) {
  char magic[4], *kind = NULL, **b = NULL;
  size_t *cap = NULL, p;
  SQLLEN *ind = NULL;
  SQLWCHAR *sql = NULL;
  long n, c, len, rows = -1, count = 0;
  int r = (int)fread(magic, 1, 4, f);
  if (r == 0) return 0;
  if (r < 4 || memcmp(magic, "ZBC1", 4) || get32(f, &n) != 1 || n <= 0 || n > 4096) {
    fprintf(stderr, "bcp_exec: not a bulk-copy data file\n");
    return -1;
  }
  kind = malloc(n);
  b = calloc(n, sizeof(char *));
  cap = calloc(n, sizeof(size_t));
  ind = calloc(n, sizeof(SQLLEN));
  if (!kind || !b || !cap || !ind || fread(kind, 1, n, f) != (size_t)n) goto done;
  if (!(sql = wsql("INSERT INTO ", st.table, " VALUES (", 3 * n))) goto done;
  p = wlen(sql);
  for (c = 0; c < n; c++) wadd(sql, &p, c ? ", ?" : "?");
  wadd(sql, &p, ")");
  if (st.keepid) direct(st.dbc, "SET IDENTITY_INSERT ", " ON");
  for (;;) {
    for (c = 0; c < n; c++) {
      int g = get32(f, &len);
      int txt = kind[c] == 'T';
      if (g == 0 && c == 0) goto end;
      if (g != 1 || len < -1 || (txt && len > 0 && len % 2)) goto bad;
      if (!grow(&b[c], &cap[c], len > 0 ? len : 2)) goto done;
      if (len > 0 && fread(b[c], 1, len, f) != (size_t)len) goto bad;
      ind[c] = len < 0 ? SQL_NULL_DATA : len;
      len = len > 0 ? len : 0;
      if (!SQL_SUCCEEDED(SQLBindParameter(h, c + 1, SQL_PARAM_INPUT, txt ? SQL_C_WCHAR : SQL_C_BINARY,
          txt ? (len > 8000 ? SQL_WLONGVARCHAR : SQL_WVARCHAR) : (len > 8000 ? SQL_LONGVARBINARY : SQL_VARBINARY), (txt ? len / 2 : len) + !len, 0, b[c], len, &ind[c]))) goto done;
    }
    if (!SQL_SUCCEEDED(SQLExecDirectW(h, sql, SQL_NTS))) goto done;
    count++;
  }
bad:
  fprintf(stderr, "bcp_exec: data file is cut short or damaged\n");
  goto done;
end:
  rows = count;
done:
  if (rows < 0) report(h);
  SQLFreeStmt(h, SQL_RESET_PARAMS);
  if (st.keepid) direct(st.dbc, "SET IDENTITY_INSERT ", " OFF");
  if (b) for (c = 0; c < n; c++) free(b[c]);
  free(b);
  free(cap);
  free(ind);
  free(kind);
  free(sql);
  return rows;
}

short bcp_initW(SQLHDBC hdbc, const SQLWCHAR *table, const SQLWCHAR *file, const SQLWCHAR *errfile, int direction) {
  (void)errfile;
  clear();
  if (!hdbc || !file || (direction != DB_IN && direction != DB_OUT) || (direction == DB_IN && !table)) return SQL_ERROR;
  st.dbc = hdbc;
  st.dir = direction;
  if ((table && !(st.table = wdup(table))) || !(st.file = utf8(file))) {
    clear();
    return SQL_ERROR;
  }
  return SQL_SUCCESS;
}

short bcp_control(SQLHDBC hdbc, int option, void *value) {
  if (!hdbc || hdbc != st.dbc) return SQL_ERROR;
  switch (option) {
  case BCPHINTSW:
    free(st.hint);
    st.hint = value ? wdup(value) : NULL;
    return value && !st.hint ? SQL_ERROR : SQL_SUCCESS;
  case BCPKEEPIDENTITY:
    st.keepid = value != NULL;
    return SQL_SUCCESS;
  case BCPFILECP:
  case BCPKEEPNULLS:
  case BCPBATCH:
    return SQL_SUCCESS;
  }
  return SQL_ERROR;
}

short bcp_exec(SQLHDBC hdbc, int *rows) {
  SQLHSTMT h = NULL;
  FILE *f = NULL;
  long n = -1;
  if (rows) *rows = -1;
  if (!hdbc || hdbc != st.dbc || (st.dir == DB_OUT && !st.table && !st.hint)) goto done;
  if (!SQL_SUCCEEDED(SQLAllocHandle(SQL_HANDLE_STMT, hdbc, &h))) {
    h = NULL;
    goto done;
  }
  if (!(f = fopen(st.file, st.dir == DB_OUT ? "wb" : "rb"))) {
    fprintf(stderr, "bcp_exec: cannot open %s\n", st.file);
    goto done;
  }
  n = st.dir == DB_OUT ? bcpout(h, f) : bcpin(h, f);
  if (fclose(f) != 0) n = -1;
done:
  if (h) SQLFreeHandle(SQL_HANDLE_STMT, h);
  clear();
  if (rows) *rows = (int)n;
  return n < 0 ? SQL_ERROR : SQL_SUCCESS;
}
