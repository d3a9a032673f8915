/*
 * Fixes the integer exit codes of a BCF export job, with 0 for success and 1 to 5 for failure
 * kinds.
 */
namespace LorroFen.Services.Bcf
{
    public static class BcfExportJobExitCode
    {
        public const int Success = 0;
        public const int Failed = 1;
        public const int Cancelled = 2;
        public const int NoLicense = 3;
        public const int BadJob = 4;
        public const int NoDocument = 5;
    }
}
