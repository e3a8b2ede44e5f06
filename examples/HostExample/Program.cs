using System;

namespace HostExample
{
    /// <summary>
    /// Plays the host's part: registers the host's services, then runs the data layer's jobs one
    /// after another and prints what each produced.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Start();
            Console.WriteLine("DataManager host example");
            return 0;
        }
    }
}
