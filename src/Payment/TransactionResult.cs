/*
 * An empty abstract base for the result that StartPayment returns.
 */
namespace GarreMex.Payment
{
    public abstract class TransactionResult
    {
    }
}
