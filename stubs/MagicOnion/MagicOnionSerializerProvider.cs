// Stand-in for MagicOnion's serializer abstraction (MagicOnion.Serialization) and its MessagePack provider, written for this project.
using System.Buffers;
using System.Reflection;
using Grpc.Core;
using MessagePack;
using MagicOnion.Serialization.MessagePack;

namespace MagicOnion.Serialization
{
    public interface IMagicOnionSerializerProvider
    {
        IMagicOnionSerializer Create(MethodType methodType, MethodInfo methodInfo);
    }

    public interface IMagicOnionSerializer
    {
        void Serialize<T>(IBufferWriter<byte> writer, in T value);
        T Deserialize<T>(in ReadOnlySequence<byte> bytes);
    }

    public static class MagicOnionSerializerProvider
    {
        public static IMagicOnionSerializerProvider Default { get; set; } = MessagePackMagicOnionSerializerProvider.Default;
    }
}

namespace MagicOnion.Serialization.MessagePack
{
    // Serializes with MessagePackSerializer.DefaultOptions as they are at the time of the call,
    // so the resolvers registered at start-up apply.
    public class MessagePackMagicOnionSerializerProvider : IMagicOnionSerializerProvider
    {
        public static MessagePackMagicOnionSerializerProvider Default { get; } = new MessagePackMagicOnionSerializerProvider();

        public IMagicOnionSerializer Create(MethodType methodType, MethodInfo methodInfo) => new Serializer();

        class Serializer : IMagicOnionSerializer
        {
            public void Serialize<T>(IBufferWriter<byte> writer, in T value) => MessagePackSerializer.Serialize(writer, value);
            public T Deserialize<T>(in ReadOnlySequence<byte> bytes) => MessagePackSerializer.Deserialize<T>(bytes);
        }
    }
}
