/*
 * Sequence type strings for one-off, first and recurring payments. They are passed as sequenceType
 * in method lookups.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MollieSequenceType
    {
        public const string OneOff = "oneoff";
        public const string First = "first";
        public const string Recurring = "recurring";
    }
}
