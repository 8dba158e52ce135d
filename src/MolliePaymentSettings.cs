using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.MolliePayment.Domain;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    public class MolliePaymentSettings : ISettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether to use sandbox
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets an API Key
        /// </summary>
        public string ApiKey { get; set; }
        /// <summary>
        /// Gets or sets an Profile Id
        /// </summary>
        public string ProfileId { get; set; }
        /// <summary>
        /// Gets or sets an Transaction mode
        /// </summary>
        public TransactMode TransactMode { get; set; }
        /// <summary>
        /// Gets or sets an default Payment Flow
        /// </summary>
        public PaymentFlow PaymentFlow { get; set; }
        /// <summary>
        /// Gets or sets an Additional Payment methods 
        /// </summary>
        public string EnabledMethods { get; set; }
        /// <summary>
        /// Gets or sets an OrderCreate 
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }
        /// <summary>
        /// Gets or sets an SkipPaymentInfo 
        /// </summary>
        public bool SkipPaymentInfo { get; set; }
        /// <summary>
        /// Gets or sets an SupportMultiCurrency 
        /// </summary>
        public bool SupportMultiCurrency { get; set; }
        /// <summary>
        /// Gets or sets an SendOrderLines 
        /// </summary>
        public bool SendOrderLines { get; set; }
        /// <summary>
        /// Gets or sets create order description format
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets payment redirection tip
        /// </summary>
        public string RedirectionTip { get; set; }
        /// <summary>
        /// Gets or sets an Additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }
        /// <summary>
        /// Gets or sets an Additional fee is percentage
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }
        /// <summary>
        /// Gets or sets an show debug Info
        /// </summary>
        public bool showDebugInfo { get; set; }
        /// <summary>
        /// Gets or sets an serial number
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
