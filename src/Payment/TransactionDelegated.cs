/*
 * A TransactionResult subclass that adds no members of its own.
 */
namespace GarreMex.Payment
{
    public class TransactionDelegated : TransactionResult
    {
    }
}
