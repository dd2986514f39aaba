/*
 * Collection of packages that can also be looked up by each package's Id.
 */
namespace draraLix.Welding.Setup.BootstrapperApplication
{
    public sealed class PackageCollection : System.Collections.ObjectModel.KeyedCollection<string, Package>
    {
        internal PackageCollection() { }

        // packages are keyed by their id
        protected override string GetKeyForItem(Package item)
        {
            // Because KeyedCollection rejects duplicate keys, adding two packages with the same Id
            // throws.
            return item.Id;
        }
    }
}
