/*
 * Checks pieces that need no simulator, so the class does not derive from SimulatorTest and sets
 * up no ConnectionManager. The license singleton refuses in the test environment. The signature
 * verifier refuses freshly made self-signed certificates. The trace log records an exception's
 * message only while logging is enabled.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NemesisCore;
using Xunit;

namespace NemesisCore.Tests
{
    public class LicenseAndTraceTests
    {
        [Fact]
        public void LicenceRefusesHere()
        {
            // Merely reading Instance throws, with a SYSTEM code.
            var error = Assert.Throws<NemesisException>(() => NemesisLicense.Instance);
            Assert.Equal(NemesisExceptionCode_t.NEMESIS_ERR_SYSTEM, error.getExceptionCode());
        }

        [Fact]
        public void SignatureVerifierRefusesOtherAndUnsignedCertificates()
        {
            // An empty temporary file serves as the path given to validateCert; the finally block
            // deletes it even when an assertion fails.
            string file = Path.GetTempFileName();
            try
            {
                // Each subject gets its own new 2048-bit key and a self-signed certificate valid
                // for one day, and both must be refused.
                foreach (string subject in new[] { "CN=Torlalor Test", "CN=Other" })
                {
                    using RSA key = RSA.Create(2048);
                    var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
                    Assert.False(new SignatureVerifier().validateCert(cert, file));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TraceLogReceivesExceptionsWhileEnabled()
        {
            // The log is read from the directory of the assembly that defines NemesisException.
            string log = Path.Combine(Path.GetDirectoryName(typeof(NemesisException).Assembly.Location), "Nemesis.log");
            // Fresh GUIDs keep lines from earlier runs, still in the same log file, from
            // satisfying or breaking the assertions.
            string logged = Guid.NewGuid().ToString(), notLogged = Guid.NewGuid().ToString();

            Assert.True(NemesisPCLTraceMessage.EnableDebugTraceLog());
            // Constructing the exception alone writes the trace line in the form "Error at FILE:
            // Test.cpp LINE: 12 : " followed by the message.
            new NemesisException(logged, NemesisExceptionCode_t.NEMESIS_ERR_UNKNOWN, NemesisErrorType_t.NEMESIS_ERR_GENERAL, "Test.cpp", 12);
            NemesisPCLTraceMessage.DisableDebugTraceLog();
            new NemesisException(notLogged, NemesisExceptionCode_t.NEMESIS_ERR_UNKNOWN, NemesisErrorType_t.NEMESIS_ERR_GENERAL, "Test.cpp", 13);

            string text = File.ReadAllText(log);
            Assert.Contains("Error at FILE: Test.cpp LINE: 12 : " + logged, text);
            Assert.DoesNotContain(notLogged, text);
        }
    }
}
