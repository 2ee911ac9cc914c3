/*
 * Stand-in for the ETABS program (a Windows host these machines lack): a process named ETABS,
 * so that the bridge finds one running, whose model is the file that ETABS_MODEL names.
 * With --plugin <assembly> it takes the host's part in starting a plug-in: it loads the assembly,
 * creates its cPlugin, calls Main with the model and a callback that prints the code Finish
 * receives, and runs the message loop while the plug-in's windows are open.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CSiAPIv1;

namespace ETABS
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var model = Environment.GetEnvironmentVariable("ETABS_MODEL");
            Console.WriteLine("ETABS stand-in running, model: " + model);
            if (args.Length < 2 || args[0] != "--plugin")
            {
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }

            var type = Assembly.LoadFrom(args[1]).GetTypes().First(t => t.Name == "cPlugin");
            var call = new object[] { SapModel.Load(model), new Callback() };
            var rc = (int)type.GetMethod("Main").Invoke(Activator.CreateInstance(type), call);
            Console.WriteLine("Plug-in Main returned " + rc);
            if (rc != 0 || Application.OpenForms.Count == 0) return rc;
            Application.Run(Application.OpenForms[0]);
            return 0;
        }

        private sealed class Callback : cPluginCallback
        {
            public void Finish(int iVal) => Console.WriteLine("Plug-in finished: " + iVal);
        }
    }
}
