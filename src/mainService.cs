using System.Linq;
using System.ServiceProcess;
using Brilara.Common;
using System.Threading;

namespace Brilara.Gravity
{
    /// <summary>
    /// A service started to allow applications processes created with different architectures
    /// to communicate with a system service and allow interface with VSC communication method
    /// </summary>
    public partial class mainService : ServiceBase
    {
        private cbListener listener;
        private Thread listenerThread;

        /* A service just need to instance the root-core method InitializeComponent */

        public mainService()
        {
            this.InitializeComponent();
        }

        /* There are two methods that need to be instanced. Both just call an internal method to 
         * create or destroy the necesary thread containing the code to listen for orders from the
         * main user-space program
         */ 
        protected override void OnStart(string[] args)
        {
            createListener();
        }

        protected override void OnStop()
        {
            stopListener();
        }

        /* The listener thread is stopped by sending a close command through its own pipe,
         * which releases the blocking wait for a connection
         */ 
        private void stopListener()
        {
            // The flag is set before the self signal, so the loop exits after handling that
            // wake-up connection.
            listener.RequestStop();
            // The listener blocks in WaitForConnection, so only a connection can release it.
            sendSelfSignal();
            // OnStop waits here until the listener has finished its current command.
            listenerThread.Join();
        }

        private void sendSelfSignal()
        {
            cbSender s = new cbSender(cbConstants.SlavePipeName);
            s.SendMessage(cbConstants.ProtClose, cbConstants.EmptyString);
        }

        private void createListener()
        {
            listener = new cbListener(cbConstants.SlavePipeName);
            // The listener runs on its own thread so OnStart can return to the service control
            // manager.
            listenerThread = new Thread(listener.ExecuteThread);
            listenerThread.Start();
        }
    }
}
