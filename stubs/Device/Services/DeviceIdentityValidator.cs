// Stand-in for the controller firmware's device identity validator: the identity certificate is
// the one in the identity store of that name (a folder under DEVICE_STORE_ROOT, default "stores"
// beside the program, holding a .pfx or a .pem with its key; a key that is not the certificate's, or
// none, gives VerificationFailureKeyMismatch); its chain is built against the trusted PEM
// certificates given, and its subject, common name and serial number are answered.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evlarel.System.Commons.Services.Security;

namespace DeviceStub
{
    public class DeviceIdentityValidator : IDeviceIdentityValidatorService
    {
        public IdentityValidationResult Validate(string pemTrustedCertificates, string identityName)
        {
            X509Certificate2Collection trusted = new X509Certificate2Collection();
            try { trusted.ImportFromPem(pemTrustedCertificates); }
            catch (CryptographicException) { trusted.Clear(); }
            if (trusted.Count == 0)
                return new IdentityValidationResult { Error = IdentityValidationError.ArgumentExceptionTrustedCerts };
            string root = Environment.GetEnvironmentVariable("DEVICE_STORE_ROOT");
            string store = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(AppContext.BaseDirectory, "stores") : root, identityName);
            string file = Directory.Exists(store) ? Directory.GetFiles(store).Where(f => f.EndsWith(".pfx") || f.EndsWith(".pem")).OrderBy(f => f).FirstOrDefault() : null;
            if (file == null)
                return new IdentityValidationResult { Error = IdentityValidationError.ArgumentExceptionUnknownIdentity };
            X509Certificate2 loaded;
            try { loaded = file.EndsWith(".pfx") ? X509CertificateLoader.LoadPkcs12FromFile(file, null) : X509Certificate2.CreateFromPemFile(file); }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException) { loaded = null; }
            using X509Certificate2 identity = loaded;
            if (identity == null || !identity.HasPrivateKey)
                return new IdentityValidationResult { Error = IdentityValidationError.VerificationFailureKeyMismatch };
            using X509Chain chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.AddRange(trusted);
            if (!chain.Build(identity))
                return new IdentityValidationResult { Error = chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.PartialChain || s.Status == X509ChainStatusFlags.UntrustedRoot)
                    ? IdentityValidationError.VerificationFailureMissingCertificate : IdentityValidationError.VerificationFailureCertificateInvalid };
            return new IdentityValidationResult
            {
                Error = IdentityValidationError.None,
                Subject = identity.Subject,
                SubjectCommonName = identity.GetNameInfo(X509NameType.SimpleName, false),
                SubjectSerialNumber = identity.SubjectName.EnumerateRelativeDistinguishedNames().FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.5")?.GetSingleElementValue() ?? ""
            };
        }
    }
}
