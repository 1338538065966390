/*
 * Public surface of a wrapper around a native sync library. A static facade forwards every call to
 * one shared implementation instance, and that instance reports failures by throwing the exception
 * type declared here. Native calls return numeric result codes; LanvadexResult gives names to some
 * of them. The exception carries the code, the text looked up for it and any extra details.
 * LanvadexPhase names progress phases numbered from 1.
 */
using System;

namespace Lanvadex
{
/// <summary>
/// Base type that callers catch. Its constructors are internal, so only this assembly creates
/// instances. Its three properties throw NotImplementedException here, so real values come only
/// from an overriding subclass such as LanvadexExceptionInstance.
/// </summary>
public class LanvadexException : Exception
{
    internal LanvadexException()
        : base()
    {
    }
    internal LanvadexException(string message)
        : base(message)
    {
    }
    public virtual int ErrorCode
    {
        get { throw new NotImplementedException("This property should be overridden in the implementation."); }
    }
    public virtual string ErrorString
    {
        get { throw new NotImplementedException("This property should be overridden in the implementation."); }
    }
    public virtual string ErrorDetails
    {
        get { throw new NotImplementedException("This property should be overridden in the implementation."); }
    }
}

/// <summary>
/// Concrete exception thrown by the implementation. It holds the native result code, the text
/// looked up for that code and the optional details string, all set once in the constructor.
/// </summary>
[Serializable]
internal sealed class LanvadexExceptionInstance : LanvadexException
{
    private int _rc;
    private string _errstr;
    private string _details;
	public override string ToString()
	{
		// Example: rc 200, errstr "x" and details "y" give "200 (x): y", then a CRLF, then the
		// base exception text with its stack trace.
		return String.Format("{0} ({1}): {2}\r\n{3}", _rc, _errstr, _details, base.ToString());
	}
    public override string Message
    {
        // Built from the code and text only, so the details string shows in ToString and
        // ErrorDetails but not in Message.
        get { return String.Format("{0}: {1}", _rc, _errstr); }
    }
    public override int ErrorCode
    {
        get { return _rc; }
    }
    public override string ErrorString
    {
        get { return _errstr; }
    }
    public override string ErrorDetails
    {
        get { return _details; }
    }
    internal LanvadexExceptionInstance(int rc, string errstr, string details)
        : base()
    {
        _rc = rc;
        _errstr = errstr;
        _details = details;
    }
}

/// <summary>
/// Names for native result codes; zero means success and is not listed. SyncQuarantine treats
/// Partial as a non-error result, while every other non-zero code is thrown.
/// </summary>
public enum LanvadexResult
{
	Error = 200,
	Partial = 201,

	NetworkConnectionFailed = 456,
	AuthenticationFailed = 712,
	PermissionDenied = 968,

	Http400 = 1224,
	Http406 = 1480,
	Http500 = 1736,
	Http404 = 1992,
	Http502 = 2248,
	HttpOther = 2504,

	ConstraintViolation = 2760,
	UniqueConstraintViolation = 3016,
	CheckConstraintViolation = 3272,
	ForeignKeyConstraintViolation = 3528,

	SyncRejectByRule = 3784,

	WrongDbfile = 4040,

	ServerRollbackDetected = 4296,

	DbfileNotFound = 4552,

	TooManyDeadlocks = 4808,
	LicenseError = 5064,

	InvalidArg = 7880,
	InvalidDbfileName = 13000,
	InvalidAuthSchemeString = 13256,
	Unsupported = 13512,
	DifferentCredentials = 13768,
	Cancelled = 14024,
}

/// <summary>
/// Preparing is fixed at 1 and the rest follow in order, so Applying is 5.
/// </summary>
public enum LanvadexPhase
{
	Preparing = 1,
	Uploading,
	WaitingForResponse,
	Downloading,
	Applying
}

public static class LanvadexClient
{
	/// <summary>
	/// Single instance shared by every call, created when this class is first used; its type's
	/// static constructor runs the native library preload first.
	/// </summary>
	static LanvadexClientImplementation implementation = new LanvadexClientImplementation();
	/// <summary>
	/// Delegate that user code supplies for progress reports; phase arrives as a plain int, and
	/// bytesSoFar and bytesTotal are unsigned 64-bit counts.
	/// </summary>
	public delegate void callback_progress_handler(int cancellation_token, int phase, System.UInt64 bytesSoFar, System.UInt64 bytesTotal);
	
	public static void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password)
	{
		implementation.Sync(fileName, cipherKey, serverUrl, dbfile, authScheme, user, password);
	}
	public static void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, callback_progress_handler callback)
	{
		implementation.Sync(fileName, cipherKey, serverUrl, dbfile, authScheme, user, password, callback);
	}
	/// <summary>
	/// syncId receives the id the native call wrote, or -1 if the native call left it unchanged.
	/// </summary>
	public static void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int syncId, callback_progress_handler callback)
	{
		implementation.Sync(fileName, cipherKey, serverUrl, dbfile, authScheme, user, password, jsOptions, out syncId, callback);
	}
	/// <summary>
	/// Returns true when the native result is Partial and false on success; any other code throws.
	/// </summary>
	public static bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password)
	{
		return implementation.SyncQuarantine(fileName, cipherKey, qid, serverUrl, dbfile, authScheme, user, password);
	}
	public static bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int syncId, callback_progress_handler callback)
	{
		return implementation.SyncQuarantine(fileName, cipherKey, qid, serverUrl, dbfile, authScheme, user, password, jsOptions, out syncId, callback);
	}
	public static long QuarantineSinceLastSync(string fileName, string cipherKey, string jsOptions = null)
	{
		return implementation.QuarantineSinceLastSync(fileName, cipherKey, jsOptions);
	}
	public static void DeleteQuarantine(string fileName, string cipherKey, long qid, string jsOptions = null)
	{
		implementation.DeleteQuarantine(fileName, cipherKey, qid, jsOptions);
	}
	/// <summary>
	/// Forwards the token unchanged to the native cancel entry point; nothing is tracked on the
	/// managed side.
	/// </summary>
	public static void Cancel(int cancellationToken)
	{
		implementation.Cancel(cancellationToken);
	}
}
}
