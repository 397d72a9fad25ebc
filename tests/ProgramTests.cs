namespace proxy.tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    // Starts the program built on the radio stand-in as its own process and talks to it as clients do.
    public class ProgramTests
    {
        /// <summary>
        /// Bounds each wait for the program: connecting, and each expected output line.
        /// </summary>
        private static readonly TimeSpan time_out = TimeSpan.FromSeconds(10);

        private class Proxy : IDisposable
        {
            public readonly Process process = new Process();
            public readonly int port;
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public Proxy(bool with_radio = true)
            {
                // Binding port 0 makes the OS pick an unused port. The listener is stopped so the
                // program can bind that port itself.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();

                var program = typeof(InTheHand.Net.Bluetooth.BluetoothRadio).Assembly.Location;
                process.StartInfo = new ProcessStartInfo("dotnet", $"\"{program}\"") { RedirectStandardOutput = true };
                // Without this variable the program finds no radio, which the last test relies on.
                process.StartInfo.Environment["BLUETOOTH_STANDIN_PORT"] = with_radio ? port.ToString() : null;
                // A null line marks the end of output, so it is not queued.
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
            }

            public NetworkStream connect()
            {
                var until = DateTime.Now + time_out;
                while (true)
                {
                    try
                    {
                        // Retries until the program listens. After the deadline the filter fails
                        // and the SocketException escapes.
                        return new TcpClient("127.0.0.1", port).GetStream();
                    }
                    catch (SocketException) when (DateTime.Now < until)
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            public string next_line(TimeSpan wait)
            {
                // Null means nothing was written within the wait, which tests use to prove
                // silence.
                return lines.TryTake(out var line, wait) ? line : null;
            }

            public void expect(params string[] expected)
            {
                foreach (var line in expected)
                {
                    Assert.Equal(line, next_line(time_out));
                }
            }

            public void Dispose()
            {
                // Kills the whole process tree, not just the dotnet host.
                process.Kill(true);
                process.Dispose();
            }
        }

        private static void send(NetworkStream stream, string text)
        {
            stream.Write(Encoding.UTF8.GetBytes(text));
            stream.Flush();
            // Gives the program time to handle this write before the next one, so a split message
            // arrives over separate reads.
            Thread.Sleep(200);
        }

        [Fact]
        public void relay_writes_each_message_in_order()
        {
            using var proxy = new Proxy();
            using (var client = proxy.connect())
            {
                // Two messages in one write, an empty line among them and an é over the 8-byte reads'
                // border, then one split over two writes.
                send(client, "ConnectBlue 1\nhéllo world\n\nlast one\n");
                send(client, "Disconnect");
                send(client, "Blue 1\n");
            }

            // The number counts characters, not bytes: "héllo world" is 11, though 12 in UTF-8.
            // The empty line is not written.
            proxy.expect("13[ConnectBlue 1]", "11[héllo world]", "8[last one]", "16[DisconnectBlue 1]");
        }

        [Fact]
        public void goodbye_is_written_only_for_clients_that_drop_without_it()
        {
            using var proxy = new Proxy();
            using (var client = proxy.connect())
            {
                send(client, "ConnectBlue X\n");
            }
            proxy.expect("13[ConnectBlue X]", "16[DisconnectBlue X]");

            using (var client = proxy.connect())
            {
                send(client, "ConnectBlue Y\nDisconnectBlue Y\n");
            }
            proxy.expect("13[ConnectBlue Y]", "16[DisconnectBlue Y]");
            // A client that said goodbye itself gets no second one.
            Assert.Null(proxy.next_line(TimeSpan.FromSeconds(1)));

            // A client that drops abruptly costs only itself, not the program.
            using (var client = proxy.connect())
            {
                send(client, "ConnectBlue Z\n");
                client.Socket.Close(0);
            }
            proxy.expect("13[ConnectBlue Z]");
            Assert.False(proxy.process.WaitForExit(1000));

            using (var client = proxy.connect())
            {
                send(client, "hello\n");
            }
            // No goodbye for Z comes before hello. A client that never connected a name gets an
            // empty goodbye, "0[]".
            proxy.expect("5[hello]", "0[]");
        }

        [Fact]
        public void second_client_is_served_while_first_is_connected()
        {
            using var proxy = new Proxy();
            using var first = proxy.connect();
            send(first, "ConnectBlue A\n");
            proxy.expect("13[ConnectBlue A]");

            using var second = proxy.connect();
            send(second, "ConnectBlue B\n");
            proxy.expect("13[ConnectBlue B]");
        }

        [Fact]
        public void without_radio_waits_and_exits_with_1()
        {
            using var proxy = new Proxy(with_radio: false);
            var clock = Stopwatch.StartNew();

            Assert.True(proxy.process.WaitForExit(30000));
            Assert.Equal(1, proxy.process.ExitCode);
            // Without a radio the program waits at least 14 seconds before exiting.
            Assert.InRange(clock.Elapsed.TotalSeconds, 14, 30);
        }
    }
}
