namespace draraLix.Welding.Licensing
{
	/// <summary>
	/// The licensed edition; the key's license-type byte holds its value.
	/// </summary>
	public enum Edition
	{
		Trial,
		Profi,
		Wpqr,
		Construct
	}
}
