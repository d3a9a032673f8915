namespace Bcf.Core
{
    public enum BcfVersion { V21, V30 }
}
