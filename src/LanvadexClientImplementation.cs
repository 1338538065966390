/*
 * Binds the public API to a native DLL through P/Invoke. Each method encodes its string arguments
 * as zero-terminated UTF-8 arrays, adds the system temp path where the entry point takes one,
 * calls the matching native function and turns a non-zero result code into a
 * LanvadexExceptionInstance. Native error details come back as a pointer; the text is copied into
 * a managed string and the pointer is then released with lanvadex_free. Progress goes through one
 * shared bridge delegate plus a GCHandle to a per-call progress_handler_hook_info, which native
 * code passes back on each callback. On .NET Framework a static constructor first tries to load
 * the DLL from an architecture-specific folder.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Lanvadex
{
	/// <summary>
	/// Wraps a user progress delegate for one native call. The constructor allocates a normal
	/// GCHandle to the object itself, ptr exposes that handle as an IntPtr for native code, and
	/// free releases it. free must run only after the native call has returned, because from_ptr on
	/// a freed handle is invalid.
	/// </summary>
	internal class progress_handler_hook_info
	{
		private LanvadexClient.callback_progress_handler _func;
		private object _user_data;
		private GCHandle _h;

		internal IntPtr ptr
		{
			get { return (IntPtr)_h; }
		}

		/// <summary>
		/// Inverse of ptr: turns the IntPtr received from native code back into the handle and
		/// returns its target, or null if the target is not this type.
		/// </summary>
		internal static progress_handler_hook_info from_ptr(IntPtr p)
		{
			GCHandle h = (GCHandle)p;
			return h.Target as progress_handler_hook_info;
		}

		internal progress_handler_hook_info(LanvadexClient.callback_progress_handler func, object v)
		{
			_func = func;
			_user_data = v;
			_h = GCHandle.Alloc(this);
		}

		/// <summary>
		/// Does nothing when the wrapper was built with a null delegate.
		/// </summary>
		internal void call(int cancel_token, int phase, System.UInt64 bytesSoFar, System.UInt64 bytesTotal)
		{
			if (null != _func)
			{
				_func(cancel_token, phase, bytesSoFar, bytesTotal);
			}
		}

		/// <summary>
		/// Clears the references and releases the handle; after this, the IntPtr from ptr no longer
		/// refers to this object.
		/// </summary>
		internal void free()
		{
			_func = null;
			_user_data = null;
			_h.Free();
		}
	}

	/// <summary>
	/// Contract the implementation satisfies; LanvadexClient holds and calls the concrete class
	/// directly.
	/// </summary>
	internal interface ILanvadexClientImplementation
	{
		void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password);
		void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, LanvadexClient.callback_progress_handler callback);
		void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int syncId, LanvadexClient.callback_progress_handler callback);
		bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int syncId, LanvadexClient.callback_progress_handler callback);
		bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password);
		long QuarantineSinceLastSync(string fileName, string cipherKey, string jsOptions);
		long QuarantineSinceLastSync(string fileName, string cipherKey);
		void DeleteQuarantine(string fileName, string cipherKey, long qid, string jsOptions);
		void DeleteQuarantine(string fileName, string cipherKey, long qid);
		void Cancel(int cancellationToken);
	}

	internal class LanvadexClientImplementation : ILanvadexClientImplementation
	{
		internal static class utils
		{
			/// <summary>
			/// Returns null for null input, so native code gets a null pointer. Allocates one byte
			/// beyond the encoded length for the terminator. For example, "é" needs 2 bytes, so buf
			/// gets 3, GetBytes returns 2 and buf[2] is set to 0. An empty string yields a single
			/// zero byte.
			/// </summary>
			internal static byte[] to_utf8(UTF8Encoding enc, string sourceText)
			{
				if (null == sourceText)
					return null;

				int nbytes = enc.GetByteCount(sourceText) + 1; // null

				byte[] buf = new byte[nbytes];

				nbytes = enc.GetBytes(sourceText, 0, sourceText.Length, buf, 0);

				buf[nbytes] = (byte)0; // null

				return buf;
			}

			/// <summary>
			/// Copies a native UTF-8 string into managed memory. A null pointer gives null and
			/// length 0 gives an empty string. Length -1 means scan for the zero terminator: bytes
			/// 'h','i',0 give length 2 and the result "hi".
			/// </summary>
			internal static string from_utf8(UTF8Encoding enc, IntPtr nativestring, int nativestringlen)
			{
				if (IntPtr.Zero == nativestring)
					return null;

				if (nativestringlen == 0)
					return "";

				if (-1 == nativestringlen)
				{
					nativestringlen = 0;
					while (0 != Marshal.ReadByte(nativestring, nativestringlen))
						nativestringlen++;
				}

				var buf = new byte[nativestringlen];
				Marshal.Copy(nativestring, buf, 0, nativestringlen);
				return enc.GetString(buf, 0, nativestringlen);
			}
		}

		/// <summary>
		/// File name used by every DllImport here and by the preload path.
		/// </summary>
		private const string MY_DLL = "lanvadex_client_api.dll";

		#region imports from kernel32

		/// <summary>
		/// Used only to preload the DLL from a chosen path.
		/// </summary>
		[DllImport("kernel32")]
		private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

		#endregion

		#region imports from dll

		/// <summary>
		/// Takes the token as given; Cancel is its only caller.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			void lanvadex_cancel(int cancellationToken);

		/// <summary>
		/// Every native entry point here uses the cdecl convention, and its string parameters are
		/// byte arrays built by to_utf8. Each error-details out pointer, when set, is native memory
		/// that must be released with lanvadex_free after copying.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_sync(byte[] zFilename,
				byte[] zCipherKey,
				byte[] zServerUrl,
				byte[] zDbFile,
				byte[] zAuthScheme,
				byte[] zUser,
				byte[] zPassword,
				byte[] zTempDir,
				out IntPtr pszErrorDetails);

		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_sync2(byte[] zFilename,
				byte[] zCipherKey,
				byte[] zServerUrl,
				byte[] zDbFile,
				byte[] zAuthScheme,
				byte[] zUser,
				byte[] zPassword,
				byte[] zTempDir,
                callback_progress_handler progress,
                IntPtr dataobject,
				out IntPtr pszErrorDetails);

		/// <summary>
		/// Variant used by Sync. It adds a progress callback with an opaque pointer passed back to
		/// it, a UTF-8 options string, and syncId, which the caller initializes and native code may
		/// update through ref.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_sync3(byte[] zFilename,
				byte[] zCipherKey,
				byte[] zServerUrl,
				byte[] zDbFile,
				byte[] zAuthScheme,
				byte[] zUser,
				byte[] zPassword,
				byte[] zTempDir,
                callback_progress_handler progress,
                IntPtr dataobject,
				byte[] zJsSyncOptions,
				ref int syncId,
				out IntPtr pszErrorDetails);

		//int lanvadex_sync_quarantine(const char* filename,
		//	const char* cipherKey,
		//	sqlite3_int64 qid,
		//	const char* serverUrl,
		//	const char* dbfile,
		//	const char* authScheme,
		//	const char* user,
		//	const char* password,
		//	const char* tempDir,
		//	char** ppszErrorDetails);
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_sync_quarantine(
				byte[] zFilename,
				byte[] zCipherKey,
				Int64 qid,
				byte[] zServerUrl,
				byte[] zDbFile,
				byte[] zAuthScheme,
				byte[] zUser,
				byte[] zPassword,
				byte[] zTempDir,
				out IntPtr pszErrorDetails);

		/// <summary>
		/// Used by SyncQuarantine; same shape as lanvadex_sync3, with the quarantine id inserted
		/// after the cipher key.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_sync_quarantine3(
				byte[] zFilename,
				byte[] zCipherKey,
				Int64 qid,
				byte[] zServerUrl,
				byte[] zDbFile,
				byte[] zAuthScheme,
				byte[] zUser,
				byte[] zPassword,
				byte[] zTempDir,
                callback_progress_handler progress,
                IntPtr dataobject,
				byte[] zJsSyncOptions,
				ref int syncId,
				out IntPtr pszErrorDetails);

		//	int lanvadex_quarantine_since_last_sync(const char* filename,
		//		const char* cipherKey,
		//		const char* tempDir,
		//		sqlite3_int64* pi_qid,
		//		char** ppszErrorDetails);

		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_quarantine_since_last_sync(
				byte[] zFilename,
				byte[] zCipherKey,
				byte[] zTempDir,
				ref Int64 pi_qid,
				out IntPtr pszErrorDetails);

		/// <summary>
		/// Used by QuarantineSinceLastSync; pi_qid is written through ref and becomes the method's
		/// return value.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_quarantine_since_last_sync3(
				byte[] zFilename,
				byte[] zCipherKey,
				byte[] zTempDir,
				byte[] zJsOptions,
				ref Int64 pi_qid,
				out IntPtr pszErrorDetails);

		//int lanvadex_delete_quarantine(
		//const char* filename,
		//	const char* cipherKey,
		//	sqlite3_int64 qid,
		//	char** ppszErrorDetails);

		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_delete_quarantine(
				byte[] zFilename,
				byte[] zCipherKey,
				Int64 qid,
				out IntPtr pszErrorDetails);

		/// <summary>
		/// Used by DeleteQuarantine; the options string comes after the id, and no temp directory
		/// is passed.
		/// </summary>
		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			int lanvadex_delete_quarantine3(
				byte[] zFilename,
				byte[] zCipherKey,
				Int64 qid,
				byte[] zJsOptions,
				out IntPtr pszErrorDetails);

		//	const char* lanvadex_errstr(int rc);

		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			IntPtr lanvadex_errstr(int rc);

		//	void lanvadex_free(void* p);

		[DllImport(MY_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern
			void lanvadex_free(IntPtr p);

		#endregion

        /// <summary>
        /// Native-facing callback shape: the same four values as the public delegate, plus the
        /// opaque pointer supplied with the call, which is the GCHandle from
        /// progress_handler_hook_info.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
 		private delegate void callback_progress_handler(int cancellationToken, int phase, UInt64 bytesSoFar, UInt64 bytesTotal, IntPtr p);

        /// <summary>
        /// Kept in an instance field so the delegate marshaled to native code stays reachable for
        /// the life of the shared implementation, not just for the call expression. It is the same
        /// for every call; per-call state travels in the pointer argument.
        /// </summary>
        private callback_progress_handler progress_handler_hook_bridge = new callback_progress_handler(progress_handler_hook_bridge_impl);

        /// <summary>
        /// Runs once, before the shared instance is built, and preloads only on .NET Framework. If
        /// the preload succeeds, the DllImport calls find the module already loaded under MY_DLL's
        /// name. Otherwise they resolve it by the normal search.
        /// </summary>
        static LanvadexClientImplementation()
        {
            Console.Out.WriteLine("LanvadexClientImplementation constructor starting");
			if (RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework"))
			{
				Console.Out.WriteLine("Calling TryLoadFromArchDirectory");
				TryLoadFromArchDirectory();
				Console.Out.WriteLine("Called TryLoadFromArchDirectory");
			}
        }

		/// <summary>
		/// Returns true only when LoadLibraryEx returns a non-zero handle. It looks next to the
		/// assembly first and falls back to the app domain base directory if that folder is
		/// missing. Example: a 64-bit process whose assembly folder is dir loads
		/// dir\runtimes\win-x64\native\lanvadex_client_api.dll; a 32-bit process uses win-x86
		/// instead.
		/// </summary>
		private static bool TryLoadFromArchDirectory()
		{
			Console.Out.WriteLine("Inside TryLoadFromArchDirectory");

			var currentAssembly = typeof(LanvadexClientImplementation).Assembly;
			Console.Out.WriteLine("Got currentAssembly");

			string dir;

			// Uri is better, but on .NET Framework, CodeBase isn't updated while in test explorer
			var uriBuilder = new UriBuilder(currentAssembly.CodeBase);
			// CodeBase is a URI, so its path is unescaped before taking the directory, turning %20
			// back into spaces.
			dir = Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
			Console.Out.WriteLine("Called GetDirectoryName");

			if (dir == null || !Directory.Exists(dir))
			{
				dir = new Uri(AppDomain.CurrentDomain.BaseDirectory).LocalPath;
				Console.Out.WriteLine("Called LocalPath");
			}

			if (dir == null) return false;

			// Pointer size picks the folder: 4 bytes means a 32-bit process.
			var arch = IntPtr.Size == 4 ? "x86" : "x64";
			var nativeLibraryPath = Path.Combine(Path.Combine(Path.Combine(Path.Combine(dir, "runtimes"), string.Format("win-{0}", arch)), "native"), MY_DLL);
			Console.Out.WriteLine("loading from " + nativeLibraryPath);
			if (false == File.Exists(nativeLibraryPath))
			{
				Console.Out.WriteLine("TryLoadFromArchDirectory " + nativeLibraryPath + " does not exist");
				return false;
			}

			// With this flag, Windows looks for the DLL's own dependencies in the DLL's folder
			// rather than the application's.
			const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
			Console.Out.WriteLine("Calling  LoadLibraryEx");
			var result = LoadLibraryEx(nativeLibraryPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
			Console.Out.WriteLine("Called  LoadLibraryEx. Returning from TryLoadFromArchDirectory");
			return result != IntPtr.Zero;
		}

		public void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password)
		{
			Sync(fileName, cipherKey, serverUrl, dbfile, authScheme, user, password, null);
		}

        /// <summary>
        /// Static target of the bridge delegate: recovers the per-call hook from the pointer native
        /// code passes back and forwards the four progress values; a null target is ignored.
        /// </summary>
        static private void progress_handler_hook_bridge_impl(int cancellationToken, int phase, UInt64 bytesSoFar, UInt64 bytesTotal, IntPtr p)
        {
            progress_handler_hook_info phi = progress_handler_hook_info.from_ptr(p);
            if (null != phi)
            {
                phi.call(cancellationToken, phase, bytesSoFar, bytesTotal);
            }
        }

		/// <summary>
		/// Passes an empty options string and discards the sync id. to_utf8 turns the empty string
		/// into a single zero byte, not a null pointer.
		/// </summary>
		public void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, LanvadexClient.callback_progress_handler callback)
		{
			var syncId = 0;
			Sync(fileName, cipherKey, serverUrl, dbfile, authScheme, user, password,
				"",
				out syncId,
				callback
			);
		}

		/// <summary>
		/// Order matters: the hook is created before the native call so its handle can be passed.
		/// The error details are copied before lanvadex_free releases them, and the hook is freed
		/// only after the call has returned. With no callback, the delegate is passed as null and
		/// the pointer as zero. pSyncId receives the native value, or -1 if native code left it
		/// untouched.
		/// </summary>
		public void Sync(string fileName, string cipherKey, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int pSyncId, LanvadexClient.callback_progress_handler callback)
		{
			IntPtr pszErrorDetails = IntPtr.Zero;

			var enc = new UTF8Encoding();
			var syncId = -1;

			int rc = 0;
            progress_handler_hook_info ph = null;

            if (null != callback)
            {
                ph = new progress_handler_hook_info(callback, null);
            }

			Console.Out.WriteLine("Calling Lanvadex Sync.");
			try
			{
				rc = lanvadex_sync3(utils.to_utf8(enc, fileName),
					utils.to_utf8(enc, cipherKey),
					utils.to_utf8(enc, serverUrl),
					utils.to_utf8(enc, dbfile),
					utils.to_utf8(enc, authScheme),
					utils.to_utf8(enc, user),
					utils.to_utf8(enc, password),
					utils.to_utf8(enc, Path.GetTempPath()),
                    (null == callback) ? null : progress_handler_hook_bridge,
                    (null == callback) ? IntPtr.Zero : ph.ptr,
					(null == jsOptions) ? null : utils.to_utf8(enc, jsOptions),
					ref syncId,
					out pszErrorDetails
				);
			}
			// We need to avoid a situation where an apps admin selects
			// the wrong nuget package, periodically the Marshal.InteropServices may throw a DllNotFoundException
			// - at the moment a SourceGear.Sqlite3.Native nuget package does not contain a version of SQLite with table
			// encryption enabled. If users or admins have not read the documentation that exception would undoubtedly 
			// cause unnecessary back and forth between Lanvadex support and end users of a Lanvadex product. 
			catch (DllNotFoundException ex)
			{
				// Rethrows with a guidance message and keeps the original as the inner exception;
				// only a missing DLL is rewrapped, and other exceptions propagate unchanged.
				throw new DllNotFoundException("Have you included the Sourcegear.sqlite3 nuget package? If you need a version of SQLite that supports encryption, contact support@vendor.example. See https://sqlite.vendor.example/", ex);
			}
			Console.Out.WriteLine("Called Lanvadex Sync.");

			pSyncId = syncId;
			string errdetails = null;
			if (IntPtr.Zero != pszErrorDetails)
			{
				errdetails = utils.from_utf8(enc, pszErrorDetails, -1);
				lanvadex_free(pszErrorDetails);
			}

			if (null != ph)
			{
				ph.free();
				ph = null;
			}

			// Any non-zero code is an error here, Partial included; the message text comes from
			// lanvadex_errstr and the details from the copied pointer.
			if (0 != rc)
			{
				IntPtr pstrErrorString = lanvadex_errstr(rc);
				string strError = utils.from_utf8(new UTF8Encoding(), pstrErrorString, -1);
				throw new LanvadexExceptionInstance(rc, strError, errdetails);
			}
		}

		/// <summary>
		/// Same sequence as the Sync overload with options, except that a missing DLL is not
		/// rewrapped and the result has three outcomes.
		/// </summary>
		public bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password, string jsOptions, out int pSyncId, LanvadexClient.callback_progress_handler callback)
		{
			IntPtr pszErrorDetails = IntPtr.Zero;

			var enc = new UTF8Encoding();
			var syncId = -1;

			int rc = 0;
            progress_handler_hook_info ph = null;

            if (null != callback)
            {
                ph = new progress_handler_hook_info(callback, null);
            }

			rc = lanvadex_sync_quarantine3(utils.to_utf8(enc, fileName),
				utils.to_utf8(enc, cipherKey),
				qid,
				utils.to_utf8(enc, serverUrl),
				utils.to_utf8(enc, dbfile),
				utils.to_utf8(enc, authScheme),
				utils.to_utf8(enc, user),
				utils.to_utf8(enc, password),
				utils.to_utf8(enc, Path.GetTempPath()),
                (null == callback) ? null : progress_handler_hook_bridge,
                (null == callback) ? IntPtr.Zero : ph.ptr,
				(null == jsOptions) ? null : utils.to_utf8(enc, jsOptions),
				ref syncId,
				out pszErrorDetails
			);

			pSyncId = syncId;

			if (null != ph)
			{
				ph.free();
				ph = null;
			}

			string errdetails = null;
			if (IntPtr.Zero != pszErrorDetails)
			{
				errdetails = utils.from_utf8(enc, pszErrorDetails, -1);
				lanvadex_free(pszErrorDetails);
			}

			// Code 0 returns false, Partial returns true, and any other code throws with the
			// looked-up text and details; for example, rc 201 returns true while rc 200 throws.
			switch (rc)
			{
				case 0:
					return false;
				case (int)LanvadexResult.Partial:
					return true;
				default:
					{
						IntPtr pstrErrorString = lanvadex_errstr(rc);
						string strError = utils.from_utf8(new UTF8Encoding(), pstrErrorString, -1);
						throw new LanvadexExceptionInstance(rc, strError, errdetails);
					}
			}
		}

		/// <summary>
		/// Passes null options, so native code gets a null pointer here, unlike the shorter Sync
		/// overloads, which pass an empty string.
		/// </summary>
		public bool SyncQuarantine(string fileName, string cipherKey, long qid, string serverUrl, string dbfile, string authScheme, string user, string password)
		{
			var syncId = 0;
			return SyncQuarantine(fileName, cipherKey, qid, serverUrl, dbfile, authScheme, user, password,
				null,
				out syncId,
				null
			);
		}

		/// <summary>
		/// qid starts at 0 and is returned only when rc is 0; null options reach native code as a
		/// null pointer.
		/// </summary>
		public long QuarantineSinceLastSync(string fileName, string cipherKey, string jsOptions)
		{
			IntPtr pszErrorDetails = IntPtr.Zero;

			var enc = new UTF8Encoding();

			int rc = 0;

			Int64 qid = 0;

			rc = lanvadex_quarantine_since_last_sync3(utils.to_utf8(enc, fileName),
				utils.to_utf8(enc, cipherKey),
				utils.to_utf8(enc, Path.GetTempPath()),
				jsOptions == null ? null : utils.to_utf8(enc, jsOptions),
				ref qid,
				out pszErrorDetails
			);

			string errdetails = null;
			if (IntPtr.Zero != pszErrorDetails)
			{
				errdetails = utils.from_utf8(enc, pszErrorDetails, -1);
				lanvadex_free(pszErrorDetails);
			}

			if (0 != rc)
			{
				IntPtr pstrErrorString = lanvadex_errstr(rc);
				string strError = utils.from_utf8(new UTF8Encoding(), pstrErrorString, -1);
				throw new LanvadexExceptionInstance(rc, strError, errdetails);
			}

			return qid;
		}

		public long QuarantineSinceLastSync(string fileName, string cipherKey)
		{
			return QuarantineSinceLastSync(fileName, cipherKey, null);
		}

		/// <summary>
		/// to_utf8 already maps null to null, so jsOptions needs no separate check here.
		/// </summary>
		public void DeleteQuarantine(string fileName, string cipherKey, long qid, string jsOptions)
		{
			IntPtr pszErrorDetails = IntPtr.Zero;

			var enc = new UTF8Encoding();

			int rc = 0;

			rc = lanvadex_delete_quarantine3(utils.to_utf8(enc, fileName),
				utils.to_utf8(enc, cipherKey),
				qid,
				utils.to_utf8(enc, jsOptions),
				out pszErrorDetails
			);

			string errdetails = null;
			if (IntPtr.Zero != pszErrorDetails)
			{
				errdetails = utils.from_utf8(enc, pszErrorDetails, -1);
				lanvadex_free(pszErrorDetails);
			}

			if (0 != rc)
			{
				IntPtr pstrErrorString = lanvadex_errstr(rc);
				string strError = utils.from_utf8(new UTF8Encoding(), pstrErrorString, -1);
				throw new LanvadexExceptionInstance(rc, strError, errdetails);
			}
		}

		public void DeleteQuarantine(string fileName, string cipherKey, long qid)
		{
			DeleteQuarantine(fileName, cipherKey, qid, null);
		}

		/// <summary>
		/// Forwards the token to native code without checking it.
		/// </summary>
		public void Cancel(int cancellationToken)
		{
			lanvadex_cancel(cancellationToken);
		}
	}
}
