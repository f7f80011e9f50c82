/*
 * Carries a payment's inputs to a gateway, and carries the ForwardUrl set through Forward back to
 * the caller.
 */
namespace GarreMex.Payment
{
    public class StartPaymentRequest
    {
        public string IdPayment;
        public TransactionInfo Info;
        public string ReturnUrl;
        public string CallbackUrl;
        public string ForwardUrl;

        public void Forward(string url)
        {
            ForwardUrl = url;
        }
    }
}
