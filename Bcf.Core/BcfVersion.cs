namespace Bcf.Core
{
    public enum BcfVersion { V21, V30 }

    public static class BcfVersionExtensions
    {
        // Номер версии так, как он пишется в bcf.version.
        public static string ToVersionId(this BcfVersion version)
        {
            return version == BcfVersion.V21 ? "2.1" : "3.0";
        }
    }
}
