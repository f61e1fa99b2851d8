using System.Security.Cryptography.X509Certificates;

namespace CreateBudgieBackupFile
{
    /// <summary>What the embedded Authenticode signature of an executable says.</summary>
    internal sealed class AuthenticodeInfo
    {
        public string FilePath { get; set; } = "";
        /// <summary>Set when the file could not be read; the other fields are then unset.</summary>
        public string Error { get; set; }
        public bool IsSigned { get; set; }
        public string SignerName { get; set; } = "";
        public bool IsChainValid { get; set; }
        /// <summary>Signed by a certificate whose chain builds to a trusted root.</summary>
        public bool IsAuthentic { get; set; }
        public string DigestAlgorithm { get; set; } = "";
        public DateTime? CertificateValidToUtc { get; set; }
    }

    /// <summary>Reads and checks the signing certificate embedded in an executable.</summary>
    internal static class AuthenticodeVerifier
    {
        public static AuthenticodeInfo Verify(string path, bool extractSignerEmail)
        {
            var info = new AuthenticodeInfo { FilePath = path ?? "" };
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                info.Error = "File not found: " + path;
                return info;
            }
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // No embedded signature: not signed, which is not an error.
                return info;
            }
            catch (Exception ex)
            {
                info.Error = ex.Message;
                return info;
            }
            using (cert)
            using (var chain = new X509Chain())
            {
                info.IsSigned = true;
                info.SignerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                if (extractSignerEmail)
                {
                    string email = cert.GetNameInfo(X509NameType.EmailName, false);
                    if (!string.IsNullOrEmpty(email)) info.SignerName += " <" + email + ">";
                }
                info.DigestAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value;
                info.CertificateValidToUtc = cert.NotAfter.ToUniversalTime();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                try { info.IsChainValid = chain.Build(cert); }
                catch (Exception ex) { VerboseLog.Log("AuthenticodeVerifier: chain of " + path + " could not be built: " + ex.Message, VerboseLog.LogLevel.High); }
                info.IsAuthentic = info.IsChainValid;
            }
            return info;
        }
    }
}
