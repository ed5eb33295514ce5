// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest, UnityWebRequestAsyncOperation, DownloadHandler
// and CertificateHandler, and UnityEngine.WWWForm (engine core), written for this project. Requests go out
// over one shared HttpClient on the thread pool; the operation turns done from whichever thread finishes it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError. This stub never sets it.
        /// </summary>
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        static readonly HttpRequestOptionsKey<CertificateHandler> HandlerKey = new HttpRequestOptionsKey<CertificateHandler>("certificateHandler");

        // With a certificate handler on the request, it alone decides; otherwise the machine's trust does.
        internal static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                request.Options.TryGetValue(HandlerKey, out CertificateHandler handler) && handler != null
                    ? handler.Validate(certificate.RawData)
                    : errors == SslPolicyErrors.None
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly string _url;
        readonly string _method;
        readonly WWWForm _form;
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _operation;

        UnityWebRequest(string url, string method, WWWForm form)
        {
            _url = url;
            _method = method;
            _form = form;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", null);

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST", formData);

        // Seconds; 0 waits without end.
        public int timeout { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        /// <summary>
        /// Unity throws InvalidOperationException when a request is sent a second time. This stub
        /// starts another send and replaces _operation, and both sends write to the same result,
        /// error, responseCode and downloadHandler.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _operation = new UnityWebRequestAsyncOperation();
            Task.Run(SendAsync);
            return _operation;
        }

        async Task SendAsync()
        {
            using var timeoutSource = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, _abort.Token);
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(_method), _url);
                // One connection a request, so that every request's certificate goes through its own check.
                request.Headers.ConnectionClose = true;
                request.Options.Set(HandlerKey, certificateHandler);
                if (_form != null)
                {
                    request.Content = new FormUrlEncodedContent(_form._fields);
                }
                using HttpResponseMessage response = await Http.SendAsync(request, linked.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(linked.Token);
                downloadHandler?.SetData(body);
                responseCode = (long)response.StatusCode;
                if (responseCode >= 400)
                {
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
            {
                Fail("Request timeout");
            }
            catch (OperationCanceledException)
            {
                Fail("Request aborted");
            }
            catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                Fail("Unable to complete SSL connection");
            }
            catch (Exception)
            {
                // A host name that cannot be resolved also lands here, so it reads as "Cannot
                // connect to destination host". Unity reports that case as "Cannot resolve
                // destination host".
                Fail("Cannot connect to destination host");
            }
            finally
            {
                _operation.Complete();
            }
        }

        void Fail(string message)
        {
            error = message;
            result = Result.ConnectionError;
        }

        public void Dispose()
        {
            if (_operation?.isDone == false)
            {
                _abort.Cancel();
            }
            certificateHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    public class DownloadHandler
    {
        byte[] _data;

        public byte[] data => _data;
        public string text => _data is null ? null : Encoding.UTF8.GetString(_data);

        internal void SetData(byte[] data) => _data = data;
    }

    public class CertificateHandler : IDisposable
    {
        // Unity's default accepts no certificate.
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);

        public void Dispose()
        {
        }
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => _fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}
