/*
 * The Win32 error codes the callers test, under both spellings they use.
 */
namespace Evlavia.WindowsApi
{
    public enum Win32Error
    {
        Success = 0,
        ERROR_SUCCESS = 0,
        FileNotFound = 2,
        PathNotFound = 3,
        ERROR_PATH_NOT_FOUND = 3,
        AccessDenied = 5,
        NoMoreFiles = 18,
        DirectoryNotEmpty = 145,
        ERROR_ALREADY_EXISTS = 183,
    }
}
