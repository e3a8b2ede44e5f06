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
            RecordJob.Run();
            LiveJob.Demo();
            VrdJob.Run(5, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HostExample.vrd"));
            ProcessJob.Run(5);
            CineJob.Run();
            ScanConversionJob.Run();
            GeometryJob.Demo();
            TraceJob.Run(140, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HostExampleTrace.vrd"));
            FrameLoaderJob.Run();
            return 0;
        }
    }
}
