/*
 * Runs the SocketMessenger program as a separate dotnet process and checks its console output for
 * argument errors, a self-send round trip and connection failures. Run starts the process, closes
 * its input and drains its output in the background. It can call an action while the program is
 * live, and it fails unless the program exits with code 0 within a minute. FreePort supplies
 * loopback ports that were free when it was called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SocketMessenger.Tests
{
    public class MessengerTests
    {
        // Starts the program as its users do, with standard input closed so the final
        // Console.Read returns; the program must exit on its own within the time-out.
        static string Run(params string[] args)
        {
            return Run(null, args);
        }

        // As Run, calling whileRunning once the program has started.
        static string Run(Action whileRunning, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // Runs the program's assembly from the test output directory.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SocketMessenger.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Close();
                // The output is read before waiting, so a full output pipe cannot stall the child
                // while WaitForExit blocks.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                if (whileRunning != null)
                    whileRunning();
                bool exited = p.WaitForExit(60000);
                if (!exited)
                    p.Kill(true);
                Assert.True(exited, "program did not exit:\n" + output.Result);
                Assert.Equal(0, p.ExitCode);
                return output.Result;
            }
        }

        static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port. The listener is then stopped
            // so the program can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ArgumentChecks()
        {
            string port = FreePort().ToString();
            // With three arguments instead of four, the program prints its usage text.
            string usage = Run(port, "127.0.0.1");
            Assert.Contains("Please enter:", usage);
            Assert.Contains("listenting-port destination-ipAddress destination-port number-of-messages", usage);

            // A destination port of "x" is not numeric, so the program prints the parse error and
            // then its quit prompt.
            string badPort = Run(port, "127.0.0.1", "x", "2");
            Assert.Contains("The input string 'x' was not in a correct format.", badPort);
            Assert.Contains("press any key to quit", badPort);
        }

        [Fact]
        public void SendsMessagesToItselfAndExits()
        {
            string port = FreePort().ToString();
            // The listening port and the destination port are the same, so the program's three
            // messages and its quit are received by the program itself.
            string output = Run(port, "127.0.0.1", port, "3");
            Assert.Contains("<msg>message #1</msg>", output);
            Assert.Contains("<msg>message #2</msg>", output);
            Assert.Contains("<msg>message #3</msg>", output);
            Assert.Contains("<msg>quit</msg>", output);
        }

        [Fact]
        public void ConnectionErrorsAreReportedAndExit()
        {
            string listen = FreePort().ToString();
            // Nothing listens on this port, so the program's connection attempts keep failing
            // until its retries run out.
            string nobody = FreePort().ToString();
            // A peer that closes its connection part-way through a message, without quit.
            Action peerCloses = () =>
            {
                // Retries until the program's listener accepts. Once tries reaches 100 the filter
                // no longer matches, and the exception propagates out of Run.
                for (int tries = 0; ; ++tries)
                {
                    try
                    {
                        using (TcpClient peer = new TcpClient("127.0.0.1", Convert.ToInt32(listen)))
                            peer.GetStream().Write(Encoding.ASCII.GetBytes("<msg>message"));
                        return;
                    }
                    catch (SocketException) when (tries < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            };
            string aborted = Run(peerCloses, listen, "127.0.0.1", nobody, "2");
            Assert.Contains("connection attempt aborted after 100 retries", aborted);
            Assert.Contains("server shut down unexpectedly", aborted);

            // Holding this port with another listener makes the program's own bind fail.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                string port = ((IPEndPoint)taken.LocalEndpoint).Port.ToString();
                Assert.Contains("another listener is using port " + port, Run(port, "127.0.0.1", port, "2"));
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
