/*
 * These are per-host outcomes from Transfer, where null means success.
 */
namespace NetLib
{
    public enum HostError
    {
        DeadHost,
        UnresumableHost,
        IOError,
        BadFile,
        NoFile
    }
}
