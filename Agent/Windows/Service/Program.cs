/*
 * Process entry point: Main hands an AgentService to ServiceBase.Run, which expects the process to
 * be started by the service control manager. RunInteractive instead drives services from a console
 * by calling their protected OnStart and OnStop through reflection.
 */
using System;
using System.ServiceProcess;
using Agent.Windows.Service;

namespace Agent.Windows.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // AgentService.Run is the static ServiceBase.Run inherited by AgentService.
            AgentService.Run(new AgentService());
        }

        public static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart is protected on ServiceBase, so non-public instance binding flags are needed
            // to find it; invoking the base MethodInfo still reaches each service's override
            // through virtual dispatch.
            System.Reflection.MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...\n", service.ServiceName);

                // OnStart receives an empty argument array, as for a service started with no
                // parameters.
                onStartMethod.Invoke(service, new object[] { new string[] { } });

                Console.Write("Started");
            }

            Console.WriteLine();
            Console.WriteLine();

            // Loop while the services run.  
            while (DateTime.Now < DateTime.MaxValue)
            {
                System.Threading.Thread.Sleep(1000);
            }
            Console.WriteLine();

            System.Reflection.MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);

                // OnStop takes no parameters, so null is passed as the argument array.
                onStopMethod.Invoke(service, null);

                Console.WriteLine("Stopped");
            }

            Console.WriteLine("All services stopped.");
            // Keep the console alive for a second to allow the user to see the message.
            System.Threading.Thread.Sleep(1000);
        }
    }
}
