// Stands in for the Sofort XML API, and the payer's payment page, on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SofortApi
{
    public class Program
    {
        private static readonly Dictionary<string, XElement> Transactions = new Dictionary<string, XElement>();

        public static void Main(string[] args)
        {
            string prefix = args[0];
            string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[1]}:{args[2]}"));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Sofort API stand-in on {prefix}api/xml");
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                string local = request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
                string answer = "";
                try
                {
                    if (local == "api/xml" && request.Headers["Authorization"] != auth)
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"Sofort\"");
                    }
                    else if (local == "api/xml")
                    {
                        answer = Api(XDocument.Load(request.InputStream).Root, prefix).ToString();
                    }
                    else if (local.StartsWith("pay/") && Transactions.TryGetValue(local.Substring(4), out XElement transaction))
                    {
                        // Opening the payment URL settles the transaction at once, as loss with
                        // abort=1 and otherwise as received, then posts the notification and
                        // redirects; the real Sofort payment page first has the payer sign in to
                        // their bank.
                        bool abort = request.QueryString["abort"] == "1";
                        transaction.SetElementValue("status", abort ? "loss" : "received");
                        transaction.SetElementValue("time", Now());
                        var notification = new XElement("status_notification", transaction.Element("transaction"), transaction.Element("time"));
                        new HttpClient().PostAsync(transaction.Descendants("notification_url").First().Value,
                            new StringContent(notification.ToString())).Result.EnsureSuccessStatusCode();
                        response.Redirect(transaction.Element(abort ? "abort_url" : "success_url").Value);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    answer = ex.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        private static XElement Api(XElement root, string prefix)
        {
            if (root.Name == "transaction_request")
            {
                return new XElement("transactions", root.Elements("transaction")
                    .Where(id => Transactions.ContainsKey(id.Value))
                    .Select(id => new XElement("transaction_details", new[] { "transaction", "time", "status", "amount", "currency_code", "reasons" }
                        .Select(name => Transactions[id.Value].Element(name)))));
            }
            if ((decimal)root.Element("amount") <= 0)
            {
                return new XElement("errors", new XElement("error", new XElement("code", "8010"), new XElement("message", "Amount not above zero")));
            }
            string transaction = Guid.NewGuid().ToString("N");
            root.Add(new XElement("transaction", transaction), new XElement("status", "pending"), new XElement("time", Now()));
            Transactions[transaction] = root;
            return new XElement("new_transaction", new XElement("transaction", transaction), new XElement("payment_url", $"{prefix}pay/{transaction}"));
        }

        private static string Now()
        {
            return XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
        }
    }
}
