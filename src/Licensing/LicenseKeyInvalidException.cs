/*
 * Thrown when license key text or bytes fail to decode, have the wrong size or fail the checksum;
 * it derives from LicensingException, so callers can catch every licensing failure together.
 */
using System;
using System.Runtime.Serialization;

namespace draraLix.Welding.Licensing
{
	[Serializable]
	public class LicenseKeyInvalidException : LicensingException
	{
		public LicenseKeyInvalidException()
		{
		}

		public LicenseKeyInvalidException(string message) : base(message)
		{
		}

		public LicenseKeyInvalidException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		protected LicenseKeyInvalidException(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}
	}
}
