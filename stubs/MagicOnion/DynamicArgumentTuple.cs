// Stand-in for MagicOnion's DynamicArgumentTuple (the arguments of a multi-argument hub call), written for this project.
// Keyed for MessagePack's dynamic resolver too (a MessagePack array of the items, as its formatters write it),
// so a tuple serializes whichever resolvers the game registered last.
using MessagePack;

namespace MagicOnion
{
    [MessagePackObject]
    public struct DynamicArgumentTuple<T1, T2>
    {
        [Key(0)] public T1 Item1;
        [Key(1)] public T2 Item2;

        public DynamicArgumentTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }

    [MessagePackObject]
    public struct DynamicArgumentTuple<T1, T2, T3>
    {
        [Key(0)] public T1 Item1;
        [Key(1)] public T2 Item2;
        [Key(2)] public T3 Item3;

        public DynamicArgumentTuple(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
    }
}
