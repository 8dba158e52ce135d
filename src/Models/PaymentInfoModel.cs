/*
 * Collects what the payment info view needs: order mode, payment flow, the Mollie methods and the
 * selected one, profile, test mode, locale and warnings. Methods and Warnings start as empty
 * lists, and the form field names are read from MollieDefaults rather than stored.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Payments.MolliePayment.Domain;

namespace MelveVo.Plugin.Payments.MolliePayment.Models
{
    public record PaymentInfoModel : Nop.Web.Framework.Models.BaseNopModel
    {
        #region Ctor

        public PaymentInfoModel()
        {
            Warnings = new List<string>();
            Methods = new List<MollieMethodModel>();
        }

        #endregion

        #region Properties

        public CreateOrderMode CreateOrderMode { get; set; }

        public PaymentFlow PaymentFlow { get; set; }

        public string RedirectionTip { get; set; }

        public string StartPaymentUrl { get; set; }

        public bool ExternalCheckoutPlugin { get; set; }

        public string ClientLogUrl { get; set; }

        public IList<MollieMethodModel> Methods { get; set; }

        public string SelectedMethod { get; set; }

        public string ProfileId { get; set; }

        public bool TestMode { get; set; }

        public string Locale { get; set; }

        public bool UseMollieComponents { get; set; }

        public string MethodFieldName => MollieDefaults.MethodFieldName;
        public string IssuerFieldName => MollieDefaults.IssuerFieldName;
        public string CardTokenFieldName => MollieDefaults.CardTokenFieldName;

        /// <summary>
        /// True only when the flow is DirectCheckout and at least one method exists, so with no
        /// methods it is false even for that flow.
        /// </summary>
        public bool IsDirect => PaymentFlow == PaymentFlow.DirectCheckout && Methods.Count > 0;

        public IList<string> Warnings { get; set; }

        #endregion
    }
}
