// Stand-in for MagicOnion's client factory providers (MagicOnion.Client), through which the generated
// clients are found, written for this project. There is no dynamic client generation here: the
// default providers start empty and the generated initializer adds its provider at start-up.
using System.Linq;
using Grpc.Core;
using MagicOnion.Serialization;

namespace MagicOnion.Client
{
    public delegate T MagicOnionClientFactoryDelegate<T>(MagicOnionClientOptions clientOptions, IMagicOnionSerializerProvider serializerProvider)
        where T : IService<T>;

    public delegate TStreamingHub StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver>(TReceiver receiver, CallInvoker callInvoker, StreamingHubClientOptions options)
        where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>;

    /// <summary>
    /// Unlike MagicOnion's class, these options hold no list of client filters.
    /// </summary>
    public class MagicOnionClientOptions
    {
        public CallInvoker CallInvoker { get; }
        public string Host { get; }
        public CallOptions CallOptions { get; }

        public MagicOnionClientOptions(CallInvoker callInvoker, string host, CallOptions callOptions)
        {
            CallInvoker = callInvoker;
            Host = host;
            CallOptions = callOptions;
        }
    }

    public interface IMagicOnionClientFactoryProvider
    {
        bool TryGetFactory<T>(out MagicOnionClientFactoryDelegate<T> factory) where T : IService<T>;
    }

    public interface IStreamingHubClientFactoryProvider
    {
        bool TryGetFactory<TStreamingHub, TReceiver>(out StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver> factory)
            where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>;
    }

    public static class MagicOnionClientFactoryProvider
    {
        public static IMagicOnionClientFactoryProvider Default { get; set; } = new ImmutableMagicOnionClientFactoryProvider();
    }

    public static class StreamingHubClientFactoryProvider
    {
        public static IStreamingHubClientFactoryProvider Default { get; set; } = new ImmutableStreamingHubClientFactoryProvider();
    }

    // Asks its providers in order; the first that has a factory wins.
    public class ImmutableMagicOnionClientFactoryProvider : IMagicOnionClientFactoryProvider
    {
        readonly IMagicOnionClientFactoryProvider[] providers;

        public ImmutableMagicOnionClientFactoryProvider(params IMagicOnionClientFactoryProvider[] providers)
        {
            this.providers = providers;
        }

        public ImmutableMagicOnionClientFactoryProvider Add(IMagicOnionClientFactoryProvider provider)
        {
            return new ImmutableMagicOnionClientFactoryProvider(providers.Append(provider).ToArray());
        }

        public bool TryGetFactory<T>(out MagicOnionClientFactoryDelegate<T> factory) where T : IService<T>
        {
            foreach (var provider in providers)
            {
                if (provider.TryGetFactory(out factory))
                {
                    return true;
                }
            }
            factory = null;
            return false;
        }
    }

    public class ImmutableStreamingHubClientFactoryProvider : IStreamingHubClientFactoryProvider
    {
        readonly IStreamingHubClientFactoryProvider[] providers;

        public ImmutableStreamingHubClientFactoryProvider(params IStreamingHubClientFactoryProvider[] providers)
        {
            this.providers = providers;
        }

        public ImmutableStreamingHubClientFactoryProvider Add(IStreamingHubClientFactoryProvider provider)
        {
            return new ImmutableStreamingHubClientFactoryProvider(providers.Append(provider).ToArray());
        }

        public bool TryGetFactory<TStreamingHub, TReceiver>(out StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver> factory)
            where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            foreach (var provider in providers)
            {
                if (provider.TryGetFactory(out factory))
                {
                    return true;
                }
            }
            factory = null;
            return false;
        }
    }
}
