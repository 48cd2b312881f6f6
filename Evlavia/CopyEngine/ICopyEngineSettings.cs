/*
 * Global options a copy run reads: cancellation, a thread limit, what to copy, delete or stop on,
 * a postfix for temporary copies, and per-side device settings.
 */
namespace Evlavia.CopyEngine
{
    /// <summary>
    /// these settings define global operations
    /// </summary>
    public interface ICopyEngineSettings
    {
        bool Cancelled { get; }
        // let caller have top limit on threads...
        int NumberOfThreads { get; }
       

        bool DoDeleteOldFiles { get; }
        bool DoSubDirectories { get; }
        bool NewerFiles { get; }
        bool DoStopOnError { get; }



        bool IfDifferent { get; }


        string TemporaryCopyPostfix { get; }
        /// <summary>
        /// The path tests take which side is being asked about and whether that side compares names
        /// case-sensitively.
        /// </summary>
        bool DoIgnoreFile(string filePath, bool onSource,bool caseSensitive);
        bool DoIgnoreFolder(string filePath, bool onSource, bool caseSensitive);
        bool DoAlwaysDeleteFile(string filePath, bool onSource, bool caseSensitive);
        bool DoAlwaysDeleteFolder(string filePath, bool onSource, bool caseSensitive);
        bool IsMovingSourceFile(string filePath, bool caseSensitive);

        ICopyEngineDeviceSettings Source { get; }
        ICopyEngineDeviceSettings Target { get; }
    }
}
