/*
 * STAND-IN for the volume shadow copy service (AlphaVSS), which only Windows has. It keeps the
 * calls DiskFilingSystem.SetShadowCopy makes in their order, but takes no point-in-time copy: the
 * snapshot's device object is the volume itself. As with the real service, creating the backup
 * components needs a privileged process.
 */
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public enum VssSnapshotContext
    {
        Backup,
    }

    public enum VssBackupType
    {
        Full,
    }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; internal set; }
    }

    public interface IVssFactory
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string xml);
        void GatherWriterMetadata();
        void GatherWriterStatus();
        void SetContext(VssSnapshotContext context);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    }

    public class VssFactoryProvider
    {
        public static VssFactoryProvider Default { get; } = new VssFactoryProvider();

        public IVssFactory GetVssFactory()
        {
            return new VolumeFactory();
        }

        class VolumeFactory : IVssFactory
        {
            public IVssBackupComponents CreateVssBackupComponents()
            {
                if (!Environment.IsPrivilegedProcess)
                    throw new UnauthorizedAccessException("Access is denied.");
                return new VolumeBackupComponents();
            }
        }

        class VolumeBackupComponents : IVssBackupComponents
        {
            readonly Dictionary<Guid, string> _volumes = new Dictionary<Guid, string>();
            bool _taken;

            /// <summary>
            /// These calls do nothing in this stub. In VSS they set up the backup and gather and
            /// prepare the writers.
            /// </summary>
            public void InitializeForBackup(string xml) { }
            public void GatherWriterMetadata() { }
            public void GatherWriterStatus() { }
            public void SetContext(VssSnapshotContext context) { }
            public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { }
            public Guid StartSnapshotSet() { return Guid.NewGuid(); }
            public void PrepareForBackup() { }
            public void DoSnapshotSet() { _taken = true; }
            public void Dispose() { _volumes.Clear(); }

            public Guid AddToSnapshotSet(string volumeName)
            {
                var id = Guid.NewGuid();
                _volumes.Add(id, volumeName.TrimEnd('\\'));
                return id;
            }

            public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
            {
                if (!_taken)
                    throw new InvalidOperationException("No snapshot set has been taken.");
                // This stub gives the live volume's own path with \\?\ in front. The real service
                // gives the device of a point-in-time shadow copy.
                return new VssSnapshotProperties { SnapshotDeviceObject = @"\\?\" + _volumes[snapshotId] };
            }
        }
    }
}
