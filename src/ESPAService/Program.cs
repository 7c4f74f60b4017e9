/*
 * Entry point: run interactively, it starts the service in the console and stops it once a line is
 * read; otherwise it hands it to ServiceBase.Run.
 */
using System;
using System.ServiceProcess;

namespace ESPAService {
    static class Program {
        static void Main(string[] args) {
            if (Environment.UserInteractive) {
                var servicesToRun = new ESPAService();
                servicesToRun.TestStartupAndStop(args);
            } else {
                var servicesToRun = new ServiceBase[]
                {
                    new ESPAService()
                };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
