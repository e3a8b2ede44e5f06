namespace Alsaren.DataManager.FrameProcess
{
    public class IQDataOrder
    {
        /// <summary>
        /// 0:{I~0[0],I~0[1],...,I~0[N-1]},{Q~0[0],Q~0[1],...,Q~0[N-1]}
        /// .......
        /// {I~M-1[0],I~M-1[1],...,I~M-1[N-1]},{Q~M-1[0],Q~M-1[1],...,Q~M-1[N-1]}
        /// </summary>
        public const string IQ_DataFmt_0 = "0";

        /// <summary>
        /// I~0[0],Q~0[0],I~1[0],Q~1[0],I~0[1],Q~0[1],...I~0[N-1],Q~0[N-1],
        /// I~1[N-1],Q~1[N-1],...I~M-1[N-1],Q~M-1[N-1]
        /// </summary>
        public const string IQ_DataFmt_1 = "1";
    }
}
