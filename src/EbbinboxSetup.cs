/*
 * Sets up a sideloaded install. It reads a certificate embedded in the executable and makes sure
 * the local machine's TrustedPeople store holds it, then downloads an .appinstaller file and hands
 * it to the shell. Writing to that machine store needs elevation, so the program relaunches itself
 * through UAC with the /zertifikat argument; that second instance only imports the certificate and
 * exits. Exit codes tell outcomes apart: 0 success, 1 cancelled or consent refused, 2 web error, 3
 * any other failure, which the elevated caller reads as a failed import.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

static class EbbinboxSetup
{
    const string Titel = "Ebbinbox einrichten";
    const string UpdateUrl = "https://updates.example/ebbinbox/updates/Ebbinbox.appinstaller";
    const string ImportArg = "/zertifikat";

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Loaded before the argument check so the normal run and the elevated helper use the
            // same certificate; if the resource is missing, the null stream throws and the run
            // ends with exit code 3.
            var cert = LoadCertificate();

            // Helper form of our own elevated call: just import the certificate.
            if (args.Length == 1 && args[0] == ImportArg)
            {
                Import(cert);
                return 0;
            }

            var ok = MessageBox.Show(
                "Ebbinbox wird jetzt eingerichtet.\n\n"
                + "Zuerst fragt Windows einmal, ob die Einrichtung Änderungen vornehmen darf. "
                + "Damit vertraut Windows der Ebbinbox-Testversion.\n\n"
                + "Danach öffnet sich der Windows-Installer. Dort auf „Installieren“ klicken.",
                Titel, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            if (ok != DialogResult.OK)
                return 1;

            // Short-circuits: when the thumbprint is already in the store, no UAC prompt appears
            // and the flow goes straight to the download.
            if (!IsTrusted(cert) && !ImportElevated())
            {
                MessageBox.Show("Ohne die Zustimmung kann Windows Ebbinbox nicht installieren. "
                                + "Du kannst die Einrichtung jederzeit neu starten.",
                                Titel, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return 1;
            }

            var datei = Download();
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true });
            return 0;
        }
        catch (WebException)
        {
            MessageBox.Show("Der Update-Server ist gerade nicht erreichbar. Bitte später noch einmal versuchen.",
                            Titel, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 2;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die Einrichtung hat nicht geklappt.\n\n" + ex.Message,
                            Titel, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 3;
        }
    }

    static X509Certificate2 LoadCertificate()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ebbinbox-Test.cer"))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return new X509Certificate2(memory.ToArray());
        }
    }

    static bool IsTrusted(X509Certificate2 cert)
    {
        var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        try
        {
            store.Open(OpenFlags.ReadOnly);
            // Matching is by thumbprint only, and validOnly is false, so an expired or unchained
            // copy still counts as trusted.
            return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
        }
        finally { store.Close(); }
    }

    static void Import(X509Certificate2 cert)
    {
        var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        try
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }
        finally { store.Close(); }
    }

    /// <summary>Runs this very program once more, elevated, which is the UAC prompt.</summary>
    static bool ImportElevated()
    {
        try
        {
            using (var p = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, ImportArg)
            {
                UseShellExecute = true,
                Verb = "runas",
            }))
            {
                p.WaitForExit();
                // The helper instance returns 0 only after Import completes without throwing; its
                // catch blocks turn a failure into 2 or 3, which counts as not imported here.
                return p.ExitCode == 0;
            }
        }
        catch (Win32Exception)
        {
            return false; // the user pressed "No" in the UAC prompt
        }
    }

    static string Download()
    {
        // .NET Framework 4.5 does not speak TLS 1.2 or 1.3 unless asked.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        // The file keeps the .appinstaller extension so the shell start in Main opens it with the
        // handler registered for that extension.
        var ziel = Path.Combine(Path.GetTempPath(), "Ebbinbox.appinstaller");
        using (var client = new WebClient())
            client.DownloadFile(Environment.GetEnvironmentVariable("EBBINBOX_UPDATE_URL") ?? UpdateUrl, ziel);
        return ziel;
    }
}
