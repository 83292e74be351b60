/*
 * Runs the service's command loop. Each pass builds a pipe security descriptor, opens an inbound
 * message-mode named pipe, waits for one client and reads whole messages from it. executeCommand
 * unpacks each message and analizeCommand turns it into a create, delete or close action. Create
 * and delete go through the single cbVSC field, which holds at most one live snapshot set between
 * commands. The loop ends once _doStop is set by RequestStop or by a close command, but because
 * WaitForConnection blocks, a stop request only takes effect after a client connects.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.IO;
using Brilara.Common;
using System.Security.Principal;

namespace Brilara.Gravity
{
    /// <summary>
    /// Class that will be used by the service to receive commands over a named pipe and
    /// create or delete the shadow copy snapshot sets requested
    /// </summary>
    public class cbListener
    {
        /// <summary>
        /// Volatile because RequestStop is called from another thread than the one running
        /// ExecuteThread.
        /// </summary>
        private volatile bool _doStop = false;
        private string pipeName;

        /// <summary>
        /// Snapshot set created by the last create command; null when none is live.
        /// </summary>
        private cbVSC vsc;

        public cbListener(string PipeName)
        {
            pipeName = PipeName;
        }

        public void RequestStop()
        {
            _doStop = true;
        }

        private void logEvent(string message, bool Error)
        {
            cbLogger logger = new cbLogger(cbConstants.ProgramName);
            logger.logEvent(message, Error);
        }

        public void ExecuteThread()
        {
            while (!_doStop)
            {
                // The world SID gets read/write access so clients under any account can send
                // commands, and the service account gets full control.
                SecurityIdentifier WellKnownSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                PipeAccessRule PAR = new PipeAccessRule(WellKnownSid, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                PipeAccessRule OwnerPAR;
                using (WindowsIdentity ServiceIdentity = WindowsIdentity.GetCurrent())
                {
                    OwnerPAR = new PipeAccessRule(ServiceIdentity.User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                }
                PipeSecurity PS = new PipeSecurity();
                PS.AddAccessRule(PAR);
                PS.AddAccessRule(OwnerPAR);

                // With MaxInstances of 1 only one client is served at a time; a fresh pipe
                // instance is created on every pass of the outer loop.
                using (NamedPipeServerStream pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.In,
                    cbConstants.MaxInstances, PipeTransmissionMode.Message, PipeOptions.None, cbConstants.BufferSize,
                    cbConstants.BufferSize, PS, HandleInheritability.None))
                {
                    try
                    {
                        pipeStream.WaitForConnection();
                    }
                    catch (Exception e)
                    {
                        logEvent(String.Format(cbConstants.ErrWaitForConnection, e.Message), true);
                    }

                    int len;
                    System.Text.Decoder decoder = System.Text.Encoding.Unicode.GetDecoder();
                    // 200 bytes decode to at most 100 UTF-16 characters, which is the length of
                    // chars; the decoder carries a split character over to the next read.
                    byte[] buffer = new byte[200];
                    char[] chars = new char[cbConstants.ReadingBuffer];

                    try
                    {
                        do
                        {
                            String fullMessage = cbConstants.EmptyString;
                            // Reads are joined until IsMessageComplete, so a message longer than
                            // 200 bytes arrives in several pieces.
                            do
                            {
                                len = pipeStream.Read(buffer, 0, buffer.Length);
                                int charLen = decoder.GetChars(buffer, 0, len, chars, 0);
                                fullMessage += new System.String(chars, 0, charLen);
                            } while (!pipeStream.IsMessageComplete);

                            // Discards any half-decoded character so it cannot leak into the next
                            // message.
                            decoder.Reset();
                            if (!String.IsNullOrEmpty(fullMessage))
                            {
                                // executeCommand returns false only for the close command.
                                _doStop = !this.executeCommand(fullMessage);
                            }
                        }
                        while (len != 0);
                        if (pipeStream.IsConnected)
                            pipeStream.Disconnect();
                    }
                    catch (Exception e)
                    {
                        logEvent(String.Format(cbConstants.ErrReading, e.Message), true);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Expects an outer comma list of exactly two items, ControlNr and the comma text of a
        /// command and its parameter, as cbSender builds it. Any other shape is ignored and returns
        /// true so the loop keeps running.
        /// </summary>
        private bool executeCommand(String cmd)
        {
            CobStringList l = new CobStringList();
            l.CommaText = cmd;
            if (l.Count == 2 && l[0] == cbConstants.ControlNr)
            {
                CobStringList la = new CobStringList();
                la.CommaText = l[1];

                if (la.Count == 2)
                    return this.analizeCommand(la[0], la[1]);
            }

            return true;
        }

        /// <summary>
        /// Unknown commands also return true, so only the close command stops the listener.
        /// </summary>
        private bool analizeCommand(String cmd, String param)
        {
            if (cmd == cbConstants.ProtClose)
            {
                return false;
            }
            else if (cmd == cbConstants.ProtCreateSnapshot)
            {
                createSnapshot(param);
                return true;
            }
            else if (cmd == cbConstants.ProtDeleteSnapshot)
            {
                deleteSnapshot(param);
                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// An empty volume list ignores the request; otherwise any existing set is purged first, so
        /// at most one set is live.
        /// </summary>
        private void createSnapshot(String Volumes)
        {
            CobStringList l = new CobStringList();
            l.CommaText = Volumes;
            if (l.Count == 0)
                return;

            if (vsc != null)
            {
                vsc.PurgeSnapshotSet();
                vsc = null;
            }
            vsc = new cbVSC();
            vsc.CreateSnapshotSet(Volumes);
        }

        /// <summary>
        /// With no live set nothing is done and no reply is sent.
        /// </summary>
        private void deleteSnapshot(String id)
        {
            if (vsc != null)
            {
                vsc.DeleteSnapshotSet(id);
                vsc = null;
            }
        }

    }
}
