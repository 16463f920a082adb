/*
 * These are reasons a whole-file download fails; the tests observe NoHosts and GeneralError.
 */
namespace NetLib
{
    public enum FileDownloadError
    {
        GeneralError,
        NoHosts,
        IOError
    }
}
