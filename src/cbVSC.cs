/*
 * Manages one Volume Shadow Copy snapshot set through the AlphaVSS library. CreateSnapshotSet
 * builds the set and reports each volume's snapshot device, while DeleteSnapshotSet and
 * PurgeSnapshotSet remove it. Results go back to the main program as replies on the master pipe,
 * not as return values or exceptions. The backup components object stays in back between create
 * and delete, so a delete runs on the same instance that created the set, and both delete paths
 * dispose and clear it.
 */
using System;
using Brilara.Common;

namespace Brilara.Gravity
{
    /// <summary>
    /// Class that communicates client processes (2nd brilara) with a service that has the "VSS Writer"
    /// permissions needed to declare in our case the bck VSC
    /// </summary>
    public class cbVSC
    {
        /// <summary>
        /// Both are set by CreateSnapshotSet and cleared after a failure or a delete.
        /// </summary>
        private Alphaleonis.Win32.Vss.IVssImplementation Vss;
        private Alphaleonis.Win32.Vss.IVssBackupComponents back;

        // Current snashpot created for this session
        private String snapshotId = cbConstants.EmptyString;

        /// <summary>
        /// Volumes is a comma list of volume names. The VSS calls run in a fixed order: initialize,
        /// set backup state, gather writer metadata, start the set, add volumes, prepare, then take
        /// the snapshot.
        /// </summary>
        public void CreateSnapshotSet(string Volumes)
        {
            try
            {
                Vss = Alphaleonis.Win32.Vss.VssUtils.LoadImplementation();
                back = Vss.CreateVssBackupComponents();

                back.InitializeForBackup(null);
                back.SetBackupState(false, true, Alphaleonis.Win32.Vss.VssBackupType.Full, false);

                using (var wm = back.GatherWriterMetadata())
                {
                    // Blocks until the asynchronous VSS operation finishes.
                    wm.Wait();
                }

                CobStringList l = new CobStringList();

                CobStringList lVols = new CobStringList();

                // The reply list starts with the SnapshotGUID pair, which the main program later
                // sends back to delete the set.
                Guid g = back.StartSnapshotSet();
                snapshotId = g.ToString();
                l.AddPair(cbConstants.SnapShotGui, snapshotId);

                lVols.CommaText = Volumes;

                int id;
                // Holds one snapshot id per volume in the same order as lVols, so index id pairs
                // each volume with its own snapshot.
                System.Collections.ArrayList guidId = new System.Collections.ArrayList(lVols.Count);

                for (id = 0; id < lVols.Count; id++)
                {
                    Guid gu = back.AddToSnapshotSet(lVols[id]);
                    guidId.Add(gu);
                }

                using (var prep = back.PrepareForBackup())
                {
                    prep.Wait();
                }
                using (var s = back.DoSnapshotSet())
                {
                    s.Wait();
                }

                for (id = 0; id < guidId.Count; id++)
                {
                    Alphaleonis.Win32.Vss.VssSnapshotProperties p =
                        back.GetSnapshotProperties((Guid)guidId[id]);
                    // Adds volume name paired with snapshot device path; for two volumes the reply
                    // holds the GUID pair and two such pairs.
                    l.AddPair(lVols[id], p.SnapshotDeviceObject);
                    p = null;
                }

                sendReply(cbConstants.ProtCreateSnapshotOk, l.CommaText);
            }
            catch (Exception e)
            {
                // On failure the error reply carries the exception text and the components object
                // is released.
                logEvent(e.Message, true);
                sendReply(cbConstants.ProtVSCError, e.Message);
                if (back != null)
                    back.Dispose();
                back = null;
                Vss = null;
            }
        }

        /// <summary>
        /// id must parse as a Guid; bad text throws, which is caught and reported as an error
        /// reply. The components object is disposed whether or not the delete succeeds.
        /// </summary>
        public void DeleteSnapshotSet(String id)
        {
            try
            {
                try
                {
                    back.DeleteSnapshotSet(new Guid(id), true);
                    snapshotId = cbConstants.EmptyString;
                    sendReply(cbConstants.ProtDeleteSnapshotOk, cbConstants.EmptyString);
                }
                catch (Exception e)
                {
                    logEvent(e.Message, true);
                    sendReply(cbConstants.ProtVSCError, e.Message);
                }
            }
            finally
            {

                if (back != null)
                    back.Dispose();
                Vss = null;
                back = null;
            }

        }

        /// <summary>
        /// Deletes the set from the stored snapshotId and only logs the result; no reply is sent to
        /// the main program.
        /// </summary>
        public void PurgeSnapshotSet()
        {
            try
            {
                try
                {
                    back.DeleteSnapshotSet(new Guid(snapshotId), true);
                    snapshotId = cbConstants.EmptyString;
                    logEvent(cbConstants.PurgingSnabshot, true);
                }
                catch (Exception e)
                {
                    logEvent(e.Message, true);
                }
            }
            finally
            {
                if (back != null)
                    back.Dispose();
                Vss = null;
                back = null;
            }
        }

        private void logEvent(String message, bool Error)
        {
            cbLogger logger = new cbLogger(cbConstants.ProgramName);
            logger.logEvent(message, Error);
        }

        /// <summary>
        /// Each reply opens a new client connection to the master pipe and can block up to TimeOut
        /// if nothing listens.
        /// </summary>
        private void sendReply(String cmd, String parameter)
        {
            cbSender s = new cbSender(cbConstants.MasterPipeName);
            s.SendMessage(cmd, parameter);
        }

    }

}
