using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class ServiceTests
    {
        /// <summary>Signs in at the stand-in and returns a client for the service.</summary>
        internal static AiClient SignedIn(string email)
        {
            TestService.Start();
            // Every test account uses this password.
            var (ok, message) = AuthenticationService.AuthenticateAsync(email, "secret").Result;
            Assert.True(ok, message);
            return new AiClient(TestService.BaseUrl);
        }

        /// <summary>The outbox folder of the support mail whose message is <paramref name="message"/>.</summary>
        internal static string MailFolder(string message)
        {
            // Single needs each mail's message to be unique, hence the Guid in each message.
            return Directory.GetDirectories(TestService.Outbox)
                .Single(d => (string)JObject.Parse(File.ReadAllText(Path.Combine(d, "mail.json")))["message"] == message);
        }

        [Fact]
        public void ChatReplyArrivesInPiecesEndingWithTheWholeMessage()
        {
            var ai = SignedIn("chat@services.example");
            try
            {
                var pieces = new List<string>();
                var first = ai.SendToFoundationalModelStreamAsync("How wide is the corridor on level two?", "auto", pieces.Add).Result;
                Assert.True(first.Success);
                // More than one piece shows the reply was streamed, and the last piece is the full
                // text.
                Assert.True(pieces.Count > 1);
                Assert.Equal(first.Message, pieces.Last());
            }
            finally
            {
                // The reply's credit headers fill the cache; other tests expect none.
                CreditsService.Clear();
            }
        }

        [Fact]
        public void PaymentAndSessionErrorsCarryWhatCallersLookFor()
        {
            var ai = SignedIn("errors@services.example");
            TestService.Post("/__test/fail", "{\"path\":\"/api/v1/room-names\",\"status\":402,\"code\":\"INSUFFICIENT_CREDITS\",\"message\":\"Not enough credits\"}");
            // Wait wraps the failure in an AggregateException, and the inner exception is what
            // callers inspect.
            var unpaid = Assert.Throws<AggregateException>(() => ai.CreateRoomNamesAsync(new RoomNamesRequestDto()).Wait()).InnerException;
            Assert.True(FeatureAccessService.IsInsufficientCreditsError(unpaid));
            // Payment and expired-session errors must not be mistaken for being offline.
            Assert.False(CommandHandler.IsOfflineLikeException(unpaid));
            Assert.StartsWith("You're out of credits", AiClient.FormatUserChatError(unpaid.Message));

            TestService.Post("/__test/fail", "{\"path\":\"/api/v1/center-line-plan\",\"status\":401,\"code\":\"AUTH_EXPIRED\",\"message\":\"Token expired\"}");
            var expired = Assert.Throws<AggregateException>(() => ai.CreateCenterLinePlanAsync(new CenterLinePlanRequestDto()).Wait()).InnerException;
            Assert.Equal("Center-line API failed [AUTH_EXPIRED]: Token expired (401)", expired.Message);
            Assert.False(CommandHandler.IsOfflineLikeException(expired));
            Assert.StartsWith("Your session has expired", AiClient.FormatUserChatError(expired.Message));
        }

        [Fact]
        public void SupportMailDeliversItsAttachmentAndRefusesAnOversizeOne()
        {
            TestService.Start();
            var client = new SupportEmailClient(new AiClient(TestService.BaseUrl));
            var png = Path.Combine(TestService.Root, "screen.png");
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            File.WriteAllBytes(png, bytes);
            var message = "The palette stays blank " + Guid.NewGuid().ToString("N");
            var sent = client.SendAsync("ann@services.example", "Ann", message, new[] { png }, false, null, CancellationToken.None).Result;
            Assert.True(sent.Success, sent.Error);
            var folder = MailFolder(message);
            Assert.Single(JObject.Parse(File.ReadAllText(Path.Combine(folder, "mail.json")))["attachments"]);
            // The attachment must arrive byte for byte.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "screen.png")));

            var big = Path.Combine(TestService.Root, "big.png");
            // SetLength makes a 21 MiB file without writing its contents.
            using (var fs = File.Create(big)) fs.SetLength(21L * 1024 * 1024);
            var refused = client.SendAsync("ann@services.example", "Ann", "Too big", new[] { big }, false, null, CancellationToken.None).Result;
            Assert.False(refused.Success);
            Assert.StartsWith("File too large: big.png", refused.Error);
        }

        [Fact]
        public void CancellingDuringTheRetryWaitIsPassedOnToTheCaller()
        {
            TestService.Start();
            // Saved so that it can be restored for other tests.
            var url = Environment.GetEnvironmentVariable("LANRETIA_SUPPORT_EMAIL_URL");
            SupportEmailClient client;
            try
            {
                // Nothing listens there, so the first attempt fails and the client waits to retry.
                Environment.SetEnvironmentVariable("LANRETIA_SUPPORT_EMAIL_URL", "http://127.0.0.1:" + TestService.FreePort() + "/support/email");
                // The variable is restored before SendAsync, so the client must take the URL when
                // it is constructed.
                client = new SupportEmailClient(new AiClient(TestService.BaseUrl));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANRETIA_SUPPORT_EMAIL_URL", url);
            }
            // 500 ms is meant to expire while the client waits between attempts.
            using (var cts = new CancellationTokenSource(500))
            {
                // ThrowsAny also accepts TaskCanceledException. GetResult throws the exception
                // itself rather than an AggregateException.
                Assert.ThrowsAny<OperationCanceledException>(() => client.SendAsync("ann@services.example", "Ann", "Help", null, false, null, cts.Token).GetAwaiter().GetResult());
            }
        }
    }
}
