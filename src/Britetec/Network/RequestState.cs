using System.IO;
using System.Net;

namespace Britetec.Network {
	/// <summary>
	/// State object for reading client data asynchronously
	/// </summary>
	public class RequestState {
		// Receive buffer.
		public byte[] BufferRead;

		// Size of receive buffer.
		private const int BUFFER_SIZE = 1024;

		public HttpWebRequest request;

		public HttpWebResponse response;

		public Stream streamResponse;

		public MemoryStream ResponseData;

		public RequestState() {
			BufferRead = new byte[BUFFER_SIZE];
			request = null;
			streamResponse = null;
			// The buffer is fixed at 1024 bytes per read, while ResponseData collects every chunk
			// and can grow to any response length.
			ResponseData = new MemoryStream();
		}
	}
}
