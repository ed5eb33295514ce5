// Stand-in for MagicOnion's StreamingHubClient (MagicOnion.Client), which connects a hub through the
// registered client factories, written for this project.
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using MagicOnion.Serialization;

namespace MagicOnion.Client
{
    public static class StreamingHubClient
    {
        public static Task<TStreamingHub> ConnectAsync<TStreamingHub, TReceiver>(ChannelBase channel, TReceiver receiver, string host = null, CallOptions option = default,
            IMagicOnionSerializerProvider serializerProvider = null, IStreamingHubClientFactoryProvider factoryProvider = null, CancellationToken cancellationToken = default)
            where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            return ConnectAsync<TStreamingHub, TReceiver>(channel.CreateCallInvoker(), receiver, host, option, serializerProvider, factoryProvider, cancellationToken);
        }

        public static async Task<TStreamingHub> ConnectAsync<TStreamingHub, TReceiver>(CallInvoker callInvoker, TReceiver receiver, string host = null, CallOptions option = default,
            IMagicOnionSerializerProvider serializerProvider = null, IStreamingHubClientFactoryProvider factoryProvider = null, CancellationToken cancellationToken = default)
            where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            if (!(factoryProvider ?? StreamingHubClientFactoryProvider.Default).TryGetFactory<TStreamingHub, TReceiver>(out var factory))
            {
                throw new InvalidOperationException($"No StreamingHub client factory is registered for {typeof(TStreamingHub).FullName}.");
            }
            var client = factory(receiver, callInvoker, new StreamingHubClientOptions(host, option, serializerProvider));
            await ((StreamingHubClientBase<TStreamingHub, TReceiver>)(object)client).ConnectAsync(cancellationToken);
            return client;
        }
    }
}
