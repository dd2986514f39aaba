/*
 * Reads the current process token to find administrator membership, elevation state and integrity
 * level; starts processes with the "runas" verb to ask for elevation; and puts the UAC shield on
 * system-style buttons. Each token query opens the process token, reads information into memory
 * from Marshal.AllocHGlobal, and closes handles and frees memory in a finally block on every path.
 * Win32 failures are raised as Win32Exception built from the last error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace draraLix.Security.Uac
{
	public static class UacHelper
	{
		public static void StartProcessElevated(string fileName)
		{
			StartProcessElevated(fileName, string.Empty);
		}
		public static void StartProcessElevated(string fileName, string arguments)
		{
			using (Process process = new Process())
			{
				process.StartInfo.FileName = fileName;
				process.StartInfo.Arguments = arguments;
				// The "runas" verb makes Windows show the elevation prompt; if the user declines,
				// Process.Start throws Win32Exception. Disposing the Process object does not end
				// the started process.
				process.StartInfo.Verb = "runas";
				process.Start();
			}
		}

		public static void RestartProcessElevated()
		{
			// GetCallingAssembly is the assembly of the method that called this one, so the
			// relaunched file is that assembly's location.
			StartProcessElevated(Assembly.GetCallingAssembly().Location, string.Empty);
		}
		public static void RestartProcessElevated(string arguments)
		{
			string path = Assembly.GetCallingAssembly().Location;
			StartProcessElevated(path, arguments);
		}

		public static void RunProcessAsStandardUser()
		{
			// Not yet supported
		}

		public static bool IsPlatformSupported
		{
			get
			{
				OperatingSystem os = Environment.OSVersion;
				// Major version 6 or later is where UAC exists.
				return (os.Version.Major >= 6);
			}
		}

		public static bool IsUserInAdminGroup
		{
			get
			{
				// Unlike IsRunAsAdmin, this checks the linked full token when the process runs
				// with a limited token, so an administrator in a non-elevated process still gets
				// true.
				bool fInAdminGroup = false;
				SafeTokenHandle hToken = null;
				SafeTokenHandle hTokenToCheck = null;
				IntPtr pElevationType = IntPtr.Zero;
				IntPtr pLinkedToken = IntPtr.Zero;
				int cbSize = 0;

				try
				{
					// TOKEN_DUPLICATE is requested because DuplicateToken may be needed below.
					if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, (UInt32)(TokenAccess.TOKEN_QUERY | TokenAccess.TOKEN_DUPLICATE), out hToken))
						throw new Win32Exception();

					OperatingSystem os = Environment.OSVersion;
					if (os.Version.Major >= 6) // UAC supported.
					{
						cbSize = sizeof(TOKEN_ELEVATION_TYPE);
						pElevationType = Marshal.AllocHGlobal(cbSize);
						if (pElevationType == IntPtr.Zero)
							throw new Win32Exception();

						if (!NativeMethods.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenElevationType, pElevationType, cbSize, out cbSize))
							throw new Win32Exception();

						TOKEN_ELEVATION_TYPE elevType = (TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(pElevationType);
						// Only a limited token has a linked full token to check; default and full
						// tokens fall through to duplicating the process token.
						if (elevType == TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited) // have a limited token
						{
							// The linked-token result is one handle, so the buffer is
							// pointer-sized.
							cbSize = IntPtr.Size;
							pLinkedToken = Marshal.AllocHGlobal(cbSize);
							if (pLinkedToken == IntPtr.Zero)
								throw new Win32Exception();

							if (!NativeMethods.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenLinkedToken, pLinkedToken, cbSize, out cbSize))
								throw new Win32Exception();

							// Wrapped so the linked token is closed in the finally block.
							hTokenToCheck = new SafeTokenHandle(Marshal.ReadIntPtr(pLinkedToken));
						}
					}

					// CheckTokenMembership requires an impersonation token. If we just got a linked token, 
					// it is already an impersonation token. If we did not get a linked token, duplicate the 
					// original into an impersonation token for CheckTokenMembership.
					if (hTokenToCheck == null && !NativeMethods.DuplicateToken(hToken, SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, out hTokenToCheck))
						throw new Win32Exception();

					// hTokenToCheck stays open until the finally block, so the raw handle is still
					// valid while the identity is built.
					using (WindowsIdentity identity = new WindowsIdentity(hTokenToCheck.DangerousGetHandle()))
					{
						WindowsPrincipal principal = new WindowsPrincipal(identity);
						fInAdminGroup = principal.IsInRole(WindowsBuiltInRole.Administrator);
					}
				}
				finally
				{
					if (hToken != null)
					{
						hToken.Close();
						hToken = null;
					}

					if (hTokenToCheck != null)
					{
						hTokenToCheck.Close();
						hTokenToCheck = null;
					}

					// Free resources.
					if (pElevationType != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(pElevationType);
						pElevationType = IntPtr.Zero;
					}

					if (pLinkedToken != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(pLinkedToken);
						pLinkedToken = IntPtr.Zero;
					}
				}

				return fInAdminGroup;
			}
		}


		public static bool IsRunAsAdmin
		{
			get
			{
				// Check for the Administrators group.
				using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
				{
					// This tests the token as it is: in a non-elevated process of an
					// administrator, the Administrators group is deny-only, so this returns false.
					WindowsPrincipal principal = new WindowsPrincipal(currentIdentity);
					return principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
		}


		public static bool IsProcessElevated
		{
			get
			{
				bool elevated = false;
				SafeTokenHandle hToken = null;
				int cbSize = 0;
				IntPtr pSize = IntPtr.Zero;

				try
				{
					if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, (UInt32)TokenAccess.TOKEN_QUERY, out hToken))
						throw new Win32Exception();

					cbSize = Marshal.SizeOf(typeof(TOKEN_ELEVATION));
					pSize = Marshal.AllocHGlobal(cbSize);
					if (pSize == IntPtr.Zero)
						throw new Win32Exception();

					if (!NativeMethods.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenElevation, pSize, cbSize, out cbSize))
						throw new Win32Exception();

					TOKEN_ELEVATION te = (TOKEN_ELEVATION)Marshal.PtrToStructure(pSize, typeof(TOKEN_ELEVATION));
					// Any nonzero TokenIsElevated value means the process is elevated.
					elevated = (te.TokenIsElevated != 0);
				}
				finally
				{
					if (hToken != null)
					{
						hToken.Close();
						hToken = null;
					}

					if (pSize != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(pSize);
						pSize = IntPtr.Zero;
						cbSize = 0;
					}
				}

				return elevated;
			}
		}

		/// <summary>
		/// Returns the relative id from the token's integrity label SID, the number that gives the
		/// process's integrity level.
		/// </summary>
		public static int GetProcessIntegrityLevel()
		{
			int IL = -1;
			SafeTokenHandle hToken = null;
			int cbTokenIL = 0;
			IntPtr pTokenIL = IntPtr.Zero;

			try
			{
				if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, (UInt32)TokenAccess.TOKEN_QUERY, out hToken))
					throw new Win32Exception();

				// The first call passes no buffer only to learn the needed size;
				// ERROR_INSUFFICIENT_BUFFER is the expected failure, and any other error throws.
				if (!NativeMethods.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenIntegrityLevel, IntPtr.Zero, 0, out cbTokenIL))
				{
					int error = Marshal.GetLastWin32Error();
					if (error != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
						throw new Win32Exception(error);
				}
				pTokenIL = Marshal.AllocHGlobal(cbTokenIL);
				if (pTokenIL == IntPtr.Zero)
					throw new Win32Exception();
				if (!NativeMethods.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenIntegrityLevel, pTokenIL, cbTokenIL, out cbTokenIL))
					throw new Win32Exception();

				TOKEN_MANDATORY_LABEL tokenIL = (TOKEN_MANDATORY_LABEL)Marshal.PtrToStructure(pTokenIL, typeof(TOKEN_MANDATORY_LABEL));
				// The label SID points into pTokenIL, so it must be read before the finally block
				// frees that buffer; sub-authority 0 holds the level.
				IL = Marshal.ReadInt32(NativeMethods.GetSidSubAuthority(tokenIL.Label.Sid, 0));
			}
			finally
			{
				if (hToken != null)
				{
					hToken.Close();
					hToken = null;
				}
				if (pTokenIL != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pTokenIL);
					pTokenIL = IntPtr.Zero;
					cbTokenIL = 0;
				}
			}

			return IL;
		}

		/// <summary>
		/// Extension methods to Button class for displaying shield icon on button.
		/// </summary>
		public static void SetShieldIcon(this Button button, bool show)
		{
			// BCM_SETSHIELD affects only system-drawn buttons, so other flat styles are rejected
			// up front.
			if (button.FlatStyle != FlatStyle.System)
				throw new ArgumentException("To show shield icon button must be the system button.", "button");

			IntPtr state = show ? (IntPtr)1/*true*/ : (IntPtr)0/*false*/;

			// See more information about  BCM_SETSHIELD in MSDN (Button Messages):
			// http://msdn.microsoft.com/en-us/library/bb761850.aspx 
			NativeMethods.SendMessage(button.Handle, NativeMethods.BCM_SETSHIELD, IntPtr.Zero, state);
		}

		public static void SetShieldIconIfElevationNeeded(this Button button)
		{
			// The shield appears only when UAC exists and the process is not already elevated;
			// otherwise the button is left unchanged.
			if (UacHelper.IsPlatformSupported && !UacHelper.IsProcessElevated)
				button.SetShieldIcon(show: true);
		}
	}
}
