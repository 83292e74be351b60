// Stand-in for the AlphaVSS library (Volume Shadow Copy, a part of Windows): not the real
// shadow copy service. A volume is a directory of this machine; a snapshot is only a device name.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Full }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; internal set; }
    }

    public interface IVssAsync : IDisposable
    {
        void Wait();
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bootableSystemStateDocument);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        IVssAsync GatherWriterMetadata();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName);
        IVssAsync PrepareForBackup();
        IVssAsync DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            return new Implementation();
        }
    }

    internal class Implementation : IVssImplementation
    {
        public IVssBackupComponents CreateVssBackupComponents()
        {
            return new BackupComponents();
        }
    }

    // every step is done at once, so there is nothing to wait for
    internal class Done : IVssAsync
    {
        public void Wait() { }

        public void Dispose() { }
    }

    internal class BackupComponents : IVssBackupComponents
    {
        private static int lastDevice;
        private static readonly Dictionary<Guid, Dictionary<Guid, VssSnapshotProperties>> sets =
            new Dictionary<Guid, Dictionary<Guid, VssSnapshotProperties>>();
        private Guid setId;

        /// <summary>
        /// Both setup calls are empty and ignore their arguments. In VSS they prepare the requester
        /// and set the backup type.
        /// </summary>
        public void InitializeForBackup(string bootableSystemStateDocument) { }

        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { }

        public IVssAsync GatherWriterMetadata()
        {
            return new Done();
        }

        public Guid StartSnapshotSet()
        {
            setId = Guid.NewGuid();
            lock (sets)
                sets[setId] = new Dictionary<Guid, VssSnapshotProperties>();
            return setId;
        }

        public Guid AddToSnapshotSet(string volumeName)
        {
            if (!Directory.Exists(volumeName))
                throw new ArgumentException("The volume " + volumeName + " does not exist");
            Guid id = Guid.NewGuid();
            lock (sets)
                sets[setId][id] = new VssSnapshotProperties();
            return id;
        }

        public IVssAsync PrepareForBackup()
        {
            return new Done();
        }

        public IVssAsync DoSnapshotSet()
        {
            lock (sets)
                foreach (VssSnapshotProperties p in sets[setId].Values)
                    p.SnapshotDeviceObject = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy" + ++lastDevice;
            return new Done();
        }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            lock (sets)
                return sets[setId][snapshotId];
        }

        /// <summary>
        /// forceDelete is ignored, and the set is simply dropped from the shared table.
        /// </summary>
        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            lock (sets)
                if (!sets.Remove(snapshotSetId))
                    throw new ArgumentException("The snapshot set " + snapshotSetId + " does not exist");
        }

        // releasing the components releases the set they started and did not delete
        public void Dispose()
        {
            lock (sets)
                sets.Remove(setId);
        }
    }
}
