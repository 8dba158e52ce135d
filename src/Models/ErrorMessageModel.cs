/*
 * View model for a message page: a list of warnings plus a return link given as a URL and its
 * text.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.MolliePayment.Models
{
    public record ErrorMessageModel : Nop.Web.Framework.Models.BaseNopModel
    {
        #region Ctor

        public ErrorMessageModel()
        {
            // Starting empty lets callers add warnings without a null check.
            Warnings = new List<string>();
        }

        #endregion

        #region Properties

        public IList<string> Warnings { get; set; }
        public string ReturnUrl { get; set; }
        public string ReturnText { get; set; }

        #endregion
    }
}
