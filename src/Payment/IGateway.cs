/*
 * Declares the contract a payment provider implements: StartPayment begins a payment,
 * HandleCallback answers the provider's HTTP callback, and the action assigned to OnTransaction
 * receives transaction updates.
 */
using System;

using ACL.Net;

namespace GarreMex.Payment
{
    public enum PaymentMethod
    {
        Onlineueberweisung,
    }

    public interface IGateway
    {
        bool Active { get; }
        PaymentMethod[] PaymentMethods { get; }
        string Name { get; }
        string ProviderCode { get; }
        Action<TransactionInfo> OnTransaction { set; }
        TransactionResult StartPayment(StartPaymentRequest request);
        HttpResponse HandleCallback(HttpRequest request);
    }
}
