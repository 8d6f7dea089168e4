/*
 * Calls CertificateController and SignningController directly, inside the test process, to check
 * how they refuse signing requests. The checks cover incomplete requests, serials that don't
 * match, certificates that can't be used, and a batch with one bad item. The certificates and
 * their CRL come from the shared ServiceFixture. Each refusal is checked by a false status, an
 * empty signed list and the exact user message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TaldaZo.Helper;
using TaldaZo.Model.Api;
using TaldaZo.Model.Api.Controllers.Certificate;
using TaldaZo.SelfHost.Controllers;
using Xunit;

namespace TaldaZo.Tests
{
    /// <summary>The request and certificate checks that Sign78, Sign78s and Signning/Sign rest on.</summary>
    [Collection("Service")]
    public class CertificateCheckTests
    {
        /// <summary>
        /// Shared by every test in the Service collection, so the certificates and the CRL server
        /// are created once per run.
        /// </summary>
        readonly ServiceFixture service;

        public CertificateCheckTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Items get the invoice IDs A0, A1 and so on by position, and iDToSign "data" names the Id
        /// attribute of the DLHDon element in ServiceFixture.Invoice.
        /// </summary>
        static APIResult<SignsResponse> Sign78s(string certSerial, params string[] xmls)
        {
            var items = new List<Sign78>();
            foreach (var xml in xmls)
            {
                items.Add(new Sign78 { invoiceID = "A" + items.Count, xMLDataToSign = xml });
            }
            return new CertificateController().Sign78s(new Sign78sRequest { certSerial = certSerial, iDToSign = "data", sign78s = items });
        }

        /// <summary>
        /// Expects data.signed78s to be an empty list rather than null, so a refusal must still
        /// return a data object.
        /// </summary>
        static void AssertRefused(string message, APIResult<SignsResponse> result)
        {
            Assert.False(result.status);
            Assert.Empty(result.data.signed78s);
            Assert.Equal(message, result.userMessege);
        }

        [Fact]
        public void MissingFields_GiveTheFieldsMessage()
        {
            var controller = new CertificateController();
            // Each request leaves out exactly one of certificate serial, sign position and XML,
            // and the message must name the missing one.
            foreach (var (request, message) in new[]
            {
                (new Sign78Request { iDToSign = "data", xMLDataToSign = ServiceFixture.Invoice }, "Không có thông tin chứng thư số"),
                (new Sign78Request { certSerial = service.Main.SerialNumber, xMLDataToSign = ServiceFixture.Invoice }, "Không có thông tin vị trí ký"),
                (new Sign78Request { certSerial = service.Main.SerialNumber, iDToSign = "data" }, "Không có thông tin xml để ký"),
            })
            {
                var result = controller.Sign78(request);
                Assert.False(result.status);
                Assert.Equal(message, result.userMessege);
            }
            // A batch with no items at all is refused with its own message.
            AssertRefused("Không có thông tin dữ liệu để ký", Sign78s(service.Main.SerialNumber));
        }

        [Fact]
        public void Serial_IsMatchedOnLettersAndNumbersInAnyCase()
        {
            AssertRefused("Không thấy chứng thư số trên hệ thống", Sign78s("0BADBAD0", ServiceFixture.Invoice));

            var serial = service.Main.SerialNumber.ToLower();
            // Main's serial 0x0A1B2C3D01 becomes 0a1b2c3d01 and then 0a:1b:2c:3d:01, which must
            // still find the certificate.
            var separated = string.Join(":", Enumerable.Range(0, serial.Length / 2).Select(i => serial.Substring(2 * i, 2)));
            Assert.True(Sign78s(separated, ServiceFixture.Invoice).status);
        }

        [Fact]
        public void UnusableCertificates_AreRefusedWithTheirReason()
        {
            AssertRefused("Chứng thư số không có khóa riêng tư", Sign78s(service.NoKey.SerialNumber, ServiceFixture.Invoice));
            // The expected dates go through the same StringHelper.FormatDate as the controller's
            // message, so the test does not depend on the date format.
            AssertRefused("Chứng thư số có hiệu lực từ ngày " + StringHelper.FormatDate(service.Future.NotBefore), Sign78s(service.Future.SerialNumber, ServiceFixture.Invoice));
            AssertRefused("Chứng thư số hết hiệu lực từ ngày " + StringHelper.FormatDate(service.Expired.NotAfter), Sign78s(service.Expired.SerialNumber, ServiceFixture.Invoice));
            AssertRefused("Không tìm thấy crl trong chứng thư số", Sign78s(service.NoCrl.SerialNumber, ServiceFixture.Invoice));
            // Nothing listens on UnreachableCrlUrl's port, so fetching the CRL fails and the
            // message names that URL.
            AssertRefused("Có lỗi xảy ra khi đọc thông tin crl: " + service.UnreachableCrlUrl, Sign78s(service.Unreachable.SerialNumber, ServiceFixture.Invoice));
        }

        [Fact]
        public void RevokedCertificate_IsRefusedAndTheCAsOtherCertificateSigns()
        {
            var result = Sign78s(service.Revoked.SerialNumber, ServiceFixture.Invoice);
            Assert.False(result.status);
            Assert.Empty(result.data.signed78s);
            // StartsWith is used because the message ends with the client's current time, which
            // differs on every run. The serial is expected in upper case.
            Assert.StartsWith("Chứng thư số " + service.Revoked.SerialNumber.ToUpper() + " đã bị thu hồi vào ngày " + StringHelper.FormatDate(ServiceFixture.RevokedOn)
                + " theo link crl " + service.CrlUrl + ". Thời gian hiện tại của máy khách là ", result.userMessege);

            // Main comes from the same CA and CRL, so revoking one entry must not block the CA's
            // other certificates.
            Assert.True(Sign78s(service.Main.SerialNumber, ServiceFixture.Invoice).status);
        }

        [Fact]
        public void FailedItem_LeavesNoPartialList()
        {
            // The second item "<HDon>" is not well-formed XML, and the first item's signature must
            // not be returned either.
            var result = Sign78s(service.Main.SerialNumber, ServiceFixture.Invoice, "<HDon>");
            Assert.False(result.status);
            Assert.Empty(result.data.signed78s);
        }

        [Fact]
        public void SignHash_WithAnUnknownSerial_GivesNull()
        {
            // The collection initializer adds to the existing SignItems list, so SignData must
            // create that list itself.
            var request = new SignData { CertSerial = "0BADBAD0", SignItems = { new SignItem { HashData = "qZk+NkcGgWq6PiVxeFDCbJzQ2J0=" } } };
            Assert.Null(new SignningController().Sign(request));
        }
    }
}
