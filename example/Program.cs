/*
 * Reads /name=value or -name=value arguments into an InstallContext and runs a ClickOnceInstaller
 * with it, calling Uninstall when a u parameter is present and Install otherwise.
 */
using System.Collections;
using System.Configuration.Install;

namespace EnvironmentUICustomInstaller
{
    // A setup host: /name=value arguments become the Context's parameters, as installutil's do.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var context = new InstallContext();
            foreach (var arg in args) {
                // The split keeps at most two parts, so /deploymentManifest=a=b gives the value
                // a=b, and a bare /u gives an empty value.
                var pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            using (var installer = new ClickOnceInstaller { Context = context }) {
                if (context.Parameters.ContainsKey("u")) {
                    installer.Uninstall(null);
                } else {
                    installer.Install(new Hashtable());
                }
            }
        }
    }
}
