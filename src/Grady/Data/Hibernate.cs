namespace Grady.Data.Hibernate
{
    /// <summary>
    /// 两个值的组合 (e.g. a bill's header and its lines), serialized as { Item1, Item2 }
    /// </summary>
    public class h<T1, T2>
    {
        /// <summary>
        /// 第一个值
        /// </summary>
        public T1 Item1 { get; set; }

        /// <summary>
        /// 第二个值
        /// </summary>
        public T2 Item2 { get; set; }

        public h(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
