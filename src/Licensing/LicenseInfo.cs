/*
 * Turns a license key into a read-only LicenseInfo. The key is Base64 text, possibly wrapped in
 * dashed header and footer lines. FromString strips that wrapper and decodes the text, FromArray
 * decrypts the bytes with Rijndael, and DeserializeRaw checks an MD5 checksum on the 256-byte
 * plain block before reading fields at fixed offsets. Limits go into a LicenseRestrictions struct,
 * whose two int bitmasks mark licensed modules numbered 1 to 32. The public properties report a
 * stored zero limit as int.MaxValue and an unset end date as DateTime.MaxValue. ToString writes
 * back the exact encrypted bytes the license was read from, so reading and writing a key gives the
 * same text.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace draraLix.Welding.Licensing
{
	#region Restrictions Structure

	/// <summary>
	/// Mutable value type: module n is bit n-1 of Modules or CustomerModules, and the Set methods
	/// change only the instance they are called on, never a copy's source.
	/// </summary>
	public struct LicenseRestrictions
	{
		public int MaxWelders;
		public int MaxWpqrs;
		public int MaxPatriotUsers;
		public int MaxConnections;
		public bool LocalSetup;
		public Edition Edition;
		public DateTime ValidTo;
		public DateTime MaintenanceTo;
		public int Modules;
		public int CustomerId;
		public int CustomerModules;

		private static bool IsModuleLicensedHelper(int moduleBitmask, int moduleId)
		{
			if (moduleId < 1 || moduleId > 32)
				throw new ArgumentOutOfRangeException("moduleId");

			// Example: moduleId 3 shifts 1 left by 2 to give 4, so bit 2 is tested; moduleId 32
			// uses bit 31, the int sign bit, which still works with the != 0 test.
			return ((moduleBitmask & (1 << (moduleId - 1))) != 0);
		}

		private static void SetModuleLicenseHelper(ref int moduleBitmask, int moduleId, bool licensed)
		{
			if (moduleId < 1 || moduleId > 32)
				throw new ArgumentOutOfRangeException("moduleId");

			// Clearing ANDs with the inverted mask so every other module's bit is kept; moduleId 1
			// gives mask 1, moduleId 32 gives 0x80000000.
			uint mask = (uint)(1 << (moduleId - 1));
			if (licensed)
				moduleBitmask |= (int)mask;
			else
				moduleBitmask &= ~(int)mask;
		}
		public bool IsGlobalModuleLicensed(int moduleId)
		{
			return IsModuleLicensedHelper(this.Modules, moduleId);
		}
		public void SetGlobalModuleLicense(int moduleId, bool licensed)
		{
			// The field is passed by ref so the helper writes into this struct instance rather
			// than into a temporary value.
			SetModuleLicenseHelper(ref this.Modules, moduleId, licensed);
		}
		/// <summary>
		/// Shorthand overload that always marks the module licensed.
		/// </summary>
		public void SetGlobalModuleLicense(int moduleId)
		{
			SetGlobalModuleLicense(moduleId, true);
		}

		public bool IsCustomerModuleLicensed(int moduleId)
		{
			return IsModuleLicensedHelper(this.CustomerModules, moduleId);
		}
		public void SetCustomerModuleLicense(int moduleId, bool licensed)
		{
			SetModuleLicenseHelper(ref this.CustomerModules, moduleId, licensed);
		}
		public void SetCustomerModuleLicense(int moduleId)
		{
			SetCustomerModuleLicense(moduleId, true);
		}
	}

	#endregion

	public class LicenseInfo : IFormattable
	{
		#region Fields

		private string _ownerName;
		/// <summary>
		/// The owner name fills the first 64 bytes of the raw block as UTF-8 padded with NUL bytes,
		/// so names longer than this in bytes are rejected.
		/// </summary>
		internal const int OwnerNameMaxBytes = 64;
		internal const int RawByteCount = 256; //"256" includes needed padding bytes (before or after other fields) and does not measure the actual size of data

		private DateTime _createDate;

		/// <summary>
		/// Used as the 256-bit Rijndael key, and its first 16 bytes also serve as the IV in
		/// DecryptBytes.
		/// </summary>
		internal static readonly byte[] /*256-bit*/ Key = new byte[]{
			 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		};

		private LicenseRestrictions _restrictions;

		/// <summary>
		/// Stays null for licenses built with the constructor; FromArray sets it.
		/// </summary>
		private byte[] _originalEncryptedBytes;  // store the original encrypted bytes that restore the license from so that 
		// reserializing to string will always generate the same string

		#endregion

		#region Properties

		public string OwnerName => _ownerName;

		/// <summary>
		/// The creation date of this license.  All DateTime values are represented in UTC.
		/// </summary>
		public DateTime CreateDate => _createDate;

		/// <summary>
		/// Returns a copy of the struct, so calling its Set methods through this property does not
		/// change the license.
		/// </summary>
		protected internal LicenseRestrictions Restrictions => _restrictions;

		public int MaxWelders
		{
			get
			{
				// A stored zero means no limit and is reported as int.MaxValue; MaxWpqrs,
				// MaxPatriotUsers and MaxConnections follow the same rule.
				int welders = _restrictions.MaxWelders;
				if (welders == 0)
					welders = int.MaxValue;
				return welders;
			}
		}
		public int MaxWpqrs
		{
			get
			{
				int wpqrs = _restrictions.MaxWpqrs;
				if (wpqrs == 0)
					wpqrs = int.MaxValue;
				return wpqrs;
			}
		}
		public bool LocalSetup => _restrictions.LocalSetup;

		public int MaxPatriotUsers
		{
			get
			{
				int users = _restrictions.MaxPatriotUsers;
				if (users == 0)
					users = int.MaxValue;
				return users;
			}
		}
		public int MaxConnections
		{
			get
			{
				int connections = _restrictions.MaxConnections;
				if (connections == 0)
					connections = int.MaxValue;
				return connections;
			}
		}
		public Edition Edition => _restrictions.Edition;

		public DateTime ValidTo
		{
			get
			{
				DateTime validTo = _restrictions.ValidTo;
				// MinValue is what DeserializeRaw stores for a zero or negative file time, meaning
				// the license never expires.
				if (validTo == DateTime.MinValue)
					validTo = DateTime.MaxValue;
				return validTo; // represented in UTC
			}
		}
		public DateTime MaintenanceTo
		{
			get
			{
				DateTime maintenance = _restrictions.MaintenanceTo;
				// When no maintenance end was stored, maintenance is taken to end 365 days after
				// CreateDate.
				if (maintenance == DateTime.MinValue)
					maintenance = _createDate + TimeSpan.FromDays(365);
				return maintenance;
			}
		}
		public int CustomerId => _restrictions.CustomerId;

		public bool IsGlobalModuleLicensed(int moduleId)
		{
			return _restrictions.IsGlobalModuleLicensed(moduleId);
		}
		internal int GlobalModuleLicenseMask => _restrictions.Modules;

		internal int CustomerModuleLicenseMask => _restrictions.CustomerModules;

		internal bool IsCustomerModuleLicensed(int moduleId)
		{
			return (this._restrictions.IsCustomerModuleLicensed(moduleId));
		}
		public bool IsCustomerModuleLicensed(int customerId, int moduleId)
		{
			if (customerId <= 0)
				throw new ArgumentOutOfRangeException("customerId");

			// True only when the license belongs to that customer and the customer's module bit is
			// set; ids of zero or less throw instead of returning false.
			return ((_restrictions.CustomerId == customerId) && _restrictions.IsCustomerModuleLicensed(moduleId));
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Used only by DeserializeRaw, which then fills every field directly.
		/// </summary>
		private LicenseInfo()
		{
			//load through deserialization
		}

		protected internal LicenseInfo(string ownerName, DateTime createDate, LicenseRestrictions restrictions)
		{
			// The limit is on UTF-8 bytes, not characters, so a name with multi-byte characters
			// can be rejected under 64 characters.
			if (Encoding.UTF8.GetByteCount(ownerName) > OwnerNameMaxBytes)
				throw new ArgumentException();

			_ownerName = ownerName;
			_createDate = createDate.ToUniversalTime();
			_restrictions = restrictions;
		}

		#endregion

		#region Methods

		public void CheckTrialPeriod()
		{
			// Only the Trial edition is checked; a Trial with no stored end date has ValidTo of
			// DateTime.MaxValue and so never throws.
			if (this.Edition == Edition.Trial && DateTime.UtcNow >= ValidTo)
				throw new LicensingException();
		}

		#region Helpers

		private static LicenseInfo DeserializeRaw(byte[] rawBytes)
		{
			// Decrypted data of any other length is rejected before hashing.
			if (rawBytes.Length != RawByteCount)
				throw new LicenseKeyInvalidException();

			using (MemoryStream ms = new MemoryStream(rawBytes))
			using (BinaryReader stm = new BinaryReader(ms))
			{
				using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
				{
					// The first 240 bytes are hashed and must match the 16 bytes stored at offsets
					// 240 to 255.
					byte[] myHashB = md5.ComputeHash(rawBytes, 0, RawByteCount - 16);
					for (int i = 0; i < 16; i++)
						if (myHashB[i] != rawBytes[RawByteCount - 16 + i])
							throw new LicenseKeyInvalidException();
				}

				LicenseInfo li = new LicenseInfo();

				// NUL padding after the name is trimmed away.
				li._ownerName = Encoding.UTF8.GetString(rawBytes, 0, OwnerNameMaxBytes).Trim('\x0000');
				// Fields follow at fixed offsets: create date 64, four 16-bit values from 72 to
				// 79, edition byte at 80.
				ms.Seek(64, SeekOrigin.Begin);

				li._createDate = DateTime.FromFileTimeUtc(stm.ReadInt64());

				ushort maxWelders = stm.ReadUInt16();
				li._restrictions.MaxWelders = maxWelders;

				ushort localSetup = stm.ReadUInt16();
				li._restrictions.LocalSetup = ((localSetup & 0x0001) != 0);

				ushort maxPatriotUsers = stm.ReadUInt16();
				li._restrictions.MaxPatriotUsers = maxPatriotUsers;

				ushort maxConnections = stm.ReadUInt16();
				li._restrictions.MaxConnections = maxConnections;

				byte licenseType = stm.ReadByte();
				li._restrictions.Edition = (Edition)licenseType;

				// Skips the three padding bytes 81 to 83; ValidTo is at 84, maintenance at 92,
				// MaxWpqrs at 100, modules at 102, customer id at 106 and customer modules at 108.
				ms.Seek(84, SeekOrigin.Begin);
				long validTo = stm.ReadInt64();
				// A zero or negative file time marks a permanent license.
				if (validTo <= 0)
					li._restrictions.ValidTo = DateTime.MinValue; // permanent
				else
					li._restrictions.ValidTo = DateTime.FromFileTimeUtc(validTo);

				long maintRenewalTill = stm.ReadInt64();
				if (maintRenewalTill <= 0)
					li._restrictions.MaintenanceTo = DateTime.MinValue; // permanent
				else
					li._restrictions.MaintenanceTo = DateTime.FromFileTimeUtc(maintRenewalTill);

				ushort maxWpqs = stm.ReadUInt16();
				li._restrictions.MaxWpqrs = maxWpqs;

				int modules = stm.ReadInt32();
				li._restrictions.Modules = modules;

				// The key holds the customer id and customer module mask as 16-bit signed values,
				// widened to int here.
				short CustId = stm.ReadInt16();
				li._restrictions.CustomerId = CustId;

				short CustMods = stm.ReadInt16();
				li._restrictions.CustomerModules = CustMods;

				return li;
			}
		}

		/// <summary>
		/// Uses the RijndaelManaged defaults of a 128-bit block, CBC mode and PKCS7 padding, so a
		/// bad key or wrong padding throws CryptographicException, which FromArray reports as an
		/// invalid key.
		/// </summary>
		private static byte[] DecryptBytes(byte[] encryptedBytes)
		{
			using (RijndaelManaged myRijndael = new RijndaelManaged())
			{
				myRijndael.Key = LicenseInfo.Key;
				byte[] myIV = new byte[myRijndael.BlockSize / 8]; //128-bit
				// The IV is the first BlockSize/8 bytes of the key, that is 16 of its 32.
				Array.Copy(LicenseInfo.Key, myIV, myRijndael.BlockSize / 8);
				myRijndael.IV = myIV;
				ICryptoTransform cntrlTrans = myRijndael.CreateDecryptor(myRijndael.Key, myRijndael.IV);
				return cntrlTrans.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
			}
		}

		#endregion

		public override string ToString()
		{
			return ToString(null, null);
		}
		/// <summary>
		/// Any failure, whether null input, decryption, wrong length or checksum, is reported as
		/// LicenseKeyInvalidException.
		/// </summary>
		public static LicenseInfo FromArray(byte[] bytes)
		{
			try
			{
				LicenseInfo li = DeserializeRaw(DecryptBytes(bytes));
				// Keeps the caller's array itself, not a copy, for ToString.
				li._originalEncryptedBytes = bytes;
				return li;
			}
			catch (Exception) { throw new LicenseKeyInvalidException(); }
		}

		/// <summary>
		/// Example: "-----BEGIN-----\nQUJD\n-----END-----" loses everything up to the end of the
		/// first dash run, is cut at the next dash and trimmed, leaving "QUJD". Base64 text has no
		/// '-', so the next dash marks the footer. Text with no "---" comes back unchanged.
		/// </summary>
		private static string StripLicenseString(string s)
		{
			int i = s.IndexOf("---");
			if (i >= 0)
			{
				StringBuilder sb = new StringBuilder(s);
				i += 3;
				while (i < sb.Length && sb[i] == '-')
					i++;
				sb.Remove(0, i);
				i = 0;
				while (i < sb.Length && sb[i] != '-')
					i++;
				sb.Remove(i, sb.Length - i);
				s = sb.ToString().Trim();
			}
			return s;
		}

		/// <summary>
		/// Unlike FromString, bad Base64 here throws FormatException rather than
		/// LicenseKeyInvalidException.
		/// </summary>
		public static byte[] LicenseDataFromString(string s)
		{
			s = StripLicenseString(s);
			return Convert.FromBase64String(s);
		}

		public static LicenseInfo FromString(string s)
		{
			byte[] bytes = null;
			try
			{
				// A null string or bad Base64 both end as LicenseKeyInvalidException.
				s = StripLicenseString(s);
				bytes = Convert.FromBase64String(s);
			}
			catch (Exception)
			{
				throw new LicenseKeyInvalidException();
			}
			return LicenseInfo.FromArray(bytes);
		}

		#region IFormattable Members

		/// <summary>
		/// format null or "lb" inserts a line break every 76 characters, "nlb" inserts none, and
		/// any other value throws ArgumentException; formatProvider is not used.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			Base64FormattingOptions options = GetFormattingOptions(format);
			// A license built with the constructor was not read from a key, so it has no key text.
			string result = Convert.ToBase64String(_originalEncryptedBytes ?? new byte[0], options);
			return result;
		}

		protected internal Base64FormattingOptions GetFormattingOptions(string format)
		{
			Base64FormattingOptions options = Base64FormattingOptions.InsertLineBreaks;
			if (format != null)
			{
				if (format.Equals("nlb", StringComparison.Ordinal))
				{
					options = Base64FormattingOptions.None;
				}
				else if (format.Equals("lb", StringComparison.Ordinal))
				{
					options = Base64FormattingOptions.InsertLineBreaks;
				}
				else
				{
					throw new ArgumentException();
				}
			}
			return options;
		}
		#endregion

		#endregion
	}
}
