// Stand-in for the engine's UnityWebRequest: a real HTTP GET through HttpClient, polled by coroutines; not the real engine.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new();
        private readonly CancellationTokenSource _cancel = new();
        private volatile bool _done;

        public string url { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new();
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => _done;

        public static UnityWebRequest Get(string uri) => new() { url = uri };

        /// <summary>
        /// Nothing stops a second call here, so each call starts another fetch on the same request;
        /// Unity throws InvalidOperationException when a request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new RequestOperation(this);
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Fetch);
            return op;
        }

        private async Task Fetch()
        {
            try
            {
                using var response = await Client.GetAsync(url, _cancel.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.data = bytes;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (" + (e.InnerException ?? e).Message + ")";
            }
            _done = true;
        }

        /// <summary>
        /// Dispose here only cancels the pending fetch. Unity also disposes the request's download
        /// handler by default.
        /// </summary>
        public void Dispose() => _cancel.Cancel();

        private sealed class RequestOperation : UnityWebRequestAsyncOperation
        {
            public RequestOperation(UnityWebRequest request) { webRequest = request; }
            public override bool isDone => webRequest.isDone;
        }
    }
}
