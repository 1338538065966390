using System;
using Lanvadex;

// Syncs a local SQLite file with a dbfile on a sync server: Program <local file> <server URL> <dbfile>
try
{
	// This overload takes an options string and returns the new sync id through the out parameter.
	LanvadexClient.Sync(args[0], null, args[1], args[2], null, null, null, "", out int syncId,
		(token, phase, bytesSoFar, bytesTotal) => Console.WriteLine($"{(LanvadexPhase)phase}: {bytesSoFar} of {bytesTotal} bytes"));
	Console.WriteLine($"sync id: {syncId}");
	return 0;
}
catch (LanvadexException ex)
{
	Console.WriteLine($"error {ex.ErrorCode}: {ex.ErrorString}: {ex.ErrorDetails}");
	return 1;
}
