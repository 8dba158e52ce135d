/*
 * Defines an exception type whose three constructors pass straight to the matching Exception
 * constructors, adding no state.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public class NoFoundOrderException : Exception
    {
        public NoFoundOrderException()
        {
        }

        public NoFoundOrderException(string message)
            : base(message)
        { }

        public NoFoundOrderException(string message, Exception err)
            : base(message, err)
        { }
    }
}
