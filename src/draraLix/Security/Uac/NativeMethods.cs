/*
 * Declares the Windows calls, access rights, information classes and struct layouts for querying a
 * process token and for marking a button with the UAC shield. GetTokenInformation takes a handle
 * from OpenProcessToken or DuplicateToken and fills a caller's buffer that is laid out as one of
 * the structs below, chosen by the information class.
 */
using System;
using System.Runtime.InteropServices;

namespace draraLix.Security.Uac
{
	/// <summary>
	/// Windows API declarations used by the UAC helper. Off Windows, the setup maps these libraries
	/// to the Windows API stand-in in stubs/WinApi.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Windows sets this last error when the buffer given to GetTokenInformation is too small,
		/// and then reports the needed size in returnLength.
		/// </summary>
		internal const int ERROR_INSUFFICIENT_BUFFER = 122;

		/// <summary>
		/// Sent to a button through SendMessage with wParam zero, a nonzero lParam shows the UAC
		/// shield on the button and zero removes it.
		/// </summary>
		internal const UInt32 BCM_SETSHIELD = 0x160C; // BCM_FIRST + 0x000C

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool OpenProcessToken(IntPtr hProcess, UInt32 desiredAccess, out SafeTokenHandle hToken);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DuplicateToken(SafeTokenHandle ExistingTokenHandle, SECURITY_IMPERSONATION_LEVEL ImpersonationLevel, out SafeTokenHandle DuplicateTokenHandle);

		/// <summary>
		/// The buffer receives the structure that tokenInfoClass names, such as TOKEN_ELEVATION for
		/// TokenElevation or TOKEN_MANDATORY_LABEL for TokenIntegrityLevel.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool GetTokenInformation(SafeTokenHandle hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr pTokenInfo, Int32 tokenInfoLength, out Int32 returnLength);

		/// <summary>
		/// Returns a pointer into the SID itself, so the SID's memory must stay allocated while the
		/// value is read; for an integrity label SID, the last sub-authority holds the level.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern IntPtr GetSidSubAuthority(IntPtr pSid, UInt32 nSubAuthority);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
	}

	/// <summary>
	/// Token access rights.
	/// </summary>
	[Flags]
	internal enum TokenAccess : uint
	{
		STANDARD_RIGHTS_REQUIRED = 0x000F0000,
		STANDARD_RIGHTS_READ = 0x00020000,
		TOKEN_ASSIGN_PRIMARY = 0x0001,
		TOKEN_DUPLICATE = 0x0002,
		TOKEN_IMPERSONATE = 0x0004,
		TOKEN_QUERY = 0x0008,
		TOKEN_QUERY_SOURCE = 0x0010,
		TOKEN_ADJUST_PRIVILEGES = 0x0020,
		TOKEN_ADJUST_GROUPS = 0x0040,
		TOKEN_ADJUST_DEFAULT = 0x0080,
		TOKEN_ADJUST_SESSIONID = 0x0100,
		/// <summary>
		/// Equals 0x00020008.
		/// </summary>
		TOKEN_READ = STANDARD_RIGHTS_READ | TOKEN_QUERY,
		/// <summary>
		/// Works out to 0x000F01FF: the required standard rights plus all nine token rights from
		/// 0x001 to 0x100.
		/// </summary>
		TOKEN_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE |
			TOKEN_QUERY | TOKEN_QUERY_SOURCE | TOKEN_ADJUST_PRIVILEGES | TOKEN_ADJUST_GROUPS | TOKEN_ADJUST_DEFAULT |
			TOKEN_ADJUST_SESSIONID
	}

	/// <summary>
	/// Windows numbers these from 1 in this order, so TokenElevationType is 18, TokenElevation 20
	/// and TokenIntegrityLevel 25; inserting or reordering a member changes the values passed to
	/// GetTokenInformation.
	/// </summary>
	internal enum TOKEN_INFORMATION_CLASS
	{
		TokenUser = 1,
		TokenGroups,
		TokenPrivileges,
		TokenOwner,
		TokenPrimaryGroup,
		TokenDefaultDacl,
		TokenSource,
		TokenType,
		TokenImpersonationLevel,
		TokenStatistics,
		TokenRestrictedSids,
		TokenSessionId,
		TokenGroupsAndPrivileges,
		TokenSessionReference,
		TokenSandBoxInert,
		TokenAuditPolicy,
		TokenOrigin,
		TokenElevationType,
		TokenLinkedToken,
		TokenElevation,
		TokenHasRestrictions,
		TokenAccessInformation,
		TokenVirtualizationAllowed,
		TokenVirtualizationEnabled,
		TokenIntegrityLevel,
		TokenUIAccess,
		TokenMandatoryPolicy,
		TokenLogonSid,
		MaxTokenInfoClass
	}

	internal enum TOKEN_ELEVATION_TYPE
	{
		TokenElevationTypeDefault = 1,
		TokenElevationTypeFull,
		TokenElevationTypeLimited
	}

	internal enum SECURITY_IMPERSONATION_LEVEL
	{
		SecurityAnonymous,
		SecurityIdentification,
		SecurityImpersonation,
		SecurityDelegation
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct TOKEN_ELEVATION
	{
		public Int32 TokenIsElevated;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SID_AND_ATTRIBUTES
	{
		public IntPtr Sid;
		public UInt32 Attributes;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct TOKEN_MANDATORY_LABEL
	{
		public SID_AND_ATTRIBUTES Label;
	}
}
