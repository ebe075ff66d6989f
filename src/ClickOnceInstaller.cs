/*
 * Performs an in-place ClickOnce install as a step of a setup run. Install reads the
 * deploymentManifest parameter, starts an asynchronous manifest download and then blocks on a
 * manual-reset event. When the manifest arrives, its handler checks the application requirements
 * and starts the application download; that download's handler signals the event. Every handler
 * stores any failure in the shared Error property and signals, so Install wakes, shows a message
 * box and rethrows, which fails the install; otherwise the base install runs.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Configuration.Install;
using System.Deployment.Application;
using System.Threading;

namespace EnvironmentUICustomInstaller
{
    [RunInstaller(true)]
    public class ClickOnceInstaller : Installer
    {
        private IContainer components;

        private InPlaceHostingManager ClickOnce {
            get;
            set;
        }

        private ManualResetEvent ResetEvent {
            get;
            set;
        }

        private Exception Error {
            get;
            set;
        }

        public ClickOnceInstaller()
        {
            InitializeComponent();
            // The event starts unsignaled, so Install blocks until a handler or failure path calls
            // Set; being manual-reset, it stays signaled once set.
            this.ResetEvent = new ManualResetEvent(false);
        }

        // Override the 'Install' method.
        public override void Install(IDictionary stateSaver)
        {
            try {
                this.DownloadManifest();
                // Every exit path of the two completion handlers calls Set, so this wait returns
                // after either a recorded failure or a finished application download.
                this.ResetEvent.WaitOne();
            } catch(Exception ex) {
                this.Error = ex;
                this.Context.LogMessage(ex.ToString());
            } finally {
                // This check covers both an exception caught here and an error stored by a
                // completion handler.
                if (this.Error != null) {
                    this.ShowErrorMessage();
                    throw this.Error;
                }
                base.Install(stateSaver);
            }
        }

        // Override the 'Uninstall' method.
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        private void DownloadManifest()
        {
            // If the parameter is absent, the Uri constructor throws on null, and Install catches
            // and reports that exception.
            var uri = new Uri(this.Context.Parameters["deploymentManifest"]);
            this.ClickOnce = new InPlaceHostingManager(uri, false);
            this.ClickOnce.GetManifestCompleted += new EventHandler<GetManifestCompletedEventArgs>(ClickOnce_GetManifestCompleted);
            this.ClickOnce.GetManifestAsync();
        }

        void ClickOnce_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
        {
            if (e.Error != null) {
                this.Context.LogMessage(e.Error.ToString());
                this.Error = e.Error;
                this.ResetEvent.Set();
                return;

            } else if (e.Cancelled) {
                this.Error = new Exception("Asynchronous operation has been canceled");
                this.ResetEvent.Set();
                return;
            }

            try {
                // Passing true lets the check also grant the application trust; a failure here
                // falls to the catch and is signaled like an asynchronous error.
                this.ClickOnce.AssertApplicationRequirements(true);
                this.ClickOnce.DownloadApplicationCompleted += new EventHandler<DownloadApplicationCompletedEventArgs>(ClickOnce_DownloadApplicationCompleted);
                this.ClickOnce.DownloadApplicationAsync();

            } catch (Exception ex) {
                this.Error = ex;
                this.Context.LogMessage(ex.ToString());
                this.ResetEvent.Set();
            }
        }

        void ClickOnce_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e)
        {
            if (e.Error != null) {
                this.Error = e.Error;
                this.Context.LogMessage(e.Error.ToString());
            }
            // The event is set on every outcome, so Install never waits past this handler.
            this.ResetEvent.Set();
        }


        private void ShowErrorMessage() {
            var message = this.Error.ToString();
            string[] paths = { 
                                 @"http://vendor-site.example/sites/all/Public",
                                 @"http://vendor-site.example/sites/all/",
                                 @"http://vendor-site.example/",
                                 @"vendor-site.example"
                             };

            // The fragments are removed longest first, so the shorter entries don't leave pieces
            // of the longer ones in the message.
            foreach (var item in paths) {
                message = message.Replace(item, "");
            }
            MessageBox.Show("Installtion Error\r\nDetails:\r\n\r\n" + message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
                this.ClickOnce?.Dispose();
                this.ResetEvent.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
