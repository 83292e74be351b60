/*
 * Sends one command to a named pipe as a client. Each call opens a write-only connection, waits up
 * to TimeOut for the server, writes a single UTF-16 message and closes the pipe. The message is a
 * nested comma list, ControlNr followed by the comma text of the command and its parameter, which
 * is the shape cbListener.executeCommand unpacks. Failures are written to the event log and not
 * rethrown, so the caller gets no sign that delivery failed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;
using System.IO;
using Brilara.Common;
using System.Security.Principal;

namespace Brilara.Gravity
{
    /// <summary>
    /// Class used to send a command with its parameters over a named pipe
    /// (the service's own shutdown signal and the replies to the main program)
    /// </summary>
    public class cbSender
    {
        private string pipeName;
        private string machine;

        public cbSender(string PipeName, string Machine)
        {
            pipeName = PipeName;
            machine = Machine;
        }
        /// <summary>
        /// Uses "." so the pipe is opened on the local machine.
        /// </summary>
        public cbSender(string PipeName)
        {
            pipeName = PipeName;
            machine = cbConstants.LocalMachine;
        }

        private void logEvent(string message, bool Error)
        {
            cbLogger logger = new cbLogger(cbConstants.ProgramName);
            logger.logEvent(message, Error);
        }

        public void SendMessage(string Cmd, string Parameters)
        {
            using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(machine, pipeName, PipeAccessRights.Write, PipeOptions.None,
                System.Security.Principal.TokenImpersonationLevel.None, HandleInheritability.None))
            {
                try
                {
                    // Throws after 60000 ms if no server instance is waiting; the catch below logs
                    // it.
                    pipeStream.Connect(cbConstants.TimeOut);
                    if (pipeStream.IsConnected)
                    {
                        using (StreamWriter sw = new StreamWriter(pipeStream, System.Text.Encoding.Unicode))
                        {
                            // Pushes the single Write onto the pipe at once; disposing the writer
                            // also closes the pipe stream.
                            sw.AutoFlush = true;

                            CobStringList u = new CobStringList();
                            u.Add(Cmd);
                            u.Add(Parameters);

                            // For a close signal, u holds the command and an empty parameter, and
                            // v wraps ControlNr in front of u's comma text.
                            CobStringList v = new CobStringList();
                            v.Add(cbConstants.ControlNr);
                            v.Add(u.CommaText);

                            sw.Write(v.CommaText);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged.
                    logEvent(e.Message, true);
                }
            }
        }
    }

}
