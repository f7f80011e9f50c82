/*
 * Tests the Sofort gateway end to end against the in-process Sofort XML API on loopback. The
 * static fields start that API and a PaymentEngine listener once, with reported transactions
 * queued in Reported, and the constructor points Config.Default at the API before each test.
 * Requests don't follow redirects, so tests read each Location header and follow it themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using Xunit;

namespace GarreMex.Payment.Sofort.Tests
{
    /// <summary>
    /// Tests in one collection run one after another, which matters because each test writes the
    /// static Config.Default.
    /// </summary>
    [Collection("Config.Default")]
    public class SofortTests
    {
        /// <summary>
        /// This is declared first because Start, called by the initializers below, polls with it,
        /// and static fields initialize in textual order.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
        private static readonly string Api = Start(prefix => SofortApi.Program.Main(new[] { prefix, "12345", "secret" }));
        private static readonly BlockingCollection<TransactionInfo> Reported = new BlockingCollection<TransactionInfo>();
        private static readonly string Listen = Start(prefix => PaymentEngine.TestListen(prefix, new Gateway(), Reported.Add));

        public SofortTests()
        {
            Config.Default = new Config() { Kundennummer = "12345", ApiKey = "secret", ProjektId = "678", ApiUrl = $"{Api}api/xml", Active = true };
        }

        [Fact]
        public void ProgramStartsTheGatewayWithItsArguments()
        {
            // With an empty Config, the redirect to the API's pay/ URL has to come from the
            // settings passed as arguments; Main is found by reflection because it isn't public.
            Config.Default = new Config();
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string listen = Start(prefix => main.Invoke(null, new object[]
            {
                new[] { "Kundennummer=12345", "ApiKey=secret", "ProjektId=678", $"ApiUrl={Api}api/xml", $"listen={prefix}" },
            }));
            Assert.StartsWith($"{Api}pay/", Get($"{listen}pay?amount=1&id=A").Headers.Location.ToString());
        }

        [Fact]
        public void SettingsAreCreatedWhenMissingAndReadBack()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Sofort.json");
            Environment.SetEnvironmentVariable("PAYMENT_SOFORT_CONFIG", path);
            // Null makes the next read load again from the PAYMENT_SOFORT_CONFIG path; the first
            // time, the file is missing, so it is created with an inactive default.
            Config.Default = null;
            Assert.False(Config.Default.Active);
            Assert.True(File.Exists(path));
            File.WriteAllText(path, "{\"Kundennummer\":\"1\",\"ProjektId\":\"2\",\"ApiKey\":\"3\",\"Active\":true}");
            Config.Default = null;
            Config config = Config.Default;
            Environment.SetEnvironmentVariable("PAYMENT_SOFORT_CONFIG", null);
            Assert.Equal(("1", "2", "3", true), (config.Kundennummer, config.ProjektId, config.ApiKey, config.Active));
        }

        [Fact]
        public void PaidPaymentIsReportedSuccessfulAndAbortedOneFailed()
        {
            // Under German culture a decimal point is a group separator, so this checks that
            // "12.50" still comes back as 12.50.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            TransactionInfo info = Pay("");
            Assert.Equal((TransactionState.Successful, "B", 12.50m, "EUR"), (info.State, info.ID, info.Amount, info.Currency));
            Assert.Equal(TransactionState.Failed, Pay("?abort=1").State);
        }

        [Fact]
        public void StatusOfUnpaidPaymentIsPending()
        {
            // The Location's last segment is the API's transaction ID; nobody opens that URL, so
            // the payment stays pending.
            string transaction = Get($"{Listen}pay?amount=5&id=C").Headers.Location.Segments.Last();
            TransactionInfo info = null;
            new Gateway() { OnTransaction = reported => info = reported }.ReadStatusFromProviderForTransaction(transaction);
            Assert.Equal((TransactionState.Pending, "C", transaction), (info.State, info.ID, info.TransactionID));
        }

        [Fact]
        public void RefusedPaymentsAnswer500AndReportNothing()
        {
            // Amount 0 makes the API answer with an errors document, which surfaces as a 500
            // carrying the exception message.
            HttpResponseMessage response = Get($"{Listen}pay?amount=0&id=D");
            Assert.Equal((HttpStatusCode.InternalServerError, "Not a new_transaction document"), (response.StatusCode, response.Content.ReadAsStringAsync().Result));
            Config.Default.Active = false;
            Assert.Equal("Sofort is not active", Get($"{Listen}pay?amount=1&id=D").Content.ReadAsStringAsync().Result);
            Assert.False(Reported.TryTake(out _, 500));
        }

        /// <summary>
        /// Starts a payment of 12.50 for ID B, opens the payment URL with the query and expects a
        /// redirect to the listener's return URL, then waits up to ten seconds for the report and
        /// checks that it names the same transaction.
        /// </summary>
        private static TransactionInfo Pay(string query)
        {
            Uri paymentUrl = Get($"{Listen}pay?amount=12.50&id=B").Headers.Location;
            Assert.Equal($"{Listen}return", Get(paymentUrl + query).Headers.Location.ToString());
            Assert.True(Reported.TryTake(out TransactionInfo info, 10000));
            Assert.Equal(paymentUrl.Segments.Last(), info.TransactionID);
            return info;
        }

        private static HttpResponseMessage Get(string url)
        {
            return Client.GetAsync(url).Result;
        }

        /// <summary>
        /// Gets a free loopback port by binding port 0 and releasing it, runs the server on a
        /// background thread, then polls the prefix every 50 ms, up to 200 times (10 seconds),
        /// until any HTTP answer arrives.
        /// </summary>
        private static string Start(Action<string> run)
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            string prefix = $"http://localhost:{((IPEndPoint)socket.LocalEndpoint).Port}/";
            socket.Stop();
            new Thread(() => run(prefix)) { IsBackground = true }.Start();
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    Get(prefix);
                    break;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(50);
                }
            }
            return prefix;
        }
    }
}
