/*
 * Serves one gateway over a blocking HttpListener for trying it out. TestListen installs the
 * transaction handler, then handles requests one at a time on the calling thread and never
 * returns. Serve picks the action from the path after the listen prefix: "pay" builds a
 * StartPaymentRequest from the query and redirects to the gateway's forward URL, "callback" hands
 * the request to the gateway, and anything else gets a fixed text. An exception from any of them
 * becomes a 500 answer carrying its message.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;

using ACL.Net;

namespace GarreMex.Payment
{
    public static class PaymentEngine
    {
        public static void TestListen(string listen, IGateway gateway, Action<TransactionInfo> onTransaction)
        {
            // When no handler is given, transactions go to the trace output instead.
            gateway.OnTransaction = onTransaction ?? (t => Trace.WriteLine(
                $"transaction {t.ID} {t.TransactionID} {t.State} {t.Amount} {t.Currency} {t.Timestamp:O}"));
            var listener = new HttpListener();
            listener.Prefixes.Add(listen);
            listener.Start();
            Trace.WriteLine($"{gateway} ({gateway.ProviderCode}, {string.Join(",", gateway.PaymentMethods)}) active:{gateway.Active} on {listen}");
            string path = listen.Substring(listen.IndexOf('/', listen.IndexOf("//") + 2));
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(context.Request, context.Response, gateway, path);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"{context.Request.Url}: {ex}");
                    Answer(context.Response, 500, ex.Message);
                }
            }
        }

        private static void Serve(HttpListenerRequest request, HttpListenerResponse response, IGateway gateway, string path)
        {
            string root = request.Url.GetLeftPart(UriPartial.Authority) + path;
            // The path "/pay" under the listen path "/" selects "pay".
            switch (request.Url.AbsolutePath.Substring(path.Length))
            {
                case "pay":
                    if (!gateway.Active)
                    {
                        throw new InvalidOperationException($"{gateway.Name} is not active");
                    }
                    // The amount uses divisor 1, so "12.50" stays 12.50; a missing or malformed
                    // amount throws, and the request is answered with 500.
                    var payment = new StartPaymentRequest()
                    {
                        IdPayment = request.QueryString["id"],
                        Info = new TransactionInfo() { Amount = Tools.GetAmountFromString(request.QueryString["amount"], 1) },
                        ReturnUrl = root + "return",
                        CallbackUrl = root + "callback",
                    };
                    gateway.StartPayment(payment);
                    // StartPayment's result is discarded; the redirect uses whatever ForwardUrl
                    // the request holds afterwards.
                    response.RedirectLocation = payment.ForwardUrl;
                    Answer(response, 302, payment.ForwardUrl);
                    return;
                case "callback":
                    Answer(response, 200, gateway.HandleCallback(new HttpRequest(request)).Text);
                    return;
                default:
                    Answer(response, 200, "Back from the payment.");
                    return;
            }
        }

        private static void Answer(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The status is set before the body is written, because the headers go out with the
            // first bytes.
            response.StatusCode = status;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
