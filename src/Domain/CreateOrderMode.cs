/*
 * Chooses when the shop order is created. BeforePayment is implicitly 0 and AfterPayment is 2.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Domain
{
    public enum CreateOrderMode
    {
        BeforePayment,
        AfterPayment=2,
    }
}
