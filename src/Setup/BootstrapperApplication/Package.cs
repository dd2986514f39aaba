/*
 * Describes one package: outside code can read every property, but only this assembly can create
 * an instance or set its values.
 */
namespace draraLix.Welding.Setup.BootstrapperApplication
{
    public sealed class Package
    {
        public string Id
        {
            get;
            internal set;
        }

        public string DisplayName
        {
            get;
            internal set;
        }

        public string Description
        {
            get;
            internal set;
        }

        public PackageType PackageType
        {
            get;
            internal set;
        }

        public bool Vital
        {
            get;
            internal set;
        }

        public bool Permanent
        {
            get;
            internal set;
        }

        /// <summary>
        /// Internal, so only this assembly can create instances.
        /// </summary>
        internal Package() { }
    }
}
