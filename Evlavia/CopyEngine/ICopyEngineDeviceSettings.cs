/*
 * Per-side options for source or target: login credentials, and whether to zip, with an optional
 * zip password.
 */
namespace Evlavia.CopyEngine
{
    
    /// <summary>
    /// settings that apply to source or target
    /// </summary>
    public interface ICopyEngineDeviceSettings
    {
        string Username { get; }
        string Password { get; }

        bool DoZip { get; }
        string ZipPassword { get; }
    }
}
