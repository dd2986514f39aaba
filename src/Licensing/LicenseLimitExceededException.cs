using System;
using System.Runtime.Serialization;

namespace draraLix.Welding.Licensing
{
	[Serializable]
	public class LicenseLimitExceededException : LicensingException
	{
		/// <summary>
		/// The Type is kept out of serialized data; Limit records the count that was exceeded and
		/// ObjectType the kind of object counted.
		/// </summary>
		[NonSerialized]
		public readonly Type ObjectType;
		public readonly int Limit;

		public LicenseLimitExceededException()
		{
		}
		public LicenseLimitExceededException(string message) : base(message)
		{
		}
		public LicenseLimitExceededException(string message, Type weldObjectType, int limit) : base(message)
		{
			this.ObjectType = weldObjectType;
			this.Limit = limit;
		}

		public LicenseLimitExceededException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		protected LicenseLimitExceededException(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}
	}
}
