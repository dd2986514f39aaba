/*
 * Reports that a customer module is not licensed, carrying the customer id, the module id and the
 * module name. The three-value constructor passes no message, so the base default message is used.
 */
using System;
using System.Runtime.Serialization;

namespace draraLix.Welding.Licensing
{
	[Serializable]
	public class ModuleNotLicensedException : LicensingException
	{
		public readonly int CustomerId;
		public readonly int ModuleId;
		public readonly string ModuleName;

		public ModuleNotLicensedException()
		{
		}
		public ModuleNotLicensedException(string message) : base(message)
		{
		}
		public ModuleNotLicensedException(int customerId, int moduleId, string moduleName)
		{
			CustomerId = customerId;
			ModuleId = moduleId;
			ModuleName = moduleName;
		}

		public ModuleNotLicensedException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		protected ModuleNotLicensedException(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}
	}
}
