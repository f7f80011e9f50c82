/*
 * Connects the payment engine to Sofort's XML API in two flows that share Config.Default for URL,
 * credentials and project ID. StartPayment builds a multipay document, posts it through CallAPI
 * and forwards the buyer to the returned payment URL. A notification posted to HandleCallback
 * yields a transaction ID. A background job then queries that transaction's status, maps it to a
 * TransactionState and hands a TransactionInfo to OnTransaction. Every API request and response is
 * traced in full.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using ACL.Net;

namespace GarreMex.Payment.Sofort
{
    public class Gateway : IGateway
    {
        /// <summary>
        /// Used only when Config.Default.ApiUrl is null.
        /// </summary>
        private const string APIUrl = "https://api.sofort.com/api/xml";

        public override string ToString()
        {
            return Name;
        }

        public bool Active
        {
            get { return Config.Default.Active; }
        }

        public PaymentMethod[] PaymentMethods
        {
            get
            {
                return new[]
                {
                    PaymentMethod.Onlineueberweisung
                };
            }
        }

        public string Name
        {
            get { return "Sofort"; }
        }

        public string ProviderCode
        {
            get { return "sofort"; }
        }

        /// <summary>
        /// Receives each status result from ReadStatusFromProviderForTransaction. It must be
        /// assigned before a callback's background status read runs, since it is invoked without a
        /// null check.
        /// </summary>
        public Action<TransactionInfo> OnTransaction { private get; set; }

        /// <summary>
        /// Throws if the reply's root is not new_transaction. Otherwise it takes the first
        /// transaction and payment_url values and redirects the buyer via request.Forward. It
        /// reports the outcome as delegated, since the final state arrives later through
        /// HandleCallback.
        /// </summary>
        public TransactionResult StartPayment(StartPaymentRequest request)
        {
            XDocument doc = CreateMultipayDoc(request);
            XDocument result = CallAPI(doc);
            if (result.Root == null || result.Root.Name != "new_transaction")
            {
                throw new ApplicationException("Not a new_transaction document");
            }
            string transaction = GetValue(result, "transaction");
            string paymentUrl = GetValue(result, "payment_url");
            Trace.WriteLine($"{GetType().Name} id:{transaction} url:{paymentUrl}");
            request.Forward(paymentUrl);
            return new TransactionDelegated();
        }

        /// <summary>
        /// Takes the first matching descendant anywhere in the document, trimmed; First throws
        /// InvalidOperationException when the element is absent.
        /// </summary>
        private static string GetValue(XDocument doc, string elementName)
        {
            return doc.Descendants(elementName).First().Value.Trim();
        }

        private XDocument CallAPI(XDocument doc)
        {
            // Any failure from building, sending, reading or parsing is traced and rethrown
            // unchanged, so callers see the original exception.
            try
            {
                var request = CreateAuthenticatedRequest();
                SetPayloadForRequest(request, doc);
                string ret = ReadPayloadFromResponse(request);
                return XDocument.Parse(ret);
            }
            catch (Exception exc)
            {
                Trace.WriteLine("SofortApiError: " + exc.Message);
                throw;
            }
        }

        private static HttpWebRequest CreateAuthenticatedRequest()
        {
            // ?? falls back only on null; an empty configured URL is passed to WebRequest.Create
            // as is.
            var request = (HttpWebRequest) WebRequest.Create(Config.Default.ApiUrl ?? APIUrl);
            request.Method = "POST";
            request.Credentials = new NetworkCredential(Config.Default.Kundennummer, Config.Default.ApiKey);
            request.ContentType = "application/xml";
            request.Accept = "application/xml; charset=UTF-8";
            return request;
        }

        private static string ReadPayloadFromResponse(HttpWebRequest request)
        {
            // GetResponse throws WebException for error status codes, so only successful responses
            // reach the trace and the return.
            var response = (HttpWebResponse) request.GetResponse();
            var reader = new StreamReader(response.GetResponseStream());
            string ret = reader.ReadToEnd();
            Trace.WriteLine("SofortApiResponse=" + response.StatusCode + ": " + ret);
            return ret;
        }

        private static void SetPayloadForRequest(HttpWebRequest request, XDocument doc)
        {
            // XDocument.ToString omits the declaration, so it is written first to send the full
            // XML prolog.
            string payload = $"{doc.Declaration}{Environment.NewLine}{doc}";
            Trace.WriteLine("SofortApiRequest="+ payload);
            // UTF8Encoding without arguments emits no byte order mark, matching the utf-8
            // declaration.
            byte[] payload_bytes = new UTF8Encoding().GetBytes(payload);
            Stream stream = request.GetRequestStream();
            stream.Write(payload_bytes, 0, payload_bytes.Length);
            stream.Close();
        }

        public static XDocument CreateMultipayDoc(StartPaymentRequest request)
        {
            var info = request.Info;

            XDocument doc = CreateDocument();

            XElement multipay = new XElement("multipay"); 
            multipay.Add(new XElement("project_id", Config.Default.ProjektId));
            // Invariant culture with two decimals, e.g. 12.5 becomes 12.50 regardless of server
            // locale.
            multipay.Add(new XElement("amount", info.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
            multipay.Add(new XElement("currency_code", "EUR"));

            XElement reasons = new XElement("reasons");
            // IdPayment is the first reason; ReadStatusFromProviderForTransaction reads the first
            // reason back as the transaction ID.
            reasons.Add(new XElement("reason", request.IdPayment));
            reasons.Add(new XElement("reason", "-TRANSACTION-"));
            multipay.Add(reasons);

            // Success and abort both return to the same ReturnUrl.
            string ok_uri = request.ReturnUrl;
            string notok_uri = request.ReturnUrl;
            multipay.Add(new XElement("success_url", ok_uri));
            multipay.Add(new XElement("success_link_redirect", "1"));
            multipay.Add(new XElement("abort_url", notok_uri));

            string notifyURL = request.CallbackUrl;

            XElement notifyUrls = new XElement("notification_urls");
            notifyUrls.Add(new XElement("notification_url", notifyURL));
            multipay.Add(notifyUrls);

            var su = new XElement("su");
            su.Add(new XElement("customer_protection", 0));
            multipay.Add(su);

            doc.Add(multipay);

            return doc;
        }

        private static XDocument CreateDocument()
        {
            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes")
            );
        }

        /// <summary>
        /// The transaction ID is parsed synchronously, so a malformed body throws before any
        /// response. The status query then runs on the thread pool with its errors only traced, and
        /// "ok" is returned without waiting for it.
        /// </summary>
        public HttpResponse HandleCallback(HttpRequest request)
        {
            string body = request.ContentText;
            string sourceIP = request.RealIP ?? request.RemoteIP;
            string transactionID = ParseTransactionFromStatusNotification(body);
            Trace.WriteLine($"sofort incoming from {sourceIP} transactionid {transactionID} : {body}");
            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    ReadStatusFromProviderForTransaction(transactionID);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"error reading status for sofort transaction {transactionID}: {ex}");
                }
            });
            return new HttpResponse("ok");
        }

        public void ReadStatusFromProviderForTransaction(string transactionID)
        {
            // No ID means no status query and no OnTransaction call.
            if (string.IsNullOrEmpty(transactionID))
            {
                return;
            }
            XDocument doc = CreateTransactionDoc(transactionID);
            XDocument result = CallAPI(doc);
            string status = GetValue(result, "status");
            string reason = GetValue(result, "reason");
            var transaction = new TransactionInfo()
            {
                ID = reason,
                TransactionID = transactionID,
                ProviderCode = ProviderCode,
            };
            // untraceable and received count as successful and also carry time, amount and
            // currency; pending stays pending; any other status value is treated as failed.
            switch (status)
            {
                case "untraceable":
                case "received":
                    transaction.State = TransactionState.Successful;
                    // Local mode converts the provider's timestamp into the server's local time.
                    transaction.Timestamp = XmlConvert.ToDateTime(GetValue(result, "time"), XmlDateTimeSerializationMode.Local);
                    transaction.Amount = Tools.GetAmountFromString(GetValue(result, "amount"), 1);
                    transaction.Currency = GetValue(result, "currency_code");
                    break;
                case "pending":
                    transaction.State = TransactionState.Pending;
                    break;
                default:
                    transaction.State = TransactionState.Failed;
                    break;
            }
            OnTransaction(transaction);
        }

        private static XDocument CreateTransactionDoc(string transaction)
        {
            XDocument doc = CreateDocument();

            // Queries a single transaction, the ID taken from the notification.
            XElement root = new XElement("transaction_request");
            root.Add(new XAttribute("version", "2"));
            root.Add(new XElement("transaction", transaction));

            doc.Add(root);

            return doc;
        }

        private static string ParseTransactionFromStatusNotification(string content)
        {
            // Throws XmlException on a body that isn't XML; an XML body without a transaction
            // element makes GetValue throw.
            XDocument doc = XDocument.Parse(content);
            return GetValue(doc, "transaction");
        }
    }
}
