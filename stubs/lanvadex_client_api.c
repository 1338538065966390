/* Stand-in for the vendor's native client library, lanvadex_client_api, and its sync server, neither of
 * which can be had here. The server is a folder of SQLite files: serverUrl is file://<folder> (or a plain
 * path) and dbfile X is <folder>/X.db. Sign-in is not rebuilt: credentials are accepted as given.
 * It exports only the functions that src/LanvadexClientImplementation.cs calls, with the result codes
 * of LanvadexResult (0 is success, SQLite's own codes for failures inside SQLite), and prints nothing.
 * stubs/lanvadex_client_api.targets builds it: gcc -shared -fPIC ... -lsqlite3 */
#include <pthread.h>
#include <sqlite3.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { NetworkConnectionFailed = 456, DbfileNotFound = 4552, InvalidArg = 7880, InvalidDbfileName = 13000,
	InvalidAuthSchemeString = 13256, Unsupported = 13512, Cancelled = 14024 };
enum { Preparing = 1, Uploading, WaitingForResponse, Downloading, Applying };

typedef void (*progress_handler)(int cancellationToken, int phase, sqlite3_uint64 bytesSoFar,
	sqlite3_uint64 bytesTotal, void *data);

/* A sync in progress, found by its cancellation token. */
struct job { int token; int cancelled; progress_handler progress; void *data; struct job *next; };
static struct job *jobs;
static int last_token;
static pthread_mutex_t jobs_lock = PTHREAD_MUTEX_INITIALIZER;

/* Each table of loc is created in main when missing, and its rows that differ from last are written
 * there; rows that last has and loc no longer has are deleted from main. */
static const char changes_sql[] =
	"SELECT group_concat(iif(m.name IS NULL, t.sql || ';', '')"
	" || printf('INSERT OR REPLACE INTO main.\"%w\"(rowid,%s) SELECT rowid,* FROM loc.\"%w\"', t.name,"
	"  (SELECT group_concat(printf('\"%w\"', c.name)) FROM pragma_table_info(t.name, 'loc') c), t.name)"
	" || iif(l.name IS NULL, ';', printf(' EXCEPT SELECT rowid,* FROM last.\"%w\";"
	"DELETE FROM main.\"%w\" WHERE rowid IN (SELECT rowid FROM last.\"%w\" EXCEPT SELECT rowid FROM loc.\"%w\");',"
	"  t.name, t.name, t.name, t.name)), '')"
	" FROM loc.sqlite_master t"
	" LEFT JOIN main.sqlite_master m ON m.type = 'table' AND m.name = t.name"
	" LEFT JOIN last.sqlite_master l ON l.type = 'table' AND l.name = t.name"
	" WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite\\_%' ESCAPE '\\'";

/* Empties every table of loc. */
static const char empty_sql[] =
	"SELECT group_concat(printf('DELETE FROM loc.\"%w\";', name), '') FROM loc.sqlite_master"
	" WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'";

static int fail(char **details, int rc, const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	*details = sqlite3_vmprintf(fmt, ap);
	va_end(ap);
	return rc;
}

static int exists(const char *path)
{
	return access(path, F_OK) == 0;
}

static sqlite3_uint64 file_size(const char *path)
{
	struct stat st;
	return stat(path, &st) ? 0 : (sqlite3_uint64)st.st_size;
}

static int check_key(const char *cipherKey, char **details)
{
	*details = 0;
	if (cipherKey && *cipherKey)
		return fail(details, Unsupported, "a cipherKey is given, but this SQLite has no encryption");
	return SQLITE_OK;
}

/* Checks what reaches the server; *server is then the dbfile's path in the server folder. */
static int check_server(const char *serverUrl, const char *dbfile, const char *authScheme, char **server, char **details)
{
	const char *p = authScheme, *folder = serverUrl ? serverUrl : "";
	int ok = dbfile && *dbfile >= 'a' && *dbfile <= 'z';
	struct stat st;
	if (p) {
		while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
			p++;
		if (*p != '{')
			return fail(details, InvalidAuthSchemeString, "authScheme is not a JSON object: %s", authScheme);
	}
	for (p = dbfile; ok && *++p;)
		ok = (*p >= 'a' && *p <= 'z') || (*p >= '0' && *p <= '9') || *p == '_';
	if (!ok)
		return fail(details, InvalidDbfileName, "invalid dbfile name: %s", dbfile);
	if (strncmp(folder, "file://", 7) == 0)
		folder += 7;
	if (stat(folder, &st) || !S_ISDIR(st.st_mode))
		return fail(details, NetworkConnectionFailed, "no server folder at %s", folder);
	*server = sqlite3_mprintf("%s/%s.db", folder, dbfile);
	if (!exists(*server))
		return fail(details, DbfileNotFound, "dbfile %s not found: %s", dbfile, *server);
	return SQLITE_OK;
}

static int quarantine_file(const char *fileName, sqlite3_int64 qid, char **qfile, char **details)
{
	*qfile = sqlite3_mprintf("%s-q%lld", fileName, qid);
	return exists(*qfile) ? SQLITE_OK : fail(details, InvalidArg, "no quarantine %lld: %s", qid, *qfile);
}

/* Opens main_db with loc and last attached ("" attaches an empty temporary database). */
static int open_set(const char *main_db, const char *loc, const char *last, sqlite3 **db, char **details)
{
	char *sql = sqlite3_mprintf("ATTACH %Q AS loc; ATTACH %Q AS last", loc, last);
	int rc = sqlite3_open(main_db, db);
	if (rc == SQLITE_OK)
		rc = sqlite3_exec(*db, sql, 0, 0, 0);
	sqlite3_free(sql);
	return rc ? fail(details, rc, "%s: %s", main_db, sqlite3_errmsg(*db)) : rc;
}

/* Runs the script that the query gen writes. */
static int run_script(sqlite3 *db, const char *gen)
{
	sqlite3_stmt *st;
	char *script = 0;
	int rc = sqlite3_prepare_v2(db, gen, -1, &st, 0);
	if (rc == SQLITE_OK && sqlite3_step(st) == SQLITE_ROW)
		script = sqlite3_mprintf("%s", (const char *)sqlite3_column_text(st, 0));
	if (rc == SQLITE_OK)
		rc = sqlite3_finalize(st);
	if (rc == SQLITE_OK && script)
		rc = sqlite3_exec(db, script, 0, 0, 0);
	sqlite3_free(script);
	return rc;
}

/* Makes the file "to" a copy of the file "from", with the backup API of SQLite. */
static int copy_db(const char *from, const char *to, char **details)
{
	sqlite3 *src = 0, *dst = 0;
	sqlite3_backup *b = 0;
	int rc = sqlite3_open(from, &src);
	if (rc == SQLITE_OK)
		rc = sqlite3_open(to, &dst);
	if (rc == SQLITE_OK && !(b = sqlite3_backup_init(dst, "main", src, "main")))
		rc = sqlite3_errcode(dst);
	if (b) {
		sqlite3_backup_step(b, -1);
		rc = sqlite3_backup_finish(b);
	}
	if (rc)
		fail(details, rc, "%s: %s", to, sqlite3_errmsg(dst ? dst : src));
	sqlite3_close(src);
	sqlite3_close(dst);
	return rc;
}

/* Reports a phase, then tells whether the job's token was cancelled. */
static int report(struct job *j, int phase, sqlite3_uint64 bytesSoFar, sqlite3_uint64 bytesTotal)
{
	int cancelled;
	if (j->progress)
		j->progress(j->token, phase, bytesSoFar, bytesTotal, j->data);
	pthread_mutex_lock(&jobs_lock);
	cancelled = j->cancelled;
	pthread_mutex_unlock(&jobs_lock);
	return cancelled;
}

/* Uploads the changes of fileName since its last sync to server, then makes fileName a copy of server. */
static int sync_file(const char *fileName, const char *server, progress_handler progress, void *data,
	int *syncId, char **details)
{
	char *lastsync = sqlite3_mprintf("%s-lastsync", fileName), *sql;
	struct job j = { 0, 0, progress, data, 0 }, **p;
	sqlite3 *db = 0;
	sqlite3_stmt *st = 0;
	sqlite3_uint64 n, m;
	int rc, id = 0;

	pthread_mutex_lock(&jobs_lock);
	j.token = ++last_token;
	j.next = jobs;
	jobs = &j;
	pthread_mutex_unlock(&jobs_lock);

	if (report(&j, Preparing, 0, 0))
		goto cancelled;
	if ((rc = open_set(server, fileName, exists(lastsync) ? lastsync : "", &db, details)))
		goto done;
	n = file_size(fileName);
	if (report(&j, Uploading, 0, n))
		goto cancelled;
	rc = sqlite3_exec(db, "BEGIN IMMEDIATE", 0, 0, 0);
	if (rc == SQLITE_OK)
		rc = run_script(db, changes_sql);
	if (rc == SQLITE_OK)
		rc = sqlite3_prepare_v2(db, "PRAGMA main.user_version", -1, &st, 0);
	if (rc == SQLITE_OK && sqlite3_step(st) == SQLITE_ROW)
		id = sqlite3_column_int(st, 0) + 1;
	sqlite3_finalize(st);
	sql = sqlite3_mprintf("PRAGMA main.user_version = %d", id);
	if (rc == SQLITE_OK)
		rc = sqlite3_exec(db, sql, 0, 0, 0);
	sqlite3_free(sql);
	if (rc) {
		fail(details, rc, "%s: %s", server, sqlite3_errmsg(db));
		goto done;
	}
	if (report(&j, Uploading, n, n) || report(&j, WaitingForResponse, 0, 0))
		goto cancelled;
	if ((rc = sqlite3_exec(db, "COMMIT", 0, 0, 0))) {
		fail(details, rc, "%s: %s", server, sqlite3_errmsg(db));
		goto done;
	}
	*syncId = id;
	m = file_size(server);
	if (report(&j, Downloading, 0, m) || report(&j, Downloading, m, m) || report(&j, Applying, 0, 0))
		goto cancelled;
	if ((rc = copy_db(server, fileName, details)) == SQLITE_OK)
		rc = copy_db(fileName, lastsync, details);
	goto done;
cancelled:
	rc = fail(details, Cancelled, "sync of %s cancelled by token %d", fileName, j.token);
done:
	sqlite3_close(db); /* rolls back an upload not yet committed */
	sqlite3_free(lastsync);
	pthread_mutex_lock(&jobs_lock);
	for (p = &jobs; *p != &j; p = &(*p)->next)
		;
	*p = j.next;
	pthread_mutex_unlock(&jobs_lock);
	return rc;
}

void lanvadex_cancel(int cancellationToken)
{
	struct job *j;
	pthread_mutex_lock(&jobs_lock);
	for (j = jobs; j; j = j->next)
		if (j->token == cancellationToken)
			j->cancelled = 1;
	pthread_mutex_unlock(&jobs_lock);
}

int lanvadex_sync3(const char *fileName, const char *cipherKey, const char *serverUrl, const char *dbfile,
	const char *authScheme, const char *user, const char *password, const char *tempDir,
	progress_handler progress, void *dataobject, const char *jsSyncOptions, int *syncId, char **pszErrorDetails)
{
	char *server = 0;
	int rc = check_key(cipherKey, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = check_server(serverUrl, dbfile, authScheme, &server, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = sync_file(fileName, server, progress, dataobject, syncId, pszErrorDetails);
	sqlite3_free(server);
	return rc;
}

int lanvadex_sync_quarantine3(const char *fileName, const char *cipherKey, sqlite3_int64 qid,
	const char *serverUrl, const char *dbfile, const char *authScheme, const char *user, const char *password,
	const char *tempDir, progress_handler progress, void *dataobject, const char *jsSyncOptions, int *syncId,
	char **pszErrorDetails)
{
	char *server = 0, *qfile = 0;
	sqlite3 *db = 0;
	int rc = check_key(cipherKey, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = check_server(serverUrl, dbfile, authScheme, &server, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = quarantine_file(fileName, qid, &qfile, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = open_set(fileName, qfile, "", &db, pszErrorDetails);
	if (rc == SQLITE_OK && (rc = run_script(db, changes_sql)))
		fail(pszErrorDetails, rc, "%s: %s", fileName, sqlite3_errmsg(db));
	sqlite3_close(db);
	if (rc == SQLITE_OK)
		rc = sync_file(fileName, server, progress, dataobject, syncId, pszErrorDetails);
	if (rc == SQLITE_OK)
		remove(qfile);
	sqlite3_free(server);
	sqlite3_free(qfile);
	return rc;
}

int lanvadex_quarantine_since_last_sync3(const char *fileName, const char *cipherKey, const char *tempDir,
	const char *jsOptions, sqlite3_int64 *pi_qid, char **pszErrorDetails)
{
	char *lastsync = sqlite3_mprintf("%s-lastsync", fileName), *qfile = 0;
	sqlite3_int64 qid = 0;
	sqlite3 *db = 0;
	int has_last = exists(lastsync), rc = check_key(cipherKey, pszErrorDetails);
	if (rc == SQLITE_OK) {
		do {
			sqlite3_free(qfile);
			qfile = sqlite3_mprintf("%s-q%lld", fileName, ++qid);
		} while (exists(qfile));
		rc = open_set(qfile, fileName, has_last ? lastsync : "", &db, pszErrorDetails);
		if (rc == SQLITE_OK) {
			rc = sqlite3_exec(db, "BEGIN", 0, 0, 0);
			if (rc == SQLITE_OK)
				rc = run_script(db, changes_sql);
			if (rc == SQLITE_OK && !has_last)
				rc = run_script(db, empty_sql);
			if (rc == SQLITE_OK)
				rc = sqlite3_exec(db, "COMMIT", 0, 0, 0);
			if (rc)
				fail(pszErrorDetails, rc, "%s: %s", qfile, sqlite3_errmsg(db));
		}
		sqlite3_close(db);
		if (rc == SQLITE_OK && has_last)
			rc = copy_db(lastsync, fileName, pszErrorDetails);
		if (rc)
			remove(qfile);
		else
			*pi_qid = qid;
	}
	sqlite3_free(lastsync);
	sqlite3_free(qfile);
	return rc;
}

int lanvadex_delete_quarantine3(const char *fileName, const char *cipherKey, sqlite3_int64 qid,
	const char *jsOptions, char **pszErrorDetails)
{
	char *qfile = 0;
	int rc = check_key(cipherKey, pszErrorDetails);
	if (rc == SQLITE_OK)
		rc = quarantine_file(fileName, qid, &qfile, pszErrorDetails);
	if (rc == SQLITE_OK)
		remove(qfile);
	sqlite3_free(qfile);
	return rc;
}

const char *lanvadex_errstr(int rc)
{
	switch (rc) {
	case NetworkConnectionFailed: return "network connection failed";
	case DbfileNotFound: return "dbfile not found";
	case InvalidArg: return "invalid argument";
	case InvalidDbfileName: return "invalid dbfile name";
	case InvalidAuthSchemeString: return "invalid auth scheme string";
	case Unsupported: return "unsupported";
	case Cancelled: return "cancelled";
	default: return sqlite3_errstr(rc);
	}
}

void lanvadex_free(void *p)
{
	sqlite3_free(p);
}
