namespace Britetec.Network {
	/// <summary>
	/// Zuweisung ICMP-Datenpacket in Byte-Packete
	/// </summary>
	public class IcmpPacket {
		/// <summary>
		/// Type
		/// </summary>
		public byte Type;

		/// <summary>
		/// Subcode
		/// </summary>
		public byte SubCode;

		/// <summary>
		/// CheckSum
		/// </summary>
		public ushort CheckSum;

		/// <summary>
		/// Identifier
		/// </summary>
		public ushort Identifier;

		/// <summary>
		/// Sequenznummer
		/// </summary>
		public ushort SequenceNumber;

		/// <summary>
		/// Zusätzliches Datenfeld
		/// </summary>
		public byte[] Data;
	}
}
