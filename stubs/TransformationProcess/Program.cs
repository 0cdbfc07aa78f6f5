// Stand-in for the transformation process (the conversion engine) that the wizard's
// ProcessManager starts; the engine itself is not in the repository. It hosts
// ITransformationProcess with its callback at the address given as the first argument and prints
// one line once that endpoint is open. On Start it reads the configuration script's tasks, reports
// each through the callback, then reports the project finished. It converts nothing: with CreateLog
// set it only writes the reported tasks to MigrationLog.txt in the TargetDirectory. Cancel stops the
// reports; Kill, or the wizard closing its channel, ends the process.
using System;
using System.ServiceModel;

namespace TransformationProcess
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new TransformationProcessService();
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(Miberia.MigrationTool.Communication.ITransformationProcess), new NetNamedPipeBinding(), args[0]);
            host.Open();
            Console.WriteLine("ready");
            Console.Out.Flush();

            service.Stopped.WaitOne();
            host.Abort();
        }
    }
}
