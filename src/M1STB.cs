namespace proxy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using InTheHand.Net.Bluetooth;
    using InTheHand.Net.Sockets;

    internal class M1STB
    {
        private BluetoothListener listener;
        private int number_of_listeners;

        private object send_lock = new object();
        private object number_of_listeners_lock = new object();

        public M1STB()
        {
            BluetoothRadio radio = null;

            // The package reports a missing radio (or no BlueZ to ask) by throwing, not with null.
            try { radio = BluetoothRadio.Default; } catch (PlatformNotSupportedException) { } catch (AggregateException) { }

            if (radio == null)
            {
                throw new BluetoothInitializationException();
            }

            radio.Mode = RadioMode.Discoverable;

            /* set up our service */
            var service = new Guid("{7A51FDC2-FDDF-4c9b-AFFC-98BCD91BF93B}");

            listener = new BluetoothListener(service);

            if (listener == null)
            {
                throw new BluetoothInitializationException();
            }

            listener.Start();
        }

        public void send_packet(string p)
        {
            // Serialises output so messages from concurrent clients never interleave on one line.
            lock (send_lock)
            {
                Console.WriteLine($"{p.Length}[{p}]");
            }
        }

        private void increase_number_of_listeners()
        {
            lock (number_of_listeners_lock)
            {
                number_of_listeners += 1;
            }
        }

        private void decrease_number_of_listeners()
        {
            lock (number_of_listeners_lock)
            {
                number_of_listeners -= 1;
            }
        }

        public int get_number_of_listeners()
        {
            lock (number_of_listeners_lock)
            {
                return number_of_listeners;
            }
        }

        private bool feed_packets
        (
            string                          local,
            List<string>                    packets
        )
        {
            // Incoming text is split on newlines; a chunk may end mid-message, so fragments are
            // glued onto the pending last entry.
            var fsep = '\n';

            if (local.Length == 0)
            {
                return false;
            }

            var packet_lines = local.Split(fsep).ToList();
            string first_element = "";
            var other_elements = new List<string>();

            if (packet_lines.Count > 0)
            {
                first_element = packet_lines[0];
                other_elements = packet_lines.GetRange(1, packet_lines.Count - 1);
            }

            if (packets.Count == 0)
            {
                packets.Add("");
            }

            // The first piece continues whatever partial message is already pending, e.g. "Conn"
            // then "ectBlue\n" gives "ConnectBlue".
            packets[packets.Count - 1] += first_element;

            foreach (var t in other_elements)
            {
                // Empty pieces from consecutive or trailing newlines are dropped, so "a\n\nb"
                // yields "a" and "b".
                if (t.Length > 0)
                {
                    packets.Add(t);
                }
            }

            // True only when the chunk ends on a newline, meaning every pending message is
            // complete and can be flushed.
            return local[local.Length - 1] == fsep;
        }

        public bool get_data()
        {
            return get_data_worker();
        }

        private bool get_data_worker()
        {
            var current_client = listener.AcceptBluetoothClient();

            if (current_client == null)
            {
                return false;
            }

            var current_stream = current_client.GetStream();

            if (current_stream == null)
            {
                return false;
            }

            // Reads at most 8 bytes at a time, so most messages arrive over several reads and rely
            // on the joining in feed_packets; the decoder keeps a character split over two reads.
            var buffer = new byte[8];
            var decoder = System.Text.Encoding.Default.GetDecoder();
            var chars = new char[System.Text.Encoding.Default.GetMaxCharCount(buffer.Length)];
            int size_of_rx;
            string disconnect_string = "";
            var pending_packets = new List<string>();
            bool disconnect_string_sent = false;

            while ((size_of_rx = current_stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                string local_string = new string(chars, 0, decoder.GetChars(buffer, 0, size_of_rx, chars, 0));

                if (feed_packets(
                    local_string,
                    pending_packets))
                {
                    foreach (var local_packet in pending_packets)
                    {
                        // Remembers the goodbye message this client would send, derived from its
                        // own connect message.
                        if (local_packet.Contains("ConnectBlue"))
                        {
                            disconnect_string = local_packet.Replace("ConnectBlue", "DisconnectBlue");
                        }

                        send_packet(local_packet);

                        // Tracks only the last flushed message, so a goodbye followed by more data
                        // counts as not sent.
                        disconnect_string_sent = (local_packet == disconnect_string);
                    }

                    pending_packets.Clear();
                }
            }

            // Stream ended without a goodbye, so one is printed for the client; if no connect was
            // seen this prints an empty message.
            if (disconnect_string_sent == false)
            {
                send_packet(disconnect_string);
            }

            return true;
        }
    }
}
