// Stand-in for MagicOnion's DynamicArgumentTuple (the arguments of a multi-argument hub call), written for this project.
namespace MagicOnion
{
    public struct DynamicArgumentTuple<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;

        public DynamicArgumentTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }

    public struct DynamicArgumentTuple<T1, T2, T3>
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;

        public DynamicArgumentTuple(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
    }
}
