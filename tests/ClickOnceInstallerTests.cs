/*
 * xUnit tests that drive ClickOnceInstaller through an InstallContext whose deploymentManifest
 * parameter is set by the Installer helper. One test installs the example deployment and checks
 * that its two files land under LocalApplicationData/Apps/App. A theory passes null, an
 * unreachable URL and broken local manifests. It closes the message box the installer shows and
 * keeps its text, then checks that the text holds the details and not the host name. The last test
 * only requires that Uninstall does not throw.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using EnvironmentUICustomInstaller;
using Xunit;

public class ClickOnceInstallerTests
{
    private static ClickOnceInstaller Installer(string deploymentManifest)
    {
        var context = new InstallContext();
        context.Parameters["deploymentManifest"] = deploymentManifest;
        return new ClickOnceInstaller { Context = context };
    }

    [Fact]
    public void InstallCopiesTheApplication()
    {
        // The stub names the folder after the manifest file, so App.application gives Apps/App. It
        // is deleted first so that files left by an earlier run cannot satisfy the assertions.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps/App");
        if (Directory.Exists(folder)) {
            Directory.Delete(folder, true);
        }
        // The relative path only resolves when the test runs four folders below the repository
        // root.
        Installer("file://" + Path.GetFullPath("../../../../example/App.application")).Install(new Hashtable());
        Assert.Equal("Read me.\n", File.ReadAllText(folder + "/readme.txt"));
        Assert.Equal("Notes.\n", File.ReadAllText(folder + "/notes.txt"));
    }

    [Theory]
    [InlineData(null, "ArgumentNullException")]
    [InlineData("http://vendor-site.example/sites/all/Public/App.application", "Downloading /App.application did not succeed.")]
    [InlineData("<assembly />", "names no application manifest")]
    [InlineData("<assembly><dependentAssembly codebase='App.manifest' /></assembly>", "missing.txt did not succeed.")]
    public void InstallFailureShowsTheErrorAndThrows(string deploymentManifest, string details)
    {
        // Routing web requests through a local port makes the http case fail without contacting
        // the named host.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        var folder = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
        // App.manifest names missing.txt, which is never written, so the last case fails while
        // downloading that file.
        File.WriteAllText(folder + "/App.manifest", "<assembly><file name='missing.txt' /></assembly>");
        if (deploymentManifest?.StartsWith("<") == true) {
            File.WriteAllText(folder + "/Broken.application", deploymentManifest);
            deploymentManifest = "file://" + folder + "/Broken.application";
        }
        string text = null;
        // A Forms timer ticks on the message loop that the modal box runs, so it can close the box
        // that would otherwise block Install. The box's text is read from a private msgbox_text
        // field by reflection.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) => {
            foreach (Form form in Application.OpenForms) {
                text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                form.Close();
            }
        };
        timer.Start();
        Assert.ThrowsAny<Exception>(() => Installer(deploymentManifest).Install(new Hashtable()));
        timer.Stop();
        Assert.StartsWith("Installtion Error\r\nDetails:", text);
        Assert.Contains(details, text);
        // In the URL case the expected details are "Downloading /App.application", so the message
        // carries only the path and never the host.
        Assert.DoesNotContain("vendor-site.example", text);
    }

    [Fact]
    public void UninstallSucceeds()
    {
        // Without a deploymentManifest parameter, Uninstall still has to return normally.
        Installer(null).Uninstall(null);
    }
}
