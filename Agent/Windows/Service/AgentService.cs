/*
 * Windows service that starts the agent in OnStart and shuts it down in OnStop. A startup
 * exception goes to the static exception handler instead of escaping, so OnStart returns normally.
 */
using System;
using System.ServiceProcess;
using Agent.Core.Application;
using Agent.Core.Exceptions;
using Agent.Core.Logging;

namespace Agent.Windows.Service
{
    class AgentService : ServiceBase
    {
        protected override void OnStart(string[] args)
        {
            var exceptionHandler = new ExceptionHandler();
            try
            {
                AgentInitializer.InitAgent(exceptionHandler);
            }
            catch (Exception e)
            {
                ExceptionHandler.HandleException(e);
            }
        }

        protected override void OnStop()
        {
            AgentApplication.ShutDown();
            base.OnStop();
        }
    }
}
