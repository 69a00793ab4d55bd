/*
 * Stand-in for the Microsoft Access ODBC driver ("Microsoft Access Driver (*.mdb, *.accdb)"),
 * which cannot be had on Linux. Each MFCS database file is an SQLite file; the SQLite3 ODBC
 * driver (libsqlite3odbc, linked below) does the ODBC and SQL work. This library defines only
 * what the adapter needs and that driver does otherwise:
 *  - SQLDriverConnect: takes the file from DBQ= (passed through unchanged) and refuses a
 *    missing file, as the Access driver does;
 *  - the LAST() aggregate: the last value of its group, in row order.
 * Every other ODBC function is found in libsqlite3odbc. Built and registered by install.sh.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>
#include <sqlite3.h>

typedef SQLRETURN (*DriverConnectFn)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *,
                                     SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC hdbc, SQLHWND hwnd, SQLCHAR *connIn, SQLSMALLINT connInLen,
                                   SQLCHAR *connOut, SQLSMALLINT connOutMax, SQLSMALLINT *connOutLen,
                                   SQLUSMALLINT driverCompletion)
{
    DriverConnectFn sqliteDriverConnect = (DriverConnectFn)dlsym(RTLD_NEXT, "SQLDriverConnect");
    size_t length = connInLen == SQL_NTS ? strlen((char *)connIn) : (size_t)connInLen;
    /* every "DBQ=" becomes "Database=" (5 more characters each), then ";NoCreat=1" */
    char *rewritten = malloc(length * 2 + 16);
    char *out = rewritten;
    SQLRETURN result;

    for (size_t i = 0; i < length; ++i) {
        if ((i == 0 || connIn[i - 1] == ';') && strncmp((char *)connIn + i, "DBQ=", 4) == 0) {
            out = stpcpy(out, "Database=");
            i += 3;
        } else {
            *out++ = (char)connIn[i];
        }
    }
    strcpy(out, ";NoCreat=1");

    result = sqliteDriverConnect(hdbc, hwnd, (SQLCHAR *)rewritten, SQL_NTS, connOut, connOutMax,
                                 connOutLen, driverCompletion);
    free(rewritten);
    return result;
}

static void lastStep(sqlite3_context *context, int argc, sqlite3_value **argv)
{
    sqlite3_value **last = sqlite3_aggregate_context(context, sizeof *last);
    if (last) {
        sqlite3_value_free(*last);
        *last = sqlite3_value_dup(argv[0]);
    }
}

static void lastFinal(sqlite3_context *context)
{
    sqlite3_value **last = sqlite3_aggregate_context(context, 0);
    if (last && *last) {
        sqlite3_result_value(context, *last);
        sqlite3_value_free(*last);
    }
}

static int registerLast(sqlite3 *db, char **error, const void *api)
{
    return sqlite3_create_function(db, "LAST", 1, SQLITE_UTF8, 0, 0, lastStep, lastFinal);
}

__attribute__((constructor)) static void load(void)
{
    sqlite3_auto_extension((void (*)(void))registerLast);
}
