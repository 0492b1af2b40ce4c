// Stand-in for Comzept.Genesis.NetworkTools.TFTPClient: a TFTP read (RFC 1350: RRQ in octet mode, DATA/ACK in 512-byte blocks) over UDP.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Comzept.Genesis.NetworkTools
{
    public class TFTPClient
    {
        private readonly string host;
        private readonly int port = 69;

        // server is a host name or address; "host:port" picks another port than 69.
        public TFTPClient(string server)
        {
            host = server;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && server.IndexOf(':') == colon && int.TryParse(server.Substring(colon + 1), out port))
                host = server.Substring(0, colon);
            else
                port = 69;
        }

        private const int Timeout = 5000, Retries = 3;   // ms per packet, resends before giving up

        // Reads remoteFile from the server into localFile; an ERROR packet throws IOException with the server's message.
        public void Get(string remoteFile, string localFile)
        {
            IPAddress address;
            if (!IPAddress.TryParse(host, out address)) address = Dns.GetHostAddresses(host)[0];
            var server = new IPEndPoint(address, port);
            using (var udp = new UdpClient(address.AddressFamily))
            using (var data = new MemoryStream())
            {
                udp.Client.ReceiveTimeout = Timeout;
                byte[] name = Encoding.ASCII.GetBytes(remoteFile), mode = Encoding.ASCII.GetBytes("octet");
                byte[] last = new byte[2 + name.Length + 1 + mode.Length + 1];
                last[1] = 1;                                              // RRQ
                name.CopyTo(last, 2);
                mode.CopyTo(last, 3 + name.Length);
                IPEndPoint peer = null;                                   // the server's transfer port (its TID)
                ushort expected = 1;
                int tries = 0;
                udp.Send(last, last.Length, server);
                while (true)
                {
                    byte[] packet;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    try { packet = udp.Receive(ref from); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        if (++tries > Retries) throw new TimeoutException("TFTP: no answer from " + server + " for " + remoteFile);
                        udp.Send(last, last.Length, peer ?? server);       // resend the RRQ or the last ACK
                        continue;
                    }
                    if (peer != null && !from.Equals(peer)) continue;       // not our transfer
                    if (packet.Length < 4) continue;
                    int opcode = packet[0] << 8 | packet[1];
                    int block = packet[2] << 8 | packet[3];
                    if (opcode == 5)                                        // ERROR
                        throw new IOException("TFTP error " + block + ": " + Encoding.ASCII.GetString(packet, 4, packet.Length - 4).TrimEnd('\0'));
                    if (opcode != 3) continue;                              // only DATA is expected
                    peer = from;
                    if (block == expected)
                    {
                        data.Write(packet, 4, packet.Length - 4);
                        last = new byte[] { 0, 4, packet[2], packet[3] };  // ACK
                        udp.Send(last, last.Length, peer);
                        tries = 0;
                        expected++;
                        if (packet.Length - 4 < 512) break;                  // a short block ends the file
                    }
                    else if (block == (ushort)(expected - 1))
                        udp.Send(last, last.Length, peer);                   // our ACK was lost: send it again
                }
                File.WriteAllBytes(localFile, data.ToArray());
            }
        }
    }
}
