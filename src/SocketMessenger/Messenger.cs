/*
 * Runs one process as both receiver and sender of tagged text messages over TCP. listenProc
 * accepts connections on a loopback port and gives each socket to a ClientHandler on its own
 * thread, which prints messages until "<msg>quit</msg>". clientProc connects to the destination
 * with retries and starts a background SendProc thread. It then fills the BlockingQueue with
 * numbered messages and a quit message, which SendProc writes as ASCII. Main starts the listener
 * and runs clientProc. After close() stops the listener, AcceptSocket fails, listenProc ends and
 * Main's Join returns.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;

using MessageComm;

namespace SocketMessenger
{
    class ClientHandler
    {
        Socket recvSocket = null;
        public ClientHandler(Socket toClient)
        {
            recvSocket = toClient;
        }
        /// <summary>
        /// Reads one byte at a time, so one message is returned per call without consuming bytes of
        /// the next. Each byte becomes one char, and after each append the last six chars are
        /// compared with "&lt;/msg&gt;" from the end. For "&lt;msg&gt;hi&lt;/msg&gt;", only the
        /// final '&gt;' makes all six match, and the whole text including both tags is returned.
        /// </summary>
        public string GetMessage()
        {
            StringBuilder msg = new StringBuilder();
            byte[] buf = new byte[1];
            char ch = ' ';
            int len = "</msg>".Length;
            while (true)
            {
                int numRead = recvSocket.Receive(buf, 0, 1, SocketFlags.None);
                // No byte read means the peer closed the connection without sending quit;
                // the caller's catch reports that as a shutdown.
                if (numRead == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                ch = (char)buf[0];
                msg.Append(ch);
                int n = msg.Length;
                bool match = false;
                for (int i=0; i<len; ++i)
                {
                    if(msg[n-i-1] != "</msg>"[len-i-1])
                    {
                        match = false;
                        break;
                    }
                    match = true;
                }
                if(match == true)
                {
                    return msg.ToString();
                }
            }
        }
        /// <summary>
        /// Any exception, including the reset thrown by GetMessage on a closed peer, ends the loop
        /// with the shutdown notice; the finally block closes the socket on every exit path.
        /// </summary>
        public void HandleClientProc()
        {
            String msg = "";
            try
            {
                // The loop stops only on an exact match with the quit message, which is printed
                // before the loop ends.
                while (msg != "<msg>quit</msg>")
                {
                    msg = GetMessage();
                    Console.Write("\n  {0}", msg);
                    Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                Console.Write("\n\n  server shut down unexpectedly\n\n");
                return;
            }
            finally
            {
                recvSocket.Close();
            }
        }
    }

    class Messenger
    {
        int destinPort;
        int listeningPort;
        int numberMsgs;
        int MaxTriesCount;

        TcpListener server = null;
        TcpClient client = null;
        Stream outStream = null;
        ASCIIEncoding enc = null;
        BlockingQueue sendQ;
        string sendMsg;
        string destinIPaddr = null;
        bool IsSending = false;

        /// <summary>
        /// Only the listening port is fixed here. The destination, message count and retry limit
        /// must be set before clientProc runs.
        /// </summary>
        public Messenger(int Port)
        {
            listeningPort = Port;
            sendQ = new BlockingQueue();
        }
        /// <summary>
        /// Stopping the listener makes the blocked AcceptSocket in listenProc throw, which ends
        /// that loop.
        /// </summary>
        public void close()
        {
            server.Stop();
            client.Close();
        }
        /// <summary>
        /// The stream and the ASCII encoder used by SendProc are created only after a successful
        /// connect; on failure the client is closed and false is returned, so callers can retry.
        /// </summary>
        public bool connect(string ip, int port)
        {
            try
            {
                client = new TcpClient();
                client.Connect(ip, port);
                outStream = client.GetStream();
                enc = new System.Text.ASCIIEncoding();
            }
            catch (Exception ex)
            {
                client.Close();
                return false;
            }
            return true;
        }
        private void PostMessage(string msg)
        {
            sendQ.enQ(msg);
        }
        private void SendProc()
        {
            // IsSending is never cleared here, so this thread blocks in deQ after the last message;
            // it is a background thread, so that does not keep the program alive.
            while(IsSending)
            {
                // Blocks here until PostMessage supplies a message; messages go out in the order
                // they were posted.
                sendMsg = sendQ.deQ();
                if(outStream.CanWrite)
                {
                    // ASCII turns each char into one byte, which matches the byte-per-char reading
                    // in GetMessage.
                    byte[] msgBuffer = enc.GetBytes(sendMsg);
                    outStream.Write(msgBuffer, 0, msgBuffer.Length);
                }
            }
        }
        public void StartSending()
        {
            IsSending = true;
            Thread sendThrd = new Thread(SendProc);
            // As a background thread it does not keep the process alive.
            sendThrd.IsBackground = true;
            sendThrd.Start();
        }
        //----------< listener proc consumes ClientHandler's >----------

        public void listenProc()
        {
            try
            {
                server = new TcpListener(IPAddress.Parse("127.0.0.1"), listeningPort);
                server.Start();
            }
            catch(Exception ex)
            {
                String msg = "another listener is using port " + listeningPort.ToString();
                Console.Write("\n\n  {0}\n\n", msg);
                return;
            }
            while (true)
            {
                try
                {
                    Socket socketForClient = server.AcceptSocket();
                    // start ClientHandler on new thread to handle communication
                    ClientHandler ch = new ClientHandler(socketForClient);
                    // These handler threads are foreground threads. A handler still reading can
                    // keep the process running until it gets the quit message or its connection
                    // fails.
                    Thread clientThrd = new Thread(ch.HandleClientProc);
                    clientThrd.Start();
                }
                catch (Exception ex)
                {
                    String msg = "listener shutting down";
                    Console.Write("\n\n  {0}", msg);
                    break;
                }
            }
        }
        //-----------< client proc produces requests >-------------------

        public int clientProc()
        {
            int failedAttemptsCount = 0;
            // Short-circuit && counts failed connects only; with MaxConnectRetries of 100,
            // success on the first try leaves the count at 0, and 100 failures leave it at 100.
            while(!connect(destIPaddr,destPort) && (++failedAttemptsCount < MaxConnectRetries))
            { 
                Console.Write("\n  {0} failures to connect", failedAttemptsCount);
                Thread.Sleep(100);
            }
            if(failedAttemptsCount < MaxConnectRetries)
            {
                try
                {
                    StartSending();
                    // Messages are numbered from 1, so numMsgs of 3 gives "message #1" to "message
                    // #3", followed by the quit message.
                    for (int i = 0; i < numMsgs; ++i)
                    {
                        string msg = "<msg>message #" + (i + 1).ToString() + "</msg>";
                        PostMessage(msg);
                    }
                    PostMessage("<msg>quit</msg>");
                    // Nothing else waits for the send thread, so this pause gives SendProc time to
                    // write the queued messages before close() shuts the connection.
                    Thread.Sleep(500);
                    close();
                }
                catch (Exception ex)
                {
                    Console.Write("\n\n  server shut down unexpectedly");
                    close();
                }
            }
            else
            {
                string msg = "connection attempt aborted after " + failedAttemptsCount.ToString() + " retries";
                Console.Write("\n\n  {0}\n\n", msg);
            }
            // The count tells the caller whether a connection was made: it is below
            // MaxConnectRetries only when connect succeeded.
            return failedAttemptsCount;
        }
        //------< destinIPaddr property>---------------------------------

        public string destIPaddr
        {
            get
            {
                return destinIPaddr;
            }
            set
            {
                destinIPaddr = value;
            }
        }
        //------< destinPort property>-----------------------------------

        public int destPort
        {
            get
            {
                return destinPort;
            }
            set
            {
                destinPort = value;
            }
        }
        //------< #messages property>---------------------------------

        public int numMsgs
        {
            get
            {
                return numberMsgs;
            }
            set
            {
                numberMsgs = value;
            }
        }
        //------< #retry property>---------------------------------

        public int MaxConnectRetries
        {
            get
            {
                return MaxTriesCount;
            }
            set
            {
                MaxTriesCount = value;
            }
        }
        //------< listenport property>-----------------------------------

        public int listenPort
        {
            get
            {
                return listeningPort;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Console.Write("\n   Demonstrating Socket-based Messenger");
            Console.Write("\n                    with");
            Console.Write("\n        Send Thread and Send Queue");
            Console.Write("\n =======================================\n");
            
            if(args.Length < 4)
            {
                // Four arguments are required in this order: the listening port, the destination
                // IP address, the destination port and the message count.
                string msg = "  Please enter:\n    listenting-port destination-ipAddress destination-port number-of-messages\n  on command line";
                Console.Write("\n\n{0}\n\n",msg);
                return;
            }
            try {
                int lPort = Convert.ToInt32(args[0]);
                Messenger msg = new Messenger(lPort);
                // The backing fields are set directly, which is allowed inside the class and has
                // the same effect as the properties.
                msg.destinIPaddr = args[1];
                msg.destinPort = Convert.ToInt32(args[2]);
                msg.numMsgs = Convert.ToInt32(args[3]);

                Console.Write("\n  listening port:      {0}", msg.listenPort);
                Console.Write("\n  destination address: {0}", msg.destIPaddr);
                Console.Write("\n  destination port:    {0}", msg.destPort);
                Console.Write("\n  number of messages:  {0}", msg.numMsgs);
                Console.WriteLine();

                Thread listener = new Thread(msg.listenProc);
                listener.IsBackground = true;
                try
                {
                    listener.Start();
                }
                catch(Exception ex)
                {
                    string mssg = "another listener is using port " + lPort.ToString();
                    Console.Write("\n\n  {0}\n\n", mssg);
                }

                // Set before clientProc, because its retry loop and final check both read this
                // limit.
                msg.MaxConnectRetries = 100;
                int res = msg.clientProc();
                // Joining only after a connection ensures close() has stopped the listener.
                // Otherwise listenProc would still be blocked in AcceptSocket, and Join would
                // never return.
                if(res < msg.MaxConnectRetries)
                    listener.Join();
            }
            catch(Exception ex)
            {
                Console.Write("\n\n  {0}", ex.Message);
            }
            Console.Write("\n\n  press any key to quit");
            // Waits for input so the console output stays visible before the process exits.
            Console.Read();
        }
    }
}
