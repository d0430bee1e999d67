/*
 * Runs security blocks through Run.Host. One test parses a bundle of trusted certificates out of
 * the printed output. Another verifies device identity against an identity store built from
 * freshly made certificates under DEVICE_STORE_ROOT. The last two read back exception records,
 * placed in the DataAccess service, through GET_EXCEPTION_INFOS.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Makes a self-signed P-256 CA valid for a day on each side of now. CreateSelfSigned keeps
        /// the private key on the certificate, which lets it sign the identity certificate below.
        /// </summary>
        private static X509Certificate2 Ca(string name)
        {
            var request = new CertificateRequest("CN=" + name, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        [Fact]
        public void Ta4PlcNext2ndGen_GivesDoneAndTheWholeBundle()
        {
            // The printed PEM spans several lines, so the lines are joined with \r\n before
            // cutting from after TRUSTED_CERTS = ' (17 characters) to the next quote. The expected
            // length 5714 counts those separators.
            string[] lines = Run.Host("--cycles", "5", "SEC_TA4PLCNEXT_2ND_GEN", "EXECUTE=TRUE");
            string all = string.Join("\r\n", lines);
            int start = all.IndexOf("TRUSTED_CERTS = '") + 17;
            string pem = all.Substring(start, all.IndexOf('\'', start) - start);
            var certs = new X509Certificate2Collection();
            certs.ImportFromPem(pem);
            Assert.Equal(("TRUE", 5714, 3), (Run.Last(lines, "DONE"), pem.Length, certs.Count));
        }

        [Fact]
        public void VerifyDeviceIdentity_GivesTheSubjectForItsIssuer_TheVerificationErrorForOthers_And0x201ForNoName()
        {
            string root = Path.Combine(Path.GetTempPath(), "sec-stores-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "DeviceId"));
            X509Certificate2 ca = Ca("Test Root"), other = Ca("Other Root");
            var name = new X500DistinguishedNameBuilder();
            name.AddOrganizationName("Evlarel");
            name.AddCommonName("controller-1000");
            name.Add("2.5.4.5", "SN00042");
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            X509Certificate2 id = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256)
                .Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(root, "DeviceId", "id.pem"), id.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
            Environment.SetEnvironmentVariable("DEVICE_STORE_ROOT", root);
            try
            {
                // Each call trusts one CA, given as PEM. A wrong CA gives an error with an empty
                // SUBJECT, and an empty or unknown identity name gives
                // ArgumentExceptionUnknownIdentity.
                string[] Verify(X509Certificate2 trusted, string identity) => Run.Host("--cycles", "300", "SEC_VERIFY_DEVICE_IDENTITY", "EXECUTE=TRUE",
                    "TRUSTED_CERTS=" + trusted.ExportCertificatePem(), "IDENTITY_NAME=" + identity);
                string[] lines = Verify(ca, "DeviceId");
                Assert.Equal(("TRUE", "'O=Evlarel, CN=controller-1000, SERIALNUMBER=SN00042'", "'controller-1000'", "'SN00042'"),
                    (Run.Last(lines, "DONE"), Run.Last(lines, "SUBJECT"), Run.Last(lines, "SUBJECT_CN"), Run.Last(lines, "SUBJECT_SN")));
                lines = Verify(other, "DeviceId");
                Assert.Equal(("TRUE", "VerificationFailureMissingCertificate", "''"), (Run.Last(lines, "ERROR"), Run.Last(lines, "ERROR_ID"), Run.Last(lines, "SUBJECT")));
                Assert.Equal("ArgumentExceptionUnknownIdentity", Run.Last(Verify(ca, ""), "ERROR_ID"));
                Assert.Equal("ArgumentExceptionUnknownIdentity", Run.Last(Verify(ca, "NoSuchId"), "ERROR_ID"));
            }
            finally
            {
                // The environment variable is cleared and the folder deleted even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("DEVICE_STORE_ROOT", null);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void GetExceptionInfos_GivesTheRecordOfABlockThatThrew_AndCountsIt()
        {
            // 0x80004003 prints in decimal as 2147500035. The expected prefix ends at the second
            // element's brace, and EXCEPTION_COUNT may read 1 or 2.
            DeviceStub.Device.Service<DeviceStub.DataAccess>().Record(1, "System.NullReferenceException", 0x80004003, "Main", "ALM_ALARM", "no alarm");
            string[] lines = Run.Host("--cycles", "3", "GET_EXCEPTION_INFOS", "EXCEPTION_INFO_ARRAY=ESM_EXCEPTION_INFO[2]");
            Assert.StartsWith("[{TYPE_ID=EXCEPTION, SUB_TYPE='System.NullReferenceException', SUB_TYPE_ID=2147500035, TASK_NAME='Main', PROGRAM_NAME='ALM_ALARM', INFORMATION='no alarm'}, {",
                Run.Last(lines, "EXCEPTION_INFO_ARRAY"));
            Assert.Equal(("FALSE", "NoError"), (Run.Last(lines, "ERROR"), Run.Last(lines, "ERROR_ID")));
            Assert.InRange(int.Parse(Run.Last(lines, "EXCEPTION_COUNT")), 1, 2);
        }

        [Fact]
        public void GetExceptionInfos_RejectsAnArrayOfAnotherTypeOrOfMoreThan16()
        {
            // A wrong element type, 17 elements, and a single non-array struct each give the same
            // error.
            foreach (string array in new[] { "DINT[2]", "ESM_EXCEPTION_INFO[17]", "ESM_EXCEPTION_INFO" })
            {
                string[] lines = Run.Host("--cycles", "3", "GET_EXCEPTION_INFOS", "EXCEPTION_INFO_ARRAY=" + array);
                Assert.Equal(("TRUE", "InvalidArgument_ExceptionInfoArray"), (Run.Last(lines, "ERROR"), Run.Last(lines, "ERROR_ID")));
            }
        }
    }
}
