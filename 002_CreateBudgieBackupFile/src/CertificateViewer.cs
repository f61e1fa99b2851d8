using System.Security.Cryptography.X509Certificates;

namespace CreateBudgieBackupFile
{
    /// <summary>Shows the signing certificate of an executable in the system's certificate window.</summary>
    internal static class CertificateViewer
    {
        /// <summary>False when the file carries no certificate or the window could not be shown.</summary>
        public static bool ShowCertificate(string path, IntPtr owner)
        {
            try
            {
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                X509Certificate2UI.DisplayCertificate(cert, owner);
                return true;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("CertificateViewer: no certificate shown for " + path + ": " + ex.Message, VerboseLog.LogLevel.High);
                return false;
            }
        }
    }
}
