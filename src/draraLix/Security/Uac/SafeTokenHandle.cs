/*
 * Wraps a Windows token handle so that it is closed with CloseHandle when released; zero and -1
 * count as invalid, so ReleaseHandle is never called for them.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace draraLix.Security.Uac
{
	internal class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Parameterless constructor lets P/Invoke create the handle for out parameters.
		/// </summary>
		private SafeTokenHandle() : base(true)
		{
		}

		internal SafeTokenHandle(IntPtr handle) : base(true)
		{
			base.SetHandle(handle);
		}

		protected override bool ReleaseHandle()
		{
			return CloseHandle(base.handle);
		}
	}
}
