using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Britetec.Network {
	/// <summary>
	/// Sendet ein ICMP-Echo (IcmpPacket) an Host und wartet etwa eine Sekunde auf die Antwort
	/// </summary>
	public class Ping {
		/// <summary>
		/// Name oder IP-Adresse, wie angegeben
		/// </summary>
		public string Host;

		/// <summary>
		/// true, wenn Host auf das letzte PingHost() geantwortet hat
		/// </summary>
		public bool HostAvailable;

		private const int Timeout = 1000;
		private static int sequence;

		/// <summary>
		/// Pingt Host; ein Name, der sich nicht auflösen lässt, oder keine Antwort ergibt HostAvailable = false
		/// </summary>
		public void PingHost() {
			HostAvailable = false;
			try {
				IPAddress address = null;
				foreach (IPAddress a in Dns.GetHostAddresses(Host)) {
					if (a.AddressFamily == AddressFamily.InterNetwork) {
						address = a;
						break;
					}
				}
				if (address == null) {
					return;
				}
				IcmpPacket packet = new IcmpPacket();
				packet.Type = 8;	// Echo Request
				packet.SubCode = 0;
				packet.Identifier = (ushort)System.Diagnostics.Process.GetCurrentProcess().Id;
				packet.SequenceNumber = (ushort)Interlocked.Increment(ref sequence);
				packet.Data = new byte[32];
				packet.CheckSum = CheckSum(Serialize(packet));

				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp)) {
					socket.SendTo(Serialize(packet), new IPEndPoint(address, 0));
					byte[] reply = new byte[1024];
					DateTime end = DateTime.Now.AddMilliseconds(Timeout);
					// Der Socket sieht alle ICMP-Pakete des Rechners: nur die passende Echo-Antwort zählt
					while (!HostAvailable && DateTime.Now < end) {
						socket.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
						EndPoint from = new IPEndPoint(IPAddress.Any, 0);
						int length = socket.ReceiveFrom(reply, ref from);
						int icmp = (reply[0] & 0x0f) * 4;	// der IPv4-Header kommt zuerst
						HostAvailable = length >= icmp + 8 && reply[icmp] == 0
							&& ((IPEndPoint)from).Address.Equals(address)
							&& (reply[icmp + 4] << 8 | reply[icmp + 5]) == packet.Identifier
							&& (reply[icmp + 6] << 8 | reply[icmp + 7]) == packet.SequenceNumber;
					}
				}
			} catch (Exception) {
				// nicht auflösbar oder Zeit abgelaufen
			}
		}

		// Paket in Netzwerk-Byte-Reihenfolge
		private static byte[] Serialize(IcmpPacket packet) {
			byte[] buffer = new byte[8 + packet.Data.Length];
			buffer[0] = packet.Type;
			buffer[1] = packet.SubCode;
			buffer[2] = (byte)(packet.CheckSum >> 8);
			buffer[3] = (byte)packet.CheckSum;
			buffer[4] = (byte)(packet.Identifier >> 8);
			buffer[5] = (byte)packet.Identifier;
			buffer[6] = (byte)(packet.SequenceNumber >> 8);
			buffer[7] = (byte)packet.SequenceNumber;
			packet.Data.CopyTo(buffer, 8);
			return buffer;
		}

		// Internet-Prüfsumme (RFC 1071)
		private static ushort CheckSum(byte[] buffer) {
			int sum = 0;
			for (int i = 0; i < buffer.Length; i += 2) {
				sum += buffer[i] << 8 | (i + 1 < buffer.Length ? buffer[i + 1] : 0);
			}
			sum = (sum >> 16) + (sum & 0xffff);
			sum += sum >> 16;
			return (ushort)~sum;
		}
	}
}
