// Stand-in for the main backup program: sends one request to the service with the project's
// own cbSender and prints the reply read on the master pipe as one line.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Brilara.Common;
using Brilara.Gravity;

namespace Requester
{
    public static class Program
    {
        public const string SlavePipeName = "cobGravityVSCSlave";
        public const string MasterPipeName = "cobGravityVSCMaster";

        static void Main(string[] args)
        {
            string parameters = args.Length > 1 ? args[1] : String.Empty;
            Console.WriteLine(Request(() => new cbSender(SlavePipeName).SendMessage(args[0], parameters), 10000));
        }

        /// <summary>
        /// Opens the master pipe, sends the request and gives the reply as
        /// "command parameters", or "no reply" when none comes within the timeout
        /// </summary>
        public static string Request(Action send, int timeout)
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(MasterPipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, null, HandleInheritability.None))
            {
                Task<string> reply = Task.Run(() =>
                {
                    send();
                    pipe.WaitForConnection();
                    CobStringList l = new CobStringList();
                    l.CommaText = new StreamReader(pipe, System.Text.Encoding.Unicode).ReadToEnd();
                    CobStringList la = new CobStringList();
                    la.CommaText = l.Count == 2 ? l[1] : String.Empty;
                    if (la.Count != 2)
                        return l.CommaText;
                    return la[1].Length == 0 ? la[0] : la[0] + " " + la[1];
                });
                return reply.Wait(timeout) ? reply.Result : "no reply";
            }
        }
    }
}
