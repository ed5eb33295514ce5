/*
 * Wires a MessagePack resolver and a streaming-hub client factory for ILocationHub into
 * MagicOnion's client before the first scene loads. Register calls TryRegisterProviderFactory,
 * which runs once and merges one shared provider into both default factory providers. When
 * MagicOnion later asks for an ILocationHub client, the provider's static cache builds a
 * DralaZo_Location_LocationHubClient. That client sends each call as a method id plus a serialized
 * argument. Incoming responses and broadcasts come back by the same ids, and the client either
 * completes the waiting task or calls the receiver. The resolver supplies formatters only for the
 * argument tuples the client packs, and returns null for every other type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Grpc.Core;
using MagicOnion;
using MagicOnion.Client;
using MessagePack;
using UnityEngine;
using DralaZo.Location;



#pragma warning disable CS1591
#pragma warning disable CS0618

[MagicOnionClientGeneration(
    typeof(ILocationHub)
)]
// Get the initializer of the MagicOnionClientGeneration via `Resolver` property, and User can merge with another resolver.
internal class MagicOnionGeneratedClientInitializer
{
    /// <summary>
    /// Exposes only the tuple-formatter resolver, not a complete one. It is meant to be combined
    /// with other resolvers, as MagicOnionInitializer does with StandardResolver, so that types it
    /// returns null for still get formatters.
    /// </summary>
    public static IFormatterResolver Resolver => MessagePackGeneratedResolver.Instance;

    // Get the client factory providers to merge with another providers.
    public static IMagicOnionClientFactoryProvider ClientFactoryProvider => provider;
    // Get the hub client factory providers to merge with another providers.
    public static IStreamingHubClientFactoryProvider StreamingHubClientFactoryProvider => provider;
 

    // Register the factory to MagicOnionClient.
    // You can use this method if you want to register manually.
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    internal static void Register()
    {
        // The bool result is dropped here. Any later call, whether manual or automatic, finds
        // isRegistered already set and does nothing.
        TryRegisterProviderFactory();
    }

    // if the assembly have been merged by Unity, we should register the generated ClientProvider manually.
    public static bool TryRegisterProviderFactory()
    {
        // The first call returns true and every later call returns false without touching the
        // defaults, so the provider is never added twice.
        if (isRegistered) return false;
        isRegistered = true;

        // Register generated Client Factory to ClientFactoryProvider
        MagicOnionClientFactoryProvider.Default = (MagicOnionClientFactoryProvider.Default as ImmutableMagicOnionClientFactoryProvider)?.Add(provider) ?? new ImmutableMagicOnionClientFactoryProvider(provider);
        // Does the same merge for hub factories as the line above. If the current default is
        // already an immutable provider, Add yields one that also includes ours. Otherwise the
        // cast gives null and ?? replaces the default with a provider that holds ours alone, so a
        // default of any other type is not kept.
        global::MagicOnion.Client.StreamingHubClientFactoryProvider.Default = (global::MagicOnion.Client.StreamingHubClientFactoryProvider.Default as ImmutableStreamingHubClientFactoryProvider)?.Add(provider) ?? new ImmutableStreamingHubClientFactoryProvider(provider);
        return true;
    }


    /// <summary>
    /// Set to true by the first TryRegisterProviderFactory call and never reset.
    /// </summary>
    static bool isRegistered = false;
    /// <summary>
    /// This single instance is both merged into the defaults and returned by the two provider
    /// properties.
    /// </summary>
    static readonly MagicOnionGeneratedClientFactoryProvider provider = new MagicOnionGeneratedClientFactoryProvider();
    /// <summary>
    /// Manages message serialization/deserialization.
    /// </summary>
    class MessagePackGeneratedResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so Instance is the only resolver object.
        /// </summary>
        MessagePackGeneratedResolver()
        {
        }

        /// <summary>
        /// Reads the formatter through FormatterCache&lt;T&gt;, so the type check and construction
        /// happen once per T and later calls only read a static field. The result is null for any
        /// type the helper does not know.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.formatter;
        }

        public static readonly global::MessagePack.IFormatterResolver Instance = new MessagePackGeneratedResolver();

        static class FormatterCache<T>
        {
            public static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> formatter;

            /// <summary>
            /// Runs once per closed T, on first access. When the helper returns null, formatter
            /// stays null. Otherwise the object is cast to the typed interface, and the cast holds
            /// because the helper builds the formatter for exactly the type it was asked about.
            /// </summary>
            static FormatterCache()
            {
                var f = MessagePackGeneratedGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }
    }

    static class MessagePackGeneratedGetFormatterHelper
    {

        /// <summary>
        /// Maps each supported argument-tuple type to a small index that the switch in GetFormatter
        /// uses to choose which formatter to build.
        /// </summary>
        static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup;

        static MessagePackGeneratedGetFormatterHelper()
        {
            lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(3)
            {
                {typeof(MagicOnion.DynamicArgumentTuple<string, int>), 0 },
                {typeof(MagicOnion.DynamicArgumentTuple<string, string, string>), 1 },
                {typeof(MagicOnion.DynamicArgumentTuple<string, string>), 2 },
            };
        }

        /// <summary>
        /// Works in two steps: the dictionary turns the type into an index, then the switch builds
        /// a new formatter. For example, typeof(DynamicArgumentTuple&lt;string, string&gt;) maps to
        /// 2 and gets a DynamicArgumentTupleFormatter&lt;String, String&gt;, while typeof(string)
        /// is not in the table and yields null.
        /// </summary>
        internal static object? GetFormatter(Type t)
        {
            int key;
            if (!lookup.TryGetValue(t, out key)) return null;

            switch (key)
            {
                // The constructor arguments are per-item defaults. default(String) is null and
                // default(Int32) is 0, so the explicit nulls in case 2 are the same values that
                // cases 0 and 1 pass.
                case 0: return new global::MagicOnion.Serialization.MessagePack.DynamicArgumentTupleFormatter<String, Int32>(default(String), default(Int32));
                case 1: return new global::MagicOnion.Serialization.MessagePack.DynamicArgumentTupleFormatter<String, String, String>(default(String), default(String), default(String));
                case 2: return new MagicOnion.Serialization.MessagePack.DynamicArgumentTupleFormatter<String, String>(null, null);
                // Not reached for any key now in lookup, since 0, 1 and 2 each have their own
                // case.
                default: return null;
            }
        }
    }
    // Registers the classes referenced by A number of dynamic genereated formatters, when publishing IL2CPP in UnityEngine.
    [UnityEngine.Scripting.Preserve]
    static class TypeHints
    {
        [UnityEngine.Scripting.Preserve]
        internal static void Register() {
            // Each call only asks the resolver about one type and discards the result. FaceAngle,
            // ItemLocation, JoinResult, Location, Nil, Int32, Single and String are not in the
            // lookup table, so those calls yield null.
            MessagePackGeneratedResolver.Instance.GetFormatter<DralaZo.Location.FaceAngle>();
            MessagePackGeneratedResolver.Instance.GetFormatter<DralaZo.Location.ItemLocation>();
            MessagePackGeneratedResolver.Instance.GetFormatter<DralaZo.Location.JoinResult>();
            MessagePackGeneratedResolver.Instance.GetFormatter<DralaZo.Location.Location>();
            MessagePackGeneratedResolver.Instance.GetFormatter<MagicOnion.DynamicArgumentTuple<System.String, System.Int32>>();
            MessagePackGeneratedResolver.Instance.GetFormatter<MagicOnion.DynamicArgumentTuple<System.String, System.String, System.String>>();
            MessagePackGeneratedResolver.Instance.GetFormatter<MagicOnion.DynamicArgumentTuple<System.String, System.String>>();
            MessagePackGeneratedResolver.Instance.GetFormatter<MessagePack.Nil>();
            MessagePackGeneratedResolver.Instance.GetFormatter<System.Int32>();
            MessagePackGeneratedResolver.Instance.GetFormatter<System.Single>();
            MessagePackGeneratedResolver.Instance.GetFormatter<System.String>();
        }
    }
    /// <summary>
    /// Serves both factory lookups from static generic caches, so the type comparison for a given
    /// type pair runs only once.
    /// </summary>
    class MagicOnionGeneratedClientFactoryProvider : IMagicOnionClientFactoryProvider, IStreamingHubClientFactoryProvider
    {
        bool IMagicOnionClientFactoryProvider.TryGetFactory<T>(out MagicOnionClientFactoryDelegate<T>? factory)
        {
            // Stores the cached factory in the out parameter and reports whether it is non-null.
            return (factory = MagicOnionClientFactoryCache<T>.Factory) != null;
        }

        bool IStreamingHubClientFactoryProvider.TryGetFactory<TStreamingHub, TReceiver>(out StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver>? factory)
        {
            return (factory = StreamingHubClientFactoryCache<TStreamingHub, TReceiver>.Factory) != null;
        }

        // Creates a service client instance.
        static class MagicOnionClientFactoryCache<T>
            where T: IService<T>
        {
            /// <summary>
            /// Left at default with no static constructor, so TryGetFactory for services returns
            /// false for every T.
            /// </summary>
            public static readonly MagicOnionClientFactoryDelegate<T>? Factory = default;
        }
        // Creates a streamingHub client instance.
        static class StreamingHubClientFactoryCache<TStreamingHub, TReceiver>
            where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            public static readonly StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver>? Factory;

            /// <summary>
            /// Runs once per (TStreamingHub, TReceiver) pair. Only ILocationHub paired with
            /// ILocationHubReceiver gets a factory; for any other pair Factory stays null and
            /// TryGetFactory returns false.
            /// </summary>
            static StreamingHubClientFactoryCache()
            {
                // Declared as object because the compiler cannot convert a delegate with concrete
                // type arguments straight to the generic one. The final cast succeeds at run time
                // because the if has already proven the types equal.
                object? factory = null;
                if (typeof(TStreamingHub) == typeof(ILocationHub) && typeof(TReceiver) == typeof(ILocationHubReceiver))
                {
                    // The delegate forwards receiver, call invoker and options to the client
                    // constructor, so each request for a client creates a new one.
                    factory = new StreamingHubClientFactoryDelegate<ILocationHub, ILocationHubReceiver>((receiver, callInvoker, options) => new MagicOnionGeneratedClient.DralaZo_Location_LocationHubClient(receiver, callInvoker, options));
                }
                Factory = (StreamingHubClientFactoryDelegate<TStreamingHub, TReceiver>?)factory;
            }
        }
    }
    static class MagicOnionGeneratedClient
    {
        /// <summary>
        /// Client
        /// </summary>
        [global::MagicOnion.IgnoreAttribute]
        public class DralaZo_Location_LocationHubClient : global::MagicOnion.Client.StreamingHubClientBase<global::DralaZo.Location.ILocationHub, ILocationHubReceiver>, global::DralaZo.Location.ILocationHub
        {
            public DralaZo_Location_LocationHubClient(global::DralaZo.Location.ILocationHubReceiver receiver, CallInvoker callInvoker, StreamingHubClientOptions options) : base("ILocationHub", receiver, callInvoker, options)
            {
            }

            /// <summary>
            /// The three arguments travel as one DynamicArgumentTuple&lt;string, string,
            /// string&gt;, which the resolver's lookup maps to index 1. The id -733403293 must
            /// equal the OnResponseEvent case that deserializes a JoinResult, because that case is
            /// where this call's result is set.
            /// </summary>
            public global::System.Threading.Tasks.ValueTask<DralaZo.Location.JoinResult> JoinAsync(string roomName, string playerName, string loginUserId)
            {
                return WriteMessageWithResponseValueTaskOfTAsync<DynamicArgumentTuple<string, string, string>, DralaZo.Location.JoinResult>(-733403293, new DynamicArgumentTuple<string, string, string>(roomName, playerName, loginUserId));
            }

            public global::System.Threading.Tasks.ValueTask LeaveAsync()
            {
                // With no arguments the payload is Nil.Default, and OnResponseEvent also reads the
                // response as Nil.
                return WriteMessageWithResponseValueTaskAsync<Nil, Nil>(1368362116, global::MessagePack.Nil.Default);
            }

            public global::System.Threading.Tasks.ValueTask UpdateLocationAsync(DralaZo.Location.Location location)
            {
                // Single-argument methods send the value itself rather than a tuple. This method
                // and the void methods that follow all expect a Nil response.
                return WriteMessageWithResponseValueTaskAsync<DralaZo.Location.Location, Nil>(61643813, location);
            }

            public global::System.Threading.Tasks.ValueTask StokeAsync(float flameSize)
            {
                return WriteMessageWithResponseValueTaskAsync<Single, Nil>(398134149, flameSize);
            }

            public global::System.Threading.Tasks.ValueTask SkyStateAsync(int state)
            {
                return WriteMessageWithResponseValueTaskAsync<Int32, Nil>(-329956067, state);
            }

            public global::System.Threading.Tasks.ValueTask ItemLocationAsync(ItemLocation itemLocation)
            {
                return WriteMessageWithResponseValueTaskAsync<DralaZo.Location.ItemLocation, Nil>(1328021767, itemLocation);
            } 

            public global::System.Threading.Tasks.ValueTask FaceAngleAsync(FaceAngle angle)
            {
                return WriteMessageWithResponseValueTaskAsync<DralaZo.Location.FaceAngle, Nil>(-482404567, angle);
            }

            /// <summary>Client -> Server</summary>

            public global::System.Threading.Tasks.ValueTask SendMessageAsync(string message)
            {
                return WriteMessageWithResponseValueTaskAsync<String, Nil>(-601690414, message);
            }

            /// <summary>
            /// Unlike the other single-argument calls, this one awaits a string result, which
            /// matches case 1098155747 in OnResponseEvent.
            /// </summary>
            public global::System.Threading.Tasks.ValueTask<string> GetForceEjectPlayerId(string roomId)
            {
                return WriteMessageWithResponseValueTaskOfTAsync<System.String, System.String>(1098155747, roomId);
            }

            /// <summary>Client -> Server</summary>
            public global::System.Threading.Tasks.ValueTask LightAsync(int mode) {
                return WriteMessageWithResponseValueTaskAsync<Int32, Nil>(834495585, mode);
            }

            /// <summary>
            /// Returns a new wrapper on every call. The wrapper reaches this client through its
            /// parent field and uses the parent's fire-and-forget writes.
            /// </summary>
            public global::DralaZo.Location.ILocationHub FireAndForget()
            {
                return new FireAndForgetClient(this);
            }

            /// <summary>
            /// Dispatches messages pushed by the server: the id picks both the payload type to
            /// deserialize and the receiver method to call. Ids without a case are dropped without
            /// any error.
            /// </summary>
            protected override void OnBroadcastEvent(int methodId, global::System.ReadOnlyMemory<byte> data)
            {
                switch (methodId)
                {
                    case -1601169308:
                        {
                            var msg = Deserialize<DynamicArgumentTuple<string, string>>(data);
                            // The two strings arrive packed in a DynamicArgumentTuple<string,
                            // string>, the resolver's index 2 type. The casts are identity
                            // conversions.
                            receiver.OnRecieveMessage((string)msg.Item1, (string)msg.Item2);
                            break;
                        }

                    // SkyState  
                    case -238446818:
                        {
                            var msg = Deserialize<int>(data);
                            receiver.OnSkyState((int)msg);
                            break;
                        }

                    //  Light  
                    case -2083464732:
                        {
                            // The string/int pair arrives as DynamicArgumentTuple<string, int>,
                            // which is index 0 in the resolver's lookup.
                            var msg = Deserialize<DynamicArgumentTuple<string, int>>(data);
                            receiver.OnLight((string)msg.Item1, (int)msg.Item2);
                            break;
                        }
                    // Stoke
                    case -64129836:
                        {
                            var msg = Deserialize<float>(data);
                            receiver.OnStoke((float)msg);
                            break;
                        }
                    // FaceAngle
                    case -1037428420:
                        {
                            var msg = Deserialize<FaceAngle>(data);
                            receiver.OnFaceAngle((FaceAngle)msg);
                            break;
                        }
                    // item
                    case -1164249480:
                        {
                            var msg = Deserialize<ItemLocation>(data);
                            receiver.OnItemLocation((ItemLocation)msg);
                            break;
                        }

                    // Location
                    case 1545173296:
                        {
                            // This id carries only a string and goes to OnPlayerLeft, while the
                            // two ids below carry a full Location.
                            var msg = Deserialize<string>(data);
                            receiver.OnPlayerLeft((string)msg);
                            break;
                        }

                    case -1406432752:
                        {
                            var msg = Deserialize<Location>(data);
                            receiver.OnPlayerJoined((Location)msg);
                            break;
                        }



                    case -1349751766:
                        {
                            var msg = Deserialize<Location>(data);
                            receiver.OnUpdateLocation((Location)msg);
                            break;
                        }
                    default: break;

                }
            }

            /// <summary>
            /// Completes the task that a WriteMessageWithResponse call left pending; the id selects
            /// the result type passed to SetResultForResponse. Each case's type must equal the type
            /// the matching send method awaits: JoinResult for -733403293, string for 1098155747
            /// and Nil for every void method.
            /// </summary>
            protected override void OnResponseEvent(int methodId, object taskSource, global::System.ReadOnlyMemory<byte> data)
            {
                switch (methodId)
                {


                    case -733403293: SetResultForResponse<DralaZo.Location.JoinResult>(taskSource, data); break;                
                    case 1368362116: SetResultForResponse<Nil>(taskSource, data); break;
                    case 61643813: SetResultForResponse<Nil>(taskSource, data); break;
                    case 398134149: SetResultForResponse<Nil>(taskSource, data); break;
                    case -329956067: SetResultForResponse<Nil>(taskSource, data); break;
                    case 1328021767: SetResultForResponse<Nil>(taskSource, data); break;
                    case -482404567: SetResultForResponse<Nil>(taskSource, data); break;
                    case -601690414: SetResultForResponse<Nil>(taskSource, data); break;
                    case 1098155747: SetResultForResponse<string>(taskSource, data); break;
                    case 834495585: SetResultForResponse<Nil>(taskSource, data); break;
                    default: break;
                }
            }
            /// <summary>
            /// The switch has no cases, so every client-result message is ignored.
            /// </summary>
            protected override void OnClientResultEvent(int methodId, global::System.Guid messageId, global::System.ReadOnlyMemory<byte> data)
            {
                switch (methodId)
                {

                }
            }

            global::System.Threading.Tasks.Task global::MagicOnion.IStreamingHub<global::DralaZo.Location.ILocationHub, ILocationHubReceiver>.DisposeAsync()
            {
                // An explicit interface member cannot be reached through this by its simple name.
                // This call therefore binds to the base class's public DisposeAsync rather than
                // back into itself, and the same holds for WaitForDisconnect below.
                return this.DisposeAsync();
            }

            global::System.Threading.Tasks.Task global::MagicOnion.IStreamingHub<global::DralaZo.Location.ILocationHub, ILocationHubReceiver>.WaitForDisconnect()
            {
                return this.WaitForDisconnect();
            }
            [global::MagicOnion.IgnoreAttribute]
            class FireAndForgetClient : global::DralaZo.Location.ILocationHub
            {
                readonly DralaZo_Location_LocationHubClient parent;
                public FireAndForgetClient(DralaZo_Location_LocationHubClient parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// The wrapper already sends fire-and-forget, so it returns itself instead of
                /// wrapping again.
                /// </summary>
                public global::DralaZo.Location.ILocationHub FireAndForget()
                {
                    return this;
                }

                public global::System.Threading.Tasks.Task DisposeAsync()
                {
                    // Lifetime calls are not supported on the wrapper and throw. Only the parent
                    // client handles them.
                    throw new NotSupportedException();
                }

                public global::System.Threading.Tasks.Task WaitForDisconnect()
                {
                    throw new NotSupportedException();
                }


                public global::System.Threading.Tasks.ValueTask<DralaZo.Location.JoinResult> JoinAsync(string roomName, string playerName, string loginUserId)
                {
                    // Uses the same method ids and payload shapes as the parent's methods. Only
                    // the write call differs: it is the parent's fire-and-forget variant.
                    return parent.WriteMessageFireAndForgetValueTaskOfTAsync<DynamicArgumentTuple<string, string, string>, DralaZo.Location.JoinResult>(-733403293, new DynamicArgumentTuple<string, string, string>(roomName, playerName, loginUserId));
                }
                public global::System.Threading.Tasks.ValueTask LeaveAsync()
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<Nil, Nil>(1368362116, global::MessagePack.Nil.Default);
                }
                public global::System.Threading.Tasks.ValueTask UpdateLocationAsync(DralaZo.Location.Location location)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<DralaZo.Location.Location, Nil>(61643813, location);
                }
                public global::System.Threading.Tasks.ValueTask StokeAsync(float flameSize)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<Single, Nil>(398134149, flameSize);
                }
                public global::System.Threading.Tasks.ValueTask SkyStateAsync(int state)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<Int32, Nil>(-329956067, state);
                }
                public global::System.Threading.Tasks.ValueTask ItemLocationAsync(ItemLocation itemLocation)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<DralaZo.Location.ItemLocation, Nil>(1328021767, itemLocation);
                }
                public global::System.Threading.Tasks.ValueTask FaceAngleAsync(FaceAngle angle)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<DralaZo.Location.FaceAngle, Nil>(-482404567, angle);
                }
                public global::System.Threading.Tasks.ValueTask SendMessageAsync(string message)
                {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<String, Nil>(-601690414, message);
                }
                public global::System.Threading.Tasks.ValueTask<string> GetForceEjectPlayerId(string roomId)
                {
                    return parent.WriteMessageFireAndForgetValueTaskOfTAsync<System.String, System.String>(1098155747, roomId);
                }
                public global::System.Threading.Tasks.ValueTask LightAsync(int mode) {
                    return parent.WriteMessageFireAndForgetValueTaskAsync<Int32, Nil>(834495585, mode);
                }
            }
        }
    }
}
