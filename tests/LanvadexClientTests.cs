using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvadex;
using Microsoft.Data.Sqlite;
using Xunit;

public class LanvadexClientTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory("lanvadex").FullName;
	readonly string server, serverDb, a, b;

	public LanvadexClientTests()
	{
		// Sync with dbfile "main" works on serverDb, as QuarantineSetsChangesAside reads that
		// file's rows directly.
		server = "file://" + Directory.CreateDirectory(Path.Combine(dir, "srv")).FullName;
		serverDb = Path.Combine(dir, "srv", "main.db");
		// Zero bytes, so it holds no schema until a sync uploads one, which
		// CancelStopsSyncBeforeUpload relies on.
		File.WriteAllBytes(serverDb, new byte[0]);
		a = Path.Combine(dir, "a.sqlite");
		b = Path.Combine(dir, "b.sqlite");
		Sql(a, "CREATE TABLE t(id INTEGER PRIMARY KEY, name TEXT); INSERT INTO t VALUES (1, 'one'), (2, 'two')");
	}

	public void Dispose() => Directory.Delete(dir, true);

	static string Sql(string file, string sql)
	{
		// Pooling=False keeps no pooled handle open after the helper returns, so Dispose can
		// delete the directory.
		using var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
		connection.Open();
		var command = connection.CreateCommand();
		command.CommandText = sql;
		return Convert.ToString(command.ExecuteScalar());
	}

	/// <summary>
	/// Yields "1=one,2=two" for the initial rows; the ordered subquery fixes the concatenation
	/// order.
	/// </summary>
	static string Rows(string file) => Sql(file, "SELECT group_concat(id || '=' || name) FROM (SELECT * FROM t ORDER BY id)");

	void Sync(string file) => LanvadexClient.Sync(file, null, server, "main", null, null, null);

	[Fact]
	public void SyncCarriesChangesBetweenLocalFiles()
	{
		Sync(a);
		Sync(b);
		Assert.Equal("1=one,2=two", Rows(b));
		// Changes made in b reach a only by going through the server.
		Sql(b, "UPDATE t SET name = 'uno' WHERE id = 1; DELETE FROM t WHERE id = 2");
		Sync(b);
		Sync(a);
		Assert.Equal("1=uno", Rows(a));
	}

	[Fact]
	public void SyncReportsPhasesInOrder()
	{
		var calls = new List<(int phase, ulong soFar, ulong total)>();
		LanvadexClient.Sync(a, null, server, "main", null, null, null, (token, phase, soFar, total) => calls.Add((phase, soFar, total)));
		var phases = calls.Select(c => c.phase).ToList();
		// Phases never go backwards.
		Assert.Equal(phases.OrderBy(p => p), phases);
		// Every LanvadexPhase value appears, in the same order as Enum.GetValues.
		Assert.Equal(Enum.GetValues<LanvadexPhase>(), phases.Distinct().Select(p => (LanvadexPhase)p));
		Assert.All(calls, c => Assert.True(c.soFar <= c.total));
	}

	[Fact]
	public void SyncWithOptionsCountsSyncIds()
	{
		LanvadexClient.Sync(a, null, server, "main", null, null, null, "{}", out int first, null);
		LanvadexClient.Sync(a, null, server, "main", null, null, null, "{}", out int second, null);
		// Back-to-back syncs of one file get consecutive ids.
		Assert.Equal(first + 1, second);
	}

	[Fact]
	public void CancelStopsSyncBeforeUpload()
	{
		// The callback cancels with its own token as soon as Uploading is reported.
		var ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.Sync(a, null, server, "main", null, null, null,
			(token, phase, soFar, total) => { if (phase == (int)LanvadexPhase.Uploading) LanvadexClient.Cancel(token); }));
		Assert.Equal((int)LanvadexResult.Cancelled, ex.ErrorCode);
		// Nothing was written to the server file.
		Assert.Equal("0", Sql(serverDb, "SELECT count(*) FROM sqlite_master"));
	}

	[Fact]
	public void QuarantineSetsChangesAside()
	{
		Sync(a);
		Sql(a, "INSERT INTO t VALUES (3, 'three')");
		// Row 3 is set aside under a positive id, and the local file reverts to its last synced
		// rows.
		long qid = LanvadexClient.QuarantineSinceLastSync(a, null);
		Assert.True(qid > 0);
		Assert.Equal("1=one,2=two", Rows(a));
		Assert.False(LanvadexClient.SyncQuarantine(a, null, qid, server, "main", null, null, null));
		Assert.Equal("1=one,2=two,3=three", Rows(serverDb));

		Sql(a, "INSERT INTO t VALUES (4, 'four')");
		long second = LanvadexClient.QuarantineSinceLastSync(a, null);
		// Discards row 4, and the id can no longer be used.
		LanvadexClient.DeleteQuarantine(a, null, second);
		Assert.Equal("1=one,2=two,3=three", Rows(a));
		var ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.DeleteQuarantine(a, null, second));
		Assert.Equal((int)LanvadexResult.InvalidArg, ex.ErrorCode);
	}

	[Fact]
	public void FailuresThrowLanvadexException()
	{
		// "Main-1" fails the name check, while "other" is well formed but absent.
		var ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.Sync(a, null, server, "Main-1", null, null, null));
		Assert.Equal((int)LanvadexResult.InvalidDbfileName, ex.ErrorCode);
		Assert.NotEmpty(ex.ErrorString);
		Assert.NotEmpty(ex.ErrorDetails);
		Assert.Equal((int)LanvadexResult.InvalidDbfileName + ": " + ex.ErrorString, ex.Message);
		ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.Sync(a, null, server, "other", null, null, null));
		Assert.Equal((int)LanvadexResult.DbfileNotFound, ex.ErrorCode);
		ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.SyncQuarantine(a, null, 9, server, "main", null, null, null));
		Assert.Equal((int)LanvadexResult.InvalidArg, ex.ErrorCode);
		// Passing a non-null key gives Unsupported.
		ex = Assert.ThrowsAny<LanvadexException>(() => LanvadexClient.QuarantineSinceLastSync(a, "key"));
		Assert.Equal((int)LanvadexResult.Unsupported, ex.ErrorCode);
	}
}
