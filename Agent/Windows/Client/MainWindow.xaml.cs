/*
 * Hosts the embedded Chromium browser that shows the agent service's web interface. The
 * constructor claims a named system mutex so that only one instance keeps running. It also wires
 * browser handlers and a JavaScript bridge, and puts a recovery strategy ahead of the default
 * exception strategies. On load, and again whenever that strategy recovers, the browser is pointed
 * at the service address read from the registry. Page console output is appended to a log file in
 * the common application data folder.
 */
using Agent.Core.Exceptions;
using Agent.Windows.Common;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using CefSharp;

namespace Agent.Windows.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced while the process runs.
        /// </summary>
        private static Mutex OnlyOneInstance;

        /// <summary>
        /// Initializes a new instance of MainWindow class
        /// </summary>
        public MainWindow()
        {
            // to ensure there's only 1 instance
            try {
                OnlyOneInstance = new Mutex(false, "CaltetixAgentMutex");

                // WaitOne(0) tests ownership without blocking: false means another process holds
                // the named mutex, so this one reports it and shuts down.
                if (!OnlyOneInstance.WaitOne(0)) // Only 1 thread can request the same mutex.
                {
                    MessageBox.Show(this, "Agent is already running");
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (AbandonedMutexException) { }

            // initialize CefShapr Browser
            InitializeComponent();

            // Exposes WrapperUtils to page scripts under the name wrapperUtil, giving the page
            // sound playback and file or folder pickers.
            Browser.RegisterJsObject("wrapperUtil", new WrapperUtils(Browser), null);
            Browser.RequestHandler = new RequestHandler();
            Browser.MenuHandler = new CustomContextHandler();
            Browser.ConsoleMessage += (sender, e) => ConsoleMessageHandler(e);

            Loaded += MainWindow_Loaded;

            // Inserted at index 0 so it sees exceptions before the default strategies; it probes
            // with TestServiceAddress and reloads with RefreshBowser.
            ExceptionHandler.DefaultStrategies.Strategies.Insert(0, new AgentServiceNotFoundExceptionStrategy(WindowsService.GetHttpApiAddressFromRegistry, TestServiceAddress, RefreshBowser));
        }

        private void ConsoleMessageHandler(ConsoleMessageEventArgs e) {
            try {
                string agentDataDirPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Caltetix", "GeoNet Agent");
                // Logging happens only if the data folder already exists; it is never created
                // here, and any IO failure is swallowed by the empty catch.
                if (Directory.Exists(agentDataDirPath)) {
                    File.AppendAllText($@"{agentDataDirPath}\console.log",
                        $"{System.DateTime.Now}(local): {e.Message}\r\n" +
                        $"  line {e.Line} of {e.Source}\r\n");
                }
            }
            catch {
                // we don't want errors displaying errors
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                RefreshBowser();
            }
            catch (Exception ex)
            {
                // Initial navigation errors go to the shared handler, where the recovery strategy
                // registered above gets the first look.
                ExceptionHandler.HandleException(ex);
            }
        }

        private void RefreshBowser()
        {
            // A new DownloadHandler is attached on every refresh, including refreshes started by
            // recovery.
            Browser.DownloadHandler = new DownloadHandler();
            var agentServiceAddress = WindowsService.GetHttpApiAddressFromRegistry();
            Browser.Address = agentServiceAddress;
        }

        private bool TestServiceAddress(Uri agentServiceAddress) {
            var client = new HttpClient();
            try {
                // Blocks on the request with .Result; any status other than 200 and any request
                // error become AgentServiceNotFoundException, the type the recovery strategy
                // retries on.
                var response = client.GetAsync(agentServiceAddress).Result;
                if (response.StatusCode != HttpStatusCode.OK) {
                    throw new AgentServiceNotFoundException(agentServiceAddress.ToString(), response.StatusCode, response.ReasonPhrase);
                }
                return true;
            }
            catch (AgentServiceNotFoundException) {
                throw;
            }
            catch (Exception exception) {
                throw new AgentServiceNotFoundException(agentServiceAddress.ToString(), exception);
            }

        }
    }
}
