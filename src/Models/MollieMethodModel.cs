/*
 * View model for one Mollie payment method with its description, image, card-component flag and a
 * list of issuers that starts empty.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.MolliePayment.Models
{
    public record MollieMethodModel : Nop.Web.Framework.Models.BaseNopModel
    {
        #region Ctor

        public MollieMethodModel()
        {
            Issuers = new List<MollieIssuerModel>();
        }

        #endregion

        #region Properties

        public string Id { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        public bool ShowCardComponents { get; set; }

        /// <summary>
        /// There is no setter, so this follows the list: true once Issuers holds at least one
        /// entry.
        /// </summary>
        public bool ShowIssuers => Issuers.Count > 0;

        public IList<MollieIssuerModel> Issuers { get; set; }

        #endregion
    }
}
