/*
 * Sets up, once for the Service collection, everything the tests run against. A test CA key makes
 * eight certificates that vary in validity dates, signature algorithm, private key, serial and CRL
 * link. certmgr adds them to the current user's My store. A background HttpListener serves the
 * CA's CRL, which lists one serial as revoked. Startup then runs the service on a free loopback
 * prefix. Test parallelization is turned off for the whole assembly, because the tests share this
 * store, the console and static settings. Dispose stops the service and the CRL listener and
 * deletes the files.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TaldaZo.SelfHost.Startup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaZo.Tests
{
    /// <summary>
    /// Binds ServiceFixture to every class marked [Collection("Service")], so those classes share
    /// one fixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Certificates made once for the run and put into the current user's store (the run's own HOME),
    /// their CA's CRL served on loopback, and the service started on a loopback prefix.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The CRL entry uses this fixed time, and the revocation test compares it after
        /// formatting.
        /// </summary>
        public static readonly DateTime RevokedOn = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        /// <summary>
        /// iDToSign "data" selects the DLHDon element by its Id, and the empty DSCKS element is
        /// where the tests insert the returned signature.
        /// </summary>
        public const string Invoice = "<HDon><DLHDon Id=\"data\"><SHDon>1</SHDon><TgTien>1000</TgTien></DLHDon><DSCKS></DSCKS></HDon>";

        /// <summary>
        /// Each URL takes its own free port. Nothing ever listens on UnreachableCrlUrl's port.
        /// </summary>
        public readonly string CrlUrl = $"http://localhost:{FreePort()}/ca.crl";
        public readonly string UnreachableCrlUrl = $"http://localhost:{FreePort()}/unreachable.crl";
        public readonly string Prefix = $"http://localhost:{FreePort()}/";
        public readonly X509Certificate2 Main, Sha1, NoKey, Future, Expired, NoCrl, Revoked, Unreachable;

        /// <summary>
        /// A fresh temporary folder holds the pfx and cer files passed to certmgr.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// This one key signs every certificate and the CRL, so all the certificates share the
        /// issuer named in caName.
        /// </summary>
        readonly AsymmetricCipherKeyPair caKey = NewKey();
        readonly X509Name caName = new X509Name("CN=Test CA");
        readonly HttpListener crlListener = new HttpListener();
        readonly Startup startup = new Startup();

        public ServiceFixture()
        {
            Directory.CreateDirectory(folder);
            var now = DateTime.UtcNow;
            // Serials run from 0x0A1B2C3D01 to 08. Main is valid from one day back to one year
            // ahead.
            Main = Add("main", 0x0A1B2C3D01, "SHA256WITHRSA", now.AddDays(-1), now.AddYears(1), CrlUrl, true);
            Sha1 = Add("sha1", 0x0A1B2C3D02, "SHA1WITHRSA", now.AddDays(-1), now.AddYears(1), CrlUrl, true);
            NoKey = Add("nokey", 0x0A1B2C3D03, "SHA256WITHRSA", now.AddDays(-1), now.AddYears(1), CrlUrl, false);
            // Future starts in 10 days, and Expired ended 10 days ago, so both fall outside their
            // validity period now.
            Future = Add("future", 0x0A1B2C3D04, "SHA256WITHRSA", now.AddDays(10), now.AddYears(1), CrlUrl, true);
            Expired = Add("expired", 0x0A1B2C3D05, "SHA256WITHRSA", now.AddYears(-1), now.AddDays(-10), CrlUrl, true);
            NoCrl = Add("nocrl", 0x0A1B2C3D06, "SHA256WITHRSA", now.AddDays(-1), now.AddYears(1), null, true);
            // Revoked's serial 0x0A1B2C3D07 is the one entered in the CRL below.
            Revoked = Add("revoked", 0x0A1B2C3D07, "SHA256WITHRSA", now.AddDays(-1), now.AddYears(1), CrlUrl, true);
            Unreachable = Add("unreachable", 0x0A1B2C3D08, "SHA256WITHRSA", now.AddDays(-1), now.AddYears(1), UnreachableCrlUrl, true);

            // The CRL is current from one day back to seven days ahead, so it is valid while the
            // tests run.
            var crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(caName);
            crl.SetThisUpdate(now.AddDays(-1));
            crl.SetNextUpdate(now.AddDays(7));
            crl.AddCrlEntry(BigInteger.ValueOf(0x0A1B2C3D07), RevokedOn, CrlReason.KeyCompromise);
            var crlData = crl.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private)).GetEncoded();
            crlListener.Prefixes.Add(CrlUrl.Substring(0, CrlUrl.LastIndexOf('/') + 1));
            crlListener.Start();
            // A background thread does not keep the test process alive. Closing the listener makes
            // GetContext throw, and that exception is swallowed, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var response = crlListener.GetContext().Response;
                        response.OutputStream.Write(crlData, 0, crlData.Length);
                        response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            // The service starts last, after the certificates are in the store and the CRL is
            // being served.
            startup.Run(Prefix);
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port. The listener is stopped at
        /// once so the caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static JToken Post(string url, NameValueCollection form = null)
        {
            using (var client = new WebClient())
            {
                // UploadValues sends the form URL-encoded, and the reply is read as UTF-8 JSON. A
                // null form posts an empty body.
                return JToken.Parse(Encoding.UTF8.GetString(client.UploadValues(url, form ?? new NameValueCollection())));
            }
        }

        /// <summary>
        /// The fields alternate name and value, so ("certSerial", "X", "iDToSign", "data") gives
        /// two form entries. An odd count throws on fields[i + 1].
        /// </summary>
        public JToken Post(string path, params string[] fields)
        {
            var form = new NameValueCollection();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(fields[i], fields[i + 1]);
            }
            return Post(Prefix + path, form);
        }

        /// <summary>Calls an action that opens the certificate picker, answering it through standard input.</summary>
        public JToken Pick(string path, string answer)
        {
            // The newline ends the picker's ReadLine. The picker's listing goes to a null writer.
            // Both console settings are process-wide and are not restored.
            Console.SetIn(new StringReader(answer + "\n"));
            Console.SetOut(TextWriter.Null);
            return Post(Prefix + path);
        }

        static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            while (true)
            {
                // certmgr loses the private key when one of its numbers is shorter in DER than the
                // modulus (D) or half of it (the rest), so such keys are drawn again.
                var key = generator.GenerateKeyPair();
                var numbers = (RsaPrivateCrtKeyParameters)key.Private;
                // A 1024-bit modulus is 128 bytes and half of it is 64 bytes, which are the
                // lengths the check compares against.
                if (numbers.Exponent.ToByteArray().Length >= 128 && new[] { numbers.DP, numbers.DQ, numbers.QInv }.All(p => p.ToByteArray().Length >= 64))
                {
                    return key;
                }
            }
        }

        /// <summary>
        /// Makes one CA-signed certificate and writes it as a pfx with its key, or as a cer without
        /// one, then adds that file to the store with certmgr. The object returned is built from
        /// the DER alone, so it carries no private key.
        /// </summary>
        X509Certificate2 Add(string name, long serial, string algorithm, DateTime from, DateTime to, string crlUrl, bool withKey)
        {
            var key = NewKey();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(serial));
            generator.SetIssuerDN(caName);
            generator.SetSubjectDN(new X509Name("CN=" + name));
            generator.SetNotBefore(from);
            generator.SetNotAfter(to);
            generator.SetPublicKey(key.Public);
            // A null URL leaves out the CRL distribution point extension, which is how NoCrl is
            // built.
            if (crlUrl != null)
            {
                var uri = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crlUrl));
                generator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(uri), null, null) }));
            }
            // The algorithm string sets the CA's signature, for example SHA1WITHRSA for Sha1.
            var certificate = generator.Generate(new Asn1SignatureFactory(algorithm, caKey.Private));

            var file = Path.Combine(folder, name + (withKey ? ".pfx" : ".cer"));
            if (withKey)
            {
                // The pfx password "test" matches the -p test given to certmgr.
                var pkcs12 = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
                pkcs12.SetKeyEntry(name, new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(certificate) });
                using (var stream = File.Create(file))
                {
                    pkcs12.Save(stream, "test".ToCharArray(), new SecureRandom());
                }
            }
            else
            {
                File.WriteAllBytes(file, certificate.GetEncoded());
            }
            // Standard input is closed at once, so any read from it reaches end of input. Both
            // output streams are collected for the assertion message.
            var certmgr = Process.Start(new ProcessStartInfo("certmgr", (withKey ? "-add -c -p test My " : "-add -c My ") + file) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            certmgr.StandardInput.Close();
            var output = certmgr.StandardOutput.ReadToEnd() + certmgr.StandardError.ReadToEnd();
            certmgr.WaitForExit();
            // A non-zero exit fails the fixture and shows certmgr's output.
            Assert.True(certmgr.ExitCode == 0, output);
            return new X509Certificate2(certificate.GetEncoded());
        }

        public void Dispose()
        {
            // Stops the service, then closes the listener, which ends the CRL thread, and finally
            // deletes the temporary files.
            startup.Stop();
            crlListener.Close();
            Directory.Delete(folder, true);
        }
    }
}
