/*
 * String values naming automatic or manual capture of a payment.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MollieCaptureMode
    {
        public const string Automatic = "automatic";
        public const string Manual = "manual";
    }
}
