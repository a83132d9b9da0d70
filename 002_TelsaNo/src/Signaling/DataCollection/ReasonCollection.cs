/*
 * Holds the outcome of one signaling attempt: Success and Fail are bit sets built by OR-ing enum
 * values, and Exception keeps exception text.
 */
namespace BRIVERIA.Galteno.Signaling.DataCollection
{
    class ReasonCollection
    {
        public ReasonCollection()
        {
            Success = 0;
            Fail = 0;
            Exception = string.Empty;
        }

        public byte Success
        {
            get;
            set;
        }

        public byte Fail
        {
            get;
            set;
        }

        public string Exception
        {
            get;
            set;
        }
    }
}
