/*
 * Chooses direct or hosted checkout. DirectCheckout is implicitly 0 and HostedCheckout is 10.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Domain
{
    public enum PaymentFlow
    {
        DirectCheckout,
        HostedCheckout=10
    }
}
