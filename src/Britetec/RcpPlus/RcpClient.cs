using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Britetec.Util;

namespace Britetec.RcpPlus
{
	/// <summary>
	/// Command code of an RCP+ request or message; the values are the server's command numbers.
	/// </summary>
	public enum OpCode : uint
	{
	}

	public delegate void RcpCallback(object tag, RcpHeader header, RcpInputStream payload);

	/// <summary>
	/// Header of a received frame. action is 1 for a reply and 2 for a message the server sent
	/// unasked; a request that got no reply in time, or whose connection failed, is answered with
	/// action and status 0xff.
	/// </summary>
	public class RcpHeader
	{
		public const int Failed = 0xff;

		public OpCode opCode;
		public int status;
		public int action;

		public RcpHeader(OpCode opCode, int status, int action)
		{
			this.opCode = opCode;
			this.status = status;
			this.action = action;
		}
	}

	/// <summary>
	/// One TCP connection to an RCP+ server. A frame is a 17-byte header in network byte order
	/// (opcode u32, action u8: 0 request, 1 reply, 2 message; status i32; sequence number u32;
	/// payload length u32) followed by the payload. The connection is opened in the background, so
	/// requests sent before it stands are queued. Replies and messages are handed to their callbacks
	/// on the receive thread.
	/// </summary>
	public class RcpClient
	{
		public const int DefaultPort = 1756;
		const int DefaultTimeout = 5000;
		const int HeaderSize = 17;

		private class Request
		{
			public OpCode opCode;
			public RcpCallback callback;
			public object tag;
			public RcpInputStream input;
			public Timer timer;
		}

		private string host;
		private int port;
		private int timeout;
		private TcpClient tcp;
		private NetworkStream stream;
		private bool closed = false;
		private uint sequence = 0;
		private Hashtable pending = new Hashtable();
		private ArrayList queued = new ArrayList();
		private RcpCallback messageCallback;

		/// <summary>
		/// url is "host" or "host:port". A port other than 0 overrides the one in the url, and a
		/// timeout of 0 means DefaultTimeout (ms) for requests sent with a timeout of 0.
		/// </summary>
		public RcpClient(string url, int port, int timeout)
		{
			int colon = url.LastIndexOf(':');
			host = (colon < 0) ? url : url.Substring(0, colon);
			this.port = (port != 0) ? port : (colon < 0) ? DefaultPort : int.Parse(url.Substring(colon + 1));
			this.timeout = (timeout != 0) ? timeout : DefaultTimeout;

			Thread thread = new Thread(new ThreadStart(Run));
			thread.IsBackground = true;
			thread.Start();
		}

		public void sendRequest(int timeout, OpCode opCode, RcpCallback callback)
		{
			Send(timeout, opCode, null, callback, null, null);
		}

		public void sendRequest(int timeout, OpCode opCode, RcpCallback callback, object tag)
		{
			Send(timeout, opCode, null, callback, tag, null);
		}

		public void sendRequest(int timeout, OpCode opCode, RcpOutputStream output)
		{
			Send(timeout, opCode, output, null, null, null);
		}

		/// <summary>
		/// input.wait() returns once the reply payload has been filled into input (empty when
		/// none came).
		/// </summary>
		public void sendRequest(int timeout, OpCode opCode, RcpOutputStream output, RcpInputStream input)
		{
			Send(timeout, opCode, output, null, null, input);
		}

		public void sendRequest(int timeout, OpCode opCode, RcpOutputStream output, RcpCallback callback)
		{
			Send(timeout, opCode, output, callback, null, null);
		}

		public void sendRequest(int timeout, OpCode opCode, RcpOutputStream output, RcpCallback callback, object tag)
		{
			Send(timeout, opCode, output, callback, tag, null);
		}

		/// <summary>
		/// Messages the server sends unasked go to this callback, with the client as tag.
		/// </summary>
		public void registerMessageCallback(RcpCallback callback)
		{
			messageCallback = callback;
		}

		/// <summary>
		/// Closes the connection. Requests still waiting are dropped without their callbacks;
		/// only a waiting input stream is released, empty.
		/// </summary>
		public void disconnect()
		{
			foreach (Request request in Close())
			{
				request.timer.Dispose();
				if (request.input != null)
				{
					request.input.fill(new byte[0]);
				}
			}
		}

		private void Send(int timeout, OpCode opCode, RcpOutputStream output, RcpCallback callback, object tag, RcpInputStream input)
		{
			Request request = new Request();
			request.opCode = opCode;
			request.callback = callback;
			request.tag = tag;
			request.input = input;
			byte[] payload = (output == null) ? new byte[0] : output.ToArray();
			lock (this)
			{
				if (!closed)
				{
					uint seq = ++sequence;
					byte[] frame = new byte[HeaderSize + payload.Length];
					PutUInt(frame, 0, (uint)opCode);
					PutUInt(frame, 9, seq);
					PutUInt(frame, 13, (uint)payload.Length);
					payload.CopyTo(frame, HeaderSize);

					pending[seq] = request;
					request.timer = new Timer(new TimerCallback(TimedOut), seq, (timeout != 0) ? timeout : this.timeout, Timeout.Infinite);
					if (stream == null)
					{
						queued.Add(frame);
					}
					else
					{
						try
						{
							stream.Write(frame, 0, frame.Length);
						}
						catch (Exception)
						{
							// the receive thread notices the broken connection and fails the request
						}
					}
					return;
				}
			}
			Fail(request);
		}

		private void Run()
		{
			try
			{
				TcpClient client = new TcpClient();
				client.Connect(host, port);
				lock (this)
				{
					if (closed)
					{
						client.Close();
						return;
					}
					tcp = client;
					stream = client.GetStream();
					foreach (byte[] frame in queued)
					{
						stream.Write(frame, 0, frame.Length);
					}
					queued.Clear();
				}

				byte[] head = new byte[HeaderSize];
				while (true)
				{
					Read(head);
					byte[] payload = new byte[GetUInt(head, 13)];
					Read(payload);
					RcpHeader header = new RcpHeader((OpCode)GetUInt(head, 0), (int)GetUInt(head, 5), head[4]);
					if (header.action == 1)
					{
						Request request = Take(GetUInt(head, 9));
						if (request != null)
						{
							Complete(request, header, payload);
						}
					}
					else if (messageCallback != null)
					{
						Invoke(messageCallback, this, header, payload);
					}
				}
			}
			catch (Exception)
			{
			}

			// The connection failed or ended: every request still waiting gets its failure reply.
			foreach (Request request in Close())
			{
				Fail(request);
			}
		}

		/// <summary>
		/// Marks the client closed, closes the connection and takes the requests still waiting.
		/// </summary>
		private ArrayList Close()
		{
			lock (this)
			{
				closed = true;
				ArrayList waiting = new ArrayList(pending.Values);
				pending.Clear();
				if (tcp != null)
				{
					tcp.Close();
				}
				return waiting;
			}
		}

		private void TimedOut(object seq)
		{
			Request request = Take((uint)seq);
			if (request != null)
			{
				Fail(request);
			}
		}

		private void Fail(Request request)
		{
			Complete(request, new RcpHeader(request.opCode, RcpHeader.Failed, RcpHeader.Failed), new byte[0]);
		}

		private Request Take(uint seq)
		{
			lock (this)
			{
				Request request = (Request)pending[seq];
				pending.Remove(seq);
				return request;
			}
		}

		private void Complete(Request request, RcpHeader header, byte[] payload)
		{
			if (request.timer != null)
			{
				request.timer.Dispose();
			}
			if (request.input != null)
			{
				request.input.fill(payload);
			}
			if (request.callback != null)
			{
				Invoke(request.callback, request.tag, header, payload);
			}
		}

		private static void Invoke(RcpCallback callback, object tag, RcpHeader header, byte[] payload)
		{
			try
			{
				callback(tag, header, new RcpInputStream(payload));
			}
			catch (Exception e)
			{
				Logger.Log("RcpClient", "Callback for 0x" + ((uint)header.opCode).ToString("x") + " failed: " + e.Message);
			}
		}

		private void Read(byte[] buffer)
		{
			for (int done = 0; done < buffer.Length; )
			{
				int n = stream.Read(buffer, done, buffer.Length - done);
				if (n <= 0)
				{
					throw new EndOfStreamException();
				}
				done += n;
			}
		}

		internal static void PutUInt(byte[] buffer, int at, uint value)
		{
			buffer[at] = (byte)(value >> 24);
			buffer[at + 1] = (byte)(value >> 16);
			buffer[at + 2] = (byte)(value >> 8);
			buffer[at + 3] = (byte)value;
		}

		internal static uint GetUInt(byte[] buffer, int at)
		{
			return ((uint)buffer[at] << 24) | ((uint)buffer[at + 1] << 16) | ((uint)buffer[at + 2] << 8) | buffer[at + 3];
		}
	}
}
