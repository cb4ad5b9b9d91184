/*
 * Stand-in for the "Microsoft Access Driver (*.mdb, *.accdb)" ODBC driver, which can't be had on
 * Linux. It is linked against Debian's SQLite ODBC driver (libsqliteodbc), so every call it does not
 * define here resolves to that driver. It defines only the calls that need the Access behaviour:
 * connecting (Dbq= names the database file, which must exist) and preparing/executing, where the
 * Access SQL the project sends is turned into SQLite SQL. The driver manager converts the wide
 * (W) calls of System.Data.Odbc to these ANSI ones, as the SQLite driver has no wide entry points.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <langinfo.h>
#include <locale.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>

#define SQLITE_DRIVER "/usr/lib/x86_64-linux-gnu/odbc/libsqlite3odbc.so"

/* The SQLite driver's own entry point of that name (ours hides it for the driver manager). */
static void *real(const char *name)
{
    static void *library;
    if (!library) library = dlopen(SQLITE_DRIVER, RTLD_NOW | RTLD_LOCAL);
    return library ? dlsym(library, name) : NULL;
}

typedef struct { char *text; size_t length, size; } buffer;

static void put(buffer *out, const char *text, size_t length)
{
    if (out->length + length + 1 > out->size) {
        out->size = (out->length + length + 1) * 2;
        out->text = realloc(out->text, out->size);
    }
    memcpy(out->text + out->length, text, length);
    out->length += length;
    out->text[out->length] = 0;
}

static void puts_(buffer *out, const char *text) { put(out, text, strlen(text)); }

static int word_is(const char *word, size_t length, const char *name)
{
    return strlen(name) == length && strncasecmp(word, name, length) == 0;
}

/* Access functions that SQLite knows under another name (IIf, Trim, Like, Is Null are the same). */
static const char *function_name(const char *word, size_t length)
{
    static const char *map[][2] = {{"Len", "length"}, {"Nz", "ifnull"}};
    for (size_t i = 0; i < sizeof map / sizeof *map; i++)
        if (word_is(word, length, map[i][0])) return map[i][1];
    return NULL;
}

/*
 * Turns Access SQL into SQLite SQL outside string literals and bracketed names: "SELECT TOP n" ends
 * its (sub)query with "LIMIT n", "&" joins text as "||", @@IDENTITY is last_insert_rowid() and the
 * functions above take their SQLite names.
 */
static char *translate(const char *sql, size_t length)
{
    buffer out = {0};
    long limits[64] = {0}; /* pending TOP per parenthesis depth, 0 = none */
    int depth = 0;
    char previous[16] = "";
    const char *p = sql, *end = sql + length;
    put(&out, "", 0);
    while (p < end) {
        const char *start = p;
        if (*p == '\'' || *p == '[') {
            char close = *p == '[' ? ']' : '\'';
            for (p++; p < end; p++)
                if (*p == close) {
                    if (close == '\'' && p + 1 < end && p[1] == '\'') p++; else break;
                }
            if (p < end) p++;
            put(&out, start, p - start);
        } else if (*p == '@' && end - p >= 10 && strncasecmp(p, "@@IDENTITY", 10) == 0) {
            puts_(&out, "last_insert_rowid()"); /* the id the connection's last INSERT gave */
            p += 10;
        } else if (*p == '&') {
            puts_(&out, "||");
            p++;
        } else if (*p == '(' || *p == ')') {
            if (*p == '(') { if (depth < 63) limits[++depth] = 0; }
            else if (depth > 0) {
                if (limits[depth]) {
                    char text[32];
                    snprintf(text, sizeof text, " LIMIT %ld", limits[depth]);
                    puts_(&out, text);
                }
                depth--;
            }
            put(&out, p++, 1);
            previous[0] = 0;
        } else if (isalpha((unsigned char)*p) || *p == '_') {
            while (p < end && (isalnum((unsigned char)*p) || *p == '_')) p++;
            size_t size = p - start;
            const char *next = p;
            while (next < end && isspace((unsigned char)*next)) next++;
            const char *name;
            if (word_is(start, size, "TOP") && (word_is(previous, strlen(previous), "SELECT")
                    || word_is(previous, strlen(previous), "DISTINCT")) && next < end && isdigit((unsigned char)*next)) {
                limits[depth] = strtol(next, (char **)&p, 10);
                while (p < end && isspace((unsigned char)*p)) p++;
                continue;
            }
            if (next < end && *next == '(' && (name = function_name(start, size))) puts_(&out, name);
            else put(&out, start, size);
            if (size < sizeof previous) { memcpy(previous, start, size); previous[size] = 0; }
            else previous[0] = 0;
        } else {
            if (!isspace((unsigned char)*p)) previous[0] = 0;
            put(&out, p++, 1);
        }
    }
    if (limits[0]) {
        while (out.length && (isspace((unsigned char)out.text[out.length - 1]) || out.text[out.length - 1] == ';'))
            out.text[--out.length] = 0;
        char text[32];
        snprintf(text, sizeof text, " LIMIT %ld", limits[0]);
        puts_(&out, text);
    }
    return out.text;
}

static size_t sql_length(SQLCHAR *sql, SQLINTEGER length)
{
    return length == SQL_NTS ? strlen((char *)sql) : (size_t)length;
}

SQLRETURN SQL_API SQLPrepare(SQLHSTMT statement, SQLCHAR *sql, SQLINTEGER length)
{
    SQLRETURN (*prepare)(SQLHSTMT, SQLCHAR *, SQLINTEGER) = real("SQLPrepare");
    char *text = translate((char *)sql, sql_length(sql, length));
    SQLRETURN result = prepare(statement, (SQLCHAR *)text, SQL_NTS);
    free(text);
    return result;
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT statement, SQLCHAR *sql, SQLINTEGER length)
{
    SQLRETURN (*execute)(SQLHSTMT, SQLCHAR *, SQLINTEGER) = real("SQLExecDirect");
    char *text = translate((char *)sql, sql_length(sql, length));
    SQLRETURN result = execute(statement, (SQLCHAR *)text, SQL_NTS);
    free(text);
    return result;
}

/* The value of KEY in an ODBC connection string ("Dbq" -> the database file), or NULL. */
static char *attribute(const char *text, const char *key)
{
    size_t size = strlen(key);
    for (const char *p = text; p && *p; p = strchr(p, ';') ? strchr(p, ';') + 1 : NULL) {
        while (*p == ' ') p++;
        if (strncasecmp(p, key, size) == 0 && p[size] == '=') {
            const char *value = p + size + 1, *stop = strchr(value, ';');
            size_t length = stop ? (size_t)(stop - value) : strlen(value);
            if (*value == '{' && length > 1) { value++; length -= 2; }
            return strndup(value, length);
        }
    }
    return NULL;
}

/*
 * Opens the Dbq= file through the SQLite driver. NoCreat makes a missing file fail as it does with
 * Access, instead of a new empty database; ReadOnly=1 makes the connection refuse writes.
 */
SQLRETURN SQL_API SQLDriverConnect(SQLHDBC connection, SQLHWND window, SQLCHAR *in, SQLSMALLINT inLength,
    SQLCHAR *out, SQLSMALLINT outSize, SQLSMALLINT *outLength, SQLUSMALLINT completion)
{
    SQLRETURN (*connect)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *,
        SQLUSMALLINT) = real("SQLDriverConnect");
    char *given = strndup((char *)in, inLength == SQL_NTS ? strlen((char *)in) : (size_t)inLength);
    char *file = attribute(given, "Dbq"), *readOnly = attribute(given, "ReadOnly");
    buffer text = {0};
    puts_(&text, "Database=");
    puts_(&text, file ? file : "");
    puts_(&text, ";NoCreat=1;Timeout=10000");
    /* The driver manager converts System.Data.Odbc's UTF-16 through the process locale; the SQLite
     * database holds UTF-8, so a C locale would turn accented letters into '?'. */
    if (strcmp(nl_langinfo(CODESET), "UTF-8") != 0) setlocale(LC_CTYPE, "C.UTF-8");
    SQLRETURN result = connect(connection, window, (SQLCHAR *)text.text, SQL_NTS, out, outSize, outLength,
        SQL_DRIVER_NOPROMPT);
    if (SQL_SUCCEEDED(result) && readOnly && atoi(readOnly) != 0) {
        SQLRETURN (*allocate)(SQLSMALLINT, SQLHANDLE, SQLHANDLE *) = real("SQLAllocHandle");
        SQLRETURN (*release)(SQLSMALLINT, SQLHANDLE) = real("SQLFreeHandle");
        SQLRETURN (*execute)(SQLHSTMT, SQLCHAR *, SQLINTEGER) = real("SQLExecDirect");
        SQLHSTMT statement;
        if (SQL_SUCCEEDED(allocate(SQL_HANDLE_STMT, connection, &statement))) {
            execute(statement, (SQLCHAR *)"PRAGMA query_only=1", SQL_NTS);
            release(SQL_HANDLE_STMT, statement);
        }
    }
    free(given); free(file); free(readOnly); free(text.text);
    (void)completion;
    return result;
}

