/*
 * Declares a two-member enum, In and Out, with no logic of its own.
 */
namespace BusinessIntelligenceTransfer
{
    public enum BIInAndOut
    {
        In,
        Out
    }
}
