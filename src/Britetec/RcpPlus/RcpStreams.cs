using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Britetec.RcpPlus
{
	/// <summary>
	/// Reads a payload in network byte order. Strings carry a u32 byte count: a WString is UTF-16
	/// (big-endian), a String 8-bit characters. Reading past the end throws EndOfStreamException.
	/// </summary>
	public class RcpInputStream
	{
		private byte[] data = new byte[0];
		private int position = 0;
		private ManualResetEvent filled = new ManualResetEvent(false);

		public RcpInputStream()
		{
		}

		internal RcpInputStream(byte[] data)
		{
			fill(data);
		}

		internal void fill(byte[] data)
		{
			this.data = data;
			position = 0;
			filled.Set();
		}

		/// <summary>
		/// Blocks until the reply to the request this stream was sent with has been filled in.
		/// </summary>
		public void wait()
		{
			filled.WaitOne();
		}

		private int take(int count)
		{
			if (position + count > data.Length)
			{
				throw new EndOfStreamException();
			}
			position += count;
			return position - count;
		}

		public byte readOctet()
		{
			return data[take(1)];
		}

		public ushort readUShort()
		{
			int at = take(2);
			return (ushort)((data[at] << 8) | data[at + 1]);
		}

		public uint readULong()
		{
			return RcpClient.GetUInt(data, take(4));
		}

		public string readString()
		{
			int length = (int)readULong();
			return Encoding.GetEncoding(28591).GetString(data, take(length), length);
		}

		public string readWString()
		{
			int length = (int)readULong();
			return Encoding.BigEndianUnicode.GetString(data, take(length), length);
		}
	}

	public class RcpOutputStream
	{
		private MemoryStream buffer = new MemoryStream();

		public void writeWString(string text)
		{
			byte[] bytes = Encoding.BigEndianUnicode.GetBytes(text);
			byte[] length = new byte[4];
			RcpClient.PutUInt(length, 0, (uint)bytes.Length);
			buffer.Write(length, 0, 4);
			buffer.Write(bytes, 0, bytes.Length);
		}

		internal byte[] ToArray()
		{
			return buffer.ToArray();
		}
	}
}
