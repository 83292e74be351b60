/*
 * Shared names and settings for the named-pipe command channel between the service and the main
 * program: pipe names, event log source, message framing values, log texts, pipe sizes, and the
 * command and reply words.
 */
using System.Linq;

namespace Brilara.Gravity
{
    internal static class cbConstants
    {
        // Pipes name
        public const string SlavePipeName = "cobGravityVSCSlave";
        public const string MasterPipeName = "cobGravityVSCMaster";

        // Event loggin
        public const string ProgramName = "Brilara Backup Gravity VSC Requester";

        // Messaging protocol
        public const string ControlNr = "26";
        public const string EmptyString = "";
        public const string SnapShotGui = "SnapshotGUID";

        // Error Messages
        public const string ErrWaitForConnection = "Error while waiting for a connection: {0}";
        public const string ErrReading = "Error while reading from the pipe: {0}";

        // Alert messages
        public const string PipeConnected = "A pipe connection is established";
        public const string PurgingSnabshot = "Protocol inconsistency. Purging the current snapshot set";

        // Pipe configuration
        public const string LocalMachine = ".";
        public const int MaxInstances = 1;
        public const int BufferSize = 4096;
        /// <summary>
        /// Size of cbListener's char array, because a 200-byte UTF-16 read decodes to at most 100
        /// characters.
        /// </summary>
        public const int ReadingBuffer = 100;
        /// <summary>
        /// Milliseconds cbSender waits to connect, 60 seconds.
        /// </summary>
        public const int TimeOut = 60000;

        // Protocol
        public const string ProtClose = "IPC_CLOSE";
        public const string ProtCreateSnapshot = "IPC_CREATE";
        public const string ProtDeleteSnapshot = "IPC_DELETE";

        /// <summary>
        /// Replies sent from cbVSC back to the master pipe.
        /// </summary>
        public const string ProtVSCError = "IPC_VSCERROR";
        public const string ProtCreateSnapshotOk = "IPC_CREATEDOK";
        public const string ProtDeleteSnapshotOk = "IPC_DELETEDOK";
    }
}
