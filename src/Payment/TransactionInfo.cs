/*
 * Defines the three transaction states and the record a gateway reports through OnTransaction:
 * identifiers, provider, state, time, amount and currency.
 */
using System;

namespace GarreMex.Payment
{
    public enum TransactionState
    {
        Successful,
        Pending,
        Failed,
    }

    public class TransactionInfo
    {
        public string ID;
        public string TransactionID;
        public string ProviderCode;
        public TransactionState State;
        public DateTime Timestamp;
        public decimal Amount;
        public string Currency;
    }
}
