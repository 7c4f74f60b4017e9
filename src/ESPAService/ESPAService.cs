using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;

namespace ESPAService {
    public class ESPAService : ServiceBase {
        private readonly Log log;
        private SerialCom serialCom;
        private IScheduler scheduler;
        /// <summary>
        /// Static so the nested Quartz job, which is created without a reference to the service,
        /// can reach the handler.
        /// </summary>
        static EspaEventHandler espaEventHandler;

        public ESPAService()
        {
            InitializeComponent();
            log = new Log();
        }

        internal void TestStartupAndStop(string[] args)
        {
            OnStart(args);
            Console.ReadLine();
            OnStop();
        }

        private async Task StartQuartzAsync()
        {
            // define the job and tie it to our LoadLineInformationJob class
            var job = JobBuilder.Create<LoadLineInformationJob>()
                .WithIdentity("job1", "group1")
                .Build();
                
            // Trigger the job to run now, and then repeat every 30 minutes
            var trigger = TriggerBuilder.Create()
                .WithIdentity("trigger1", "group1")
                .StartNow()
                .WithSimpleSchedule(x => x
                    .WithIntervalInMinutes(30)
                    .RepeatForever())
                .Build();
                
            // Grab the Scheduler instance from the Factory
            scheduler = await new StdSchedulerFactory().GetScheduler();

            // Tell quartz to schedule the job using our trigger
            await scheduler.ScheduleJob(job, trigger);
            await scheduler.Start();
        }

        /// <summary>
        /// async void: the service reports as started before the scheduler and the serial port are
        /// ready. The handler must be set before the first job runs, because the trigger fires at
        /// once.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            log.Info("ESPA Service: Start BUILD Version " + Assembly.GetExecutingAssembly().GetName().Version, Log.ID_APP_Start, Log.CATEGORY_APPLICATION);
            // Services start in the system directory, so relative config paths would resolve there
            // without this.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            espaEventHandler = new EspaEventHandler(log);
            await StartQuartzAsync();
            serialCom = new SerialCom(espaEventHandler, log);
        }

        protected override void OnStop()
        {
            // serialCom and scheduler are set only after the awaits in OnStart, so a stop that
            // comes early finds them null.
            serialCom?.ClosePort();
            scheduler?.Shutdown().Wait();
            log.Info("ESPA Service: Stop", Log.ID_APP_STOP, Log.CATEGORY_APPLICATION);
            serialCom?.Dispose();
            serialCom = null;
        }
        
        #region Component Designer generated code

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // OnStop has already disposed and cleared serialCom in the normal path, so this covers
            // disposal without a stop.
            if(serialCom != null) serialCom.Dispose();
            if( disposing && components != null ) components.Dispose();
            log.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            // 
            // ESPAService
            // 
            ServiceName = "ESPAService";
        }
        #endregion

        /// <summary>
        /// Reloads the line configuration on each trigger, at start and then every 30 minutes.
        /// </summary>
        private class LoadLineInformationJob : IJob {
            public async Task Execute(IJobExecutionContext context) {
                await Task.Run(() => {
                    RunMe();
                });
            }

            private void RunMe() {
                espaEventHandler.LoadConfigInfo();
            }
        }
    }
}
