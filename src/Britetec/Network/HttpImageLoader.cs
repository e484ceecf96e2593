using System;
using System.Drawing;
using System.Net;

namespace Britetec.Network {
	/// <summary>
	/// Lädt ein Bild asynchron per HTTP (RequestState); GetImage() liefert das zuletzt geladene Bild
	/// </summary>
	public class HttpImageLoader {
		private string url;
		private volatile Image image;
		private volatile bool loading;

		public HttpImageLoader(string url) {
			this.url = url;
		}

		/// <summary>
		/// Startet das Laden ohne zu blockieren; läuft schon eine Anfrage, geschieht nichts
		/// </summary>
		public void LoadPicture() {
			if (loading) {
				return;
			}
			loading = true;
			RequestState state = new RequestState();
			try {
				state.request = (HttpWebRequest)WebRequest.Create(url);
				state.request.BeginGetResponse(new AsyncCallback(ResponseCallback), state);
			} catch (Exception) {
				Finish(state);
			}
		}

		/// <summary>
		/// Das zuletzt geladene Bild, dasselbe Objekt, bis ein neueres angekommen ist
		/// </summary>
		public Image GetImage() {
			return image;
		}

		private void ResponseCallback(IAsyncResult result) {
			RequestState state = (RequestState)result.AsyncState;
			try {
				state.response = (HttpWebResponse)state.request.EndGetResponse(result);
				state.streamResponse = state.response.GetResponseStream();
				state.streamResponse.BeginRead(state.BufferRead, 0, state.BufferRead.Length, new AsyncCallback(ReadCallback), state);
			} catch (Exception) {
				Finish(state);
			}
		}

		private void ReadCallback(IAsyncResult result) {
			RequestState state = (RequestState)result.AsyncState;
			try {
				int read = state.streamResponse.EndRead(result);
				if (read > 0) {
					state.ResponseData.Write(state.BufferRead, 0, read);
					state.streamResponse.BeginRead(state.BufferRead, 0, state.BufferRead.Length, new AsyncCallback(ReadCallback), state);
					return;
				}
				state.ResponseData.Position = 0;
				image = Image.FromStream(state.ResponseData);
			} catch (Exception) {
			}
			Finish(state);
		}

		private void Finish(RequestState state) {
			if (state.response != null) {
				state.response.Close();
			}
			loading = false;
		}
	}
}
