/*
 * Chooses authorize-only or authorize with capture. Authorize is implicitly 0 and
 * AuthorizeAndCapture is 2.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Domain
{
    public enum TransactMode
    {
        Authorize,
        AuthorizeAndCapture=2
    }
}
