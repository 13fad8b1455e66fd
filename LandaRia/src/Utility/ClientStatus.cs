using System;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace LandaRia.Utility
{
    /// <summary>
    /// Checks whether a TCP port accepts connections, giving up after a time limit.
    /// </summary>
    public class ClientStatus
    {
        public class SocketTestData
        {
            public Socket Socket { get; set; }
            public ManualResetEvent ConnectDone { get; set; }
            public bool Connected { get; set; }
        }

        #region Channel Open
        /// <summary>
        /// Returns false when the connect has not finished within timeout milliseconds, when it
        /// fails, or when the address does not parse.
        /// </summary>
        public static bool IsChannelOpen(string ipAddress, int port, int timeout)
        {
            // Declared outside the try so a throw before it is set still ends in false.
            SocketTestData data = null;
            try
            {
                IPEndPoint remoteServer = new IPEndPoint(IPAddress.Parse(ipAddress), port);
                using (Socket s = new Socket(remoteServer.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    data = new SocketTestData{Socket = s, ConnectDone = new ManualResetEvent(false)};
                    s.BeginConnect(remoteServer, TestConnectionCallback, data);
                    // The wait result is ignored; Connected stays false unless the callback set it
                    // before the wait ended.
                    data.ConnectDone.WaitOne(timeout);    //This wait will end after either timeout or when connection comes back
                }
            }
            catch (SocketException e)
            {   //When we get this that generally means that the connection was faulty. Thus it is not connected.
            }
            catch (Exception e)
            {   //When we get this that generally means that the connection was faulty. Thus it is not connected.
            }

            // Null only when IPAddress.Parse or the socket constructor threw.
            if (data == null) return false;

            return data.Connected;
        }

        /// <summary>
        /// This call back is called from another thread as a result of Socket.BeginConnection(...) to determine if the connection worked or not.
        /// </summary>
        /// <param name="ar"></param>
        private static void TestConnectionCallback(IAsyncResult ar)
        {
            // The state object is the one passed to BeginConnect in IsChannelOpen.
            SocketTestData data = (SocketTestData)ar.AsyncState;

            try
            {
                // Read before EndConnect, so a failed connect leaves Connected false instead of
                // throwing first.
                data.Connected = data.Socket.Connected; //Tests the socket to see if it got opened correctly.
                data.Socket.EndConnect(ar); //EndConnect so it cleans up properly.
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                // Always signalled, so the waiting thread never blocks past its timeout.
                data.ConnectDone.Set(); //Done with operation thread can close...
            }
        }
        #endregion

    }
}
