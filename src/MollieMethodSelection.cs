namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// The method, issuer and card token the customer chose in the shop.
    /// </summary>
    public class MollieMethodSelection
    {
        public string Method { get; set; }
        public string Issuer { get; set; }
        public string CardToken { get; set; }

        public bool HasMethod => !string.IsNullOrWhiteSpace(Method);
    }
}
