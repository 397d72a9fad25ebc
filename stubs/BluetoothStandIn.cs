// Stand-in for the Bluetooth radio, for machines without one; the real program uses the
// InTheHand.Net.Bluetooth package instead. It holds only what M1STB calls. The radio's RFCOMM
// channel is a TCP listener on 127.0.0.1 at the port that BLUETOOTH_STANDIN_PORT names, and each
// accepted connection is one client. Without that variable there is no radio.
namespace InTheHand.Net.Bluetooth
{
    using System;

    public enum RadioMode
    {
        Discoverable
    }

    public class BluetoothRadio
    {
        internal static string port => Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN_PORT");

        public static BluetoothRadio Default =>
            port == null ? throw new PlatformNotSupportedException() : new BluetoothRadio();

        public RadioMode Mode { get; set; }
    }
}

namespace InTheHand.Net.Sockets
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using InTheHand.Net.Bluetooth;

    public class BluetoothListener
    {
        private TcpListener listener;

        public BluetoothListener(Guid service)
        {
            listener = new TcpListener(IPAddress.Loopback, int.Parse(BluetoothRadio.port));
        }

        public void Start()
        {
            listener.Start();
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(listener.AcceptTcpClient());
        }
    }

    public class BluetoothClient
    {
        private TcpClient client;

        internal BluetoothClient(TcpClient client)
        {
            this.client = client;
        }

        public NetworkStream GetStream()
        {
            return client.GetStream();
        }
    }
}
