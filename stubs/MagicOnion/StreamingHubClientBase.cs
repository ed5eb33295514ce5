// Stand-in for MagicOnion's StreamingHubClientBase and StreamingHubClientOptions (MagicOnion.Client), the base of
// generated hub clients, written for this project.
//
// Framing: a hub is one duplex gRPC call, method "{service}/Connect" with raw byte messages; each gRPC message is one frame, a MessagePack array whose first
// item says what it is; a payload is the call's argument or result serialized on its own (a multi-argument
// call's DynamicArgumentTuple), carried as MessagePack bin:
//   [0, messageId, methodId, payload]  request awaiting an answer   (client -> server)
//   [1, methodId, payload]             fire-and-forget request      (client -> server)
//   [2, messageId, methodId, payload]  answer to request messageId  (server -> client)
//   [3, messageId, methodId, message]  the request failed (string)  (server -> client)
//   [4, methodId, payload]             broadcast to the receiver    (server -> client)
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using MagicOnion.Serialization;
using MessagePack;

namespace MagicOnion.Client
{
    public class StreamingHubClientOptions
    {
        public string Host { get; }
        public CallOptions CallOptions { get; }
        public IMagicOnionSerializerProvider SerializerProvider { get; }

        public StreamingHubClientOptions(string host, CallOptions callOptions, IMagicOnionSerializerProvider serializerProvider)
        {
            Host = host;
            CallOptions = callOptions;
            SerializerProvider = serializerProvider ?? MagicOnionSerializerProvider.Default;
        }
    }

    public abstract class StreamingHubClientBase<TStreamingHub, TReceiver>
        where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
    {
        const int KindRequest = 0, KindFireAndForget = 1, KindResponse = 2, KindError = 3, KindBroadcast = 4;

        readonly string serviceName;
        readonly CallInvoker callInvoker;
        readonly StreamingHubClientOptions options;
        readonly IMagicOnionSerializer serializer;
        readonly ConcurrentDictionary<int, (object TaskSource, Action<Exception> Fail)> responseFutures = new();
        readonly TaskCompletionSource disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly SemaphoreSlim writeLock = new(1, 1);
        static readonly Marshaller<byte[]> BytesMarshaller = Marshallers.Create(b => b, b => b);
        SynchronizationContext context;
        AsyncDuplexStreamingCall<byte[], byte[]> call;
        Task reading;
        int lastMessageId;

        protected readonly TReceiver receiver;

        protected StreamingHubClientBase(string serviceName, TReceiver receiver, CallInvoker callInvoker, StreamingHubClientOptions options)
        {
            this.serviceName = serviceName;
            this.receiver = receiver;
            this.callInvoker = callInvoker;
            this.options = options;
            serializer = options.SerializerProvider.Create(MethodType.DuplexStreaming, null);
        }

        // Opens the hub's duplex call, waits for the server's headers and starts reading frames; what is read
        // is handed over on the context captured here (the engine's main thread), in order.
        internal async Task ConnectAsync(CancellationToken cancellationToken)
        {
            context = SynchronizationContext.Current;
            var method = new Method<byte[], byte[]>(MethodType.DuplexStreaming, serviceName, "Connect", BytesMarshaller, BytesMarshaller);
            call = callInvoker.AsyncDuplexStreamingCall(method, options.Host, options.CallOptions);
            using (cancellationToken.Register(call.Dispose))
            {
                await call.ResponseHeadersAsync;
            }
            reading = Task.Run(ReadFramesAsync);
        }

        async Task ReadFramesAsync()
        {
            Exception reason = null;
            try
            {
                while (await call.ResponseStream.MoveNext(CancellationToken.None))
                {
                    var frame = call.ResponseStream.Current;
                    Post(() => ConsumeFrame(frame));
                }
            }
            catch (Exception e)
            {
                reason = e;
            }
            Post(() => OnDisconnected(reason ?? new RpcException(new Status(StatusCode.Unavailable, "The hub's call ended."))));
        }

        void Post(Action action)
        {
            if (context == null)
            {
                action();
            }
            else
            {
                context.Post(_ => action(), null);
            }
        }

        // Sends one frame on the duplex call, one write at a time, off the main thread's once-a-frame turns.
        async Task WriteFrameAsync(byte[] frame)
        {
            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await call.RequestStream.WriteAsync(frame).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        protected abstract void OnBroadcastEvent(int methodId, ReadOnlyMemory<byte> data);
        protected abstract void OnResponseEvent(int methodId, object taskSource, ReadOnlyMemory<byte> data);
        protected abstract void OnClientResultEvent(int methodId, Guid messageId, ReadOnlyMemory<byte> data);

        protected async ValueTask<TResponse> WriteMessageWithResponseValueTaskOfTAsync<TRequest, TResponse>(int methodId, TRequest message)
        {
            var messageId = Interlocked.Increment(ref lastMessageId);
            var future = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            responseFutures[messageId] = (future, e => future.TrySetException(e));
            try
            {
                await WriteFrameAsync(Frame(KindRequest, messageId, methodId, Serialize(message)));
            }
            catch
            {
                responseFutures.TryRemove(messageId, out _);
                throw;
            }
            return await future.Task;
        }

        protected async ValueTask WriteMessageWithResponseValueTaskAsync<TRequest, TResponse>(int methodId, TRequest message)
        {
            await WriteMessageWithResponseValueTaskOfTAsync<TRequest, TResponse>(methodId, message);
        }

        // Fire-and-forget calls get no answer: the result is the response type's default.
        protected async ValueTask<TResponse> WriteMessageFireAndForgetValueTaskOfTAsync<TRequest, TResponse>(int methodId, TRequest message)
        {
            await WriteFrameAsync(Frame(KindFireAndForget, 0, methodId, Serialize(message)));
            return default;
        }

        protected async ValueTask WriteMessageFireAndForgetValueTaskAsync<TRequest, TResponse>(int methodId, TRequest message)
        {
            await WriteFrameAsync(Frame(KindFireAndForget, 0, methodId, Serialize(message)));
        }

        protected T Deserialize<T>(ReadOnlyMemory<byte> data)
        {
            return serializer.Deserialize<T>(new ReadOnlySequence<byte>(data));
        }

        protected void SetResultForResponse<TResponse>(object taskSource, ReadOnlyMemory<byte> data)
        {
            ((TaskCompletionSource<TResponse>)taskSource).TrySetResult(Deserialize<TResponse>(data));
        }

        public Task WaitForDisconnect()
        {
            return disconnected.Task;
        }

        // Ends the call: the request stream completes, the server closes its side, then the call is released.
        public async Task DisposeAsync()
        {
            try
            {
                await writeLock.WaitAsync();
                try
                {
                    await call.RequestStream.CompleteAsync();
                }
                finally
                {
                    writeLock.Release();
                }
                await reading;
            }
            catch (Exception)
            {
                // the call had already ended
            }
            call.Dispose();
        }

        // Hands one frame read from the call to the generated client.
        void ConsumeFrame(ReadOnlyMemory<byte> frame)
        {
            var reader = new MessagePackReader(frame);
            reader.ReadArrayHeader();
            var kind = reader.ReadInt32();
            if (kind == KindBroadcast)
            {
                var broadcastMethodId = reader.ReadInt32();
                OnBroadcastEvent(broadcastMethodId, reader.ReadBytes().Value.ToArray());
                return;
            }
            var messageId = reader.ReadInt32();
            var methodId = reader.ReadInt32();
            if (!responseFutures.TryRemove(messageId, out var future))
            {
                return;
            }
            if (kind == KindResponse)
            {
                OnResponseEvent(methodId, future.TaskSource, reader.ReadBytes().Value.ToArray());
            }
            else
            {
                future.Fail(new RpcException(new Status(StatusCode.Unknown, reader.ReadString())));
            }
        }

        // The call ended: waiting requests fail and WaitForDisconnect completes.
        void OnDisconnected(Exception reason)
        {
            foreach (var id in responseFutures.Keys)
            {
                if (responseFutures.TryRemove(id, out var future))
                {
                    future.Fail(reason);
                }
            }
            disconnected.TrySetResult();
        }

        byte[] Serialize<T>(T value)
        {
            var buffer = new ArrayBufferWriter<byte>();
            serializer.Serialize(buffer, value);
            return buffer.WrittenSpan.ToArray();
        }

        static byte[] Frame(int kind, int messageId, int methodId, byte[] payload)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var writer = new MessagePackWriter(buffer);
            writer.WriteArrayHeader(kind == KindRequest ? 4 : 3);
            writer.Write(kind);
            if (kind == KindRequest)
            {
                writer.Write(messageId);
            }
            writer.Write(methodId);
            writer.Write(payload);
            writer.Flush();
            return buffer.WrittenSpan.ToArray();
        }
    }
}
