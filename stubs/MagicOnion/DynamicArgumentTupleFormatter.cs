// Stand-in for MagicOnion's MessagePack formatters of DynamicArgumentTuple, written for this project.
// A tuple is a MessagePack array of its items; items missing from a shorter array keep the defaults
// given to the constructor, items past the known ones are skipped.
using MessagePack;
using MessagePack.Formatters;

namespace MagicOnion.Serialization.MessagePack
{
    public class DynamicArgumentTupleFormatter<T1, T2> : IMessagePackFormatter<DynamicArgumentTuple<T1, T2>>
    {
        readonly T1 default1;
        readonly T2 default2;

        public DynamicArgumentTupleFormatter(T1 default1, T2 default2)
        {
            this.default1 = default1;
            this.default2 = default2;
        }

        public void Serialize(ref MessagePackWriter writer, DynamicArgumentTuple<T1, T2> value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(2);
            options.Resolver.GetFormatterWithVerify<T1>().Serialize(ref writer, value.Item1, options);
            options.Resolver.GetFormatterWithVerify<T2>().Serialize(ref writer, value.Item2, options);
        }

        public DynamicArgumentTuple<T1, T2> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Unlike MagicOnion's formatter, which checks for nil first and throws
            // InvalidOperationException, this stub reads the array header straight away, so a nil
            // in place of the array fails inside MessagePack's reader.
            var count = reader.ReadArrayHeader();
            var item1 = default1;
            var item2 = default2;
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0: item1 = options.Resolver.GetFormatterWithVerify<T1>().Deserialize(ref reader, options); break;
                    case 1: item2 = options.Resolver.GetFormatterWithVerify<T2>().Deserialize(ref reader, options); break;
                    default: reader.Skip(); break;
                }
            }
            return new DynamicArgumentTuple<T1, T2>(item1, item2);
        }
    }

    public class DynamicArgumentTupleFormatter<T1, T2, T3> : IMessagePackFormatter<DynamicArgumentTuple<T1, T2, T3>>
    {
        readonly T1 default1;
        readonly T2 default2;
        readonly T3 default3;

        public DynamicArgumentTupleFormatter(T1 default1, T2 default2, T3 default3)
        {
            this.default1 = default1;
            this.default2 = default2;
            this.default3 = default3;
        }

        public void Serialize(ref MessagePackWriter writer, DynamicArgumentTuple<T1, T2, T3> value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(3);
            options.Resolver.GetFormatterWithVerify<T1>().Serialize(ref writer, value.Item1, options);
            options.Resolver.GetFormatterWithVerify<T2>().Serialize(ref writer, value.Item2, options);
            options.Resolver.GetFormatterWithVerify<T3>().Serialize(ref writer, value.Item3, options);
        }

        public DynamicArgumentTuple<T1, T2, T3> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // As in the two-item formatter, there is no nil check ahead of the header, unlike
            // MagicOnion's.
            var count = reader.ReadArrayHeader();
            var item1 = default1;
            var item2 = default2;
            var item3 = default3;
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0: item1 = options.Resolver.GetFormatterWithVerify<T1>().Deserialize(ref reader, options); break;
                    case 1: item2 = options.Resolver.GetFormatterWithVerify<T2>().Deserialize(ref reader, options); break;
                    case 2: item3 = options.Resolver.GetFormatterWithVerify<T3>().Deserialize(ref reader, options); break;
                    default: reader.Skip(); break;
                }
            }
            return new DynamicArgumentTuple<T1, T2, T3>(item1, item2, item3);
        }
    }
}
