/*
 * Plain view model for one Mollie issuer: its identifier, display name and image URL.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Models
{
    public record MollieIssuerModel : Nop.Web.Framework.Models.BaseNopModel
    {
        #region Properties

        public string Id { get; set; }

        public string Name { get; set; }

        public string ImageUrl { get; set; }

        #endregion
    }
}
