// Stand-in for ClickOnce's System.Deployment.Application, which Mono lacks.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace System.Deployment.Application
{
    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        public GetManifestCompletedEventArgs(Exception error) : base(error, false, null) { }
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DownloadApplicationCompletedEventArgs(Exception error) : base(error, false, null) { }
    }

    public class InPlaceHostingManager : IDisposable
    {
        private readonly Uri deploymentManifest;
        private XDocument manifest;

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        /// <summary>
        /// launchInHostProcess is ignored in this stub, whereas ClickOnce uses it to decide whether
        /// the application runs inside the host process.
        /// </summary>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            this.deploymentManifest = deploymentManifest;
        }

        public void GetManifestAsync()
        {
            Start(() => this.manifest = Read(this.deploymentManifest),
                error => this.GetManifestCompleted?.Invoke(this, new GetManifestCompletedEventArgs(error)));
        }

        /// <summary>
        /// grantApplicationTrust is ignored here, and the only check is that the manifest names an
        /// application manifest codebase; ClickOnce instead checks the trust and platform
        /// requirements, granting trust when the argument is true.
        /// </summary>
        public void AssertApplicationRequirements(bool grantApplicationTrust)
        {
            if (this.manifest == null || !Values(this.manifest, "dependentAssembly", "codebase").Any()) {
                throw new InvalidOperationException("The deployment manifest names no application manifest.");
            }
        }

        public void DownloadApplicationAsync()
        {
            // The files are written under LocalApplicationData/Apps/<deployment manifest file
            // name>, not into the ClickOnce application store that the library installs to.
            Start(() => {
                var address = new Uri(this.deploymentManifest, Values(this.manifest, "dependentAssembly", "codebase").First());
                var application = Read(address);
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Apps", Path.GetFileNameWithoutExtension(this.deploymentManifest.AbsolutePath));
                foreach (var name in Values(application, "dependentAssembly", "codebase").Concat(Values(application, "file", "name"))) {
                    var data = Download(new Uri(address, name));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                    File.WriteAllBytes(Path.Combine(folder, name), data);
                }
            }, error => this.DownloadApplicationCompleted?.Invoke(this, new DownloadApplicationCompletedEventArgs(error)));
        }

        // Holds nothing to release.
        public void Dispose() { }

        private static void Start(Action work, Action<Exception> completed)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                Exception error = null;
                try {
                    work();
                } catch (Exception ex) {
                    error = ex;
                }
                completed(error);
            });
        }

        // ClickOnce writes its paths with backslashes.
        private static IEnumerable<string> Values(XDocument manifest, string element, string attribute)
        {
            return manifest.Descendants().Where(e => e.Name.LocalName == element)
                .Select(e => ((string)e.Attribute(attribute))?.Replace('\\', '/')).Where(value => value != null);
        }

        private static XDocument Read(Uri address)
        {
            return XDocument.Load(new MemoryStream(Download(address)));
        }

        private static byte[] Download(Uri address)
        {
            try {
                using (var client = new WebClient()) {
                    return client.DownloadData(address);
                }
            } catch (Exception ex) {
                throw new WebException("Downloading " + address + " did not succeed.", ex);
            }
        }
    }
}
