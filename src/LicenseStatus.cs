/*
 * Lists the licence states the add-on can be in, each stored as an explicit integer. The member
 * comments describe each state; the numbers are what gets saved and compared.
 */
namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// The explicit values skip 2, so casting the integer 2 to this enum gives an unnamed value
    /// that matches no member.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Plugin is not registered.
        /// </summary>
        Unregistered = 0,

        /// <summary>
        /// Plugin is registered.
        /// </summary>
        Registered = 1,

        /// <summary>
        /// Valid plugin is registered with expired subscription.
        /// </summary>
        Expired = 3,

        /// <summary>
        /// Valid plugin is registered, but has bad proof.
        /// </summary>
        BadProof = 4,

        /// <summary>
        /// Valid plugin is registered with invalid serial number.
        /// </summary>
        BadSerialNumber = 5,

        /// <summary>
        /// Valid plugin is registered in development environment.
        /// </summary>
        Development = 6,

        /// <summary>
        /// Contact to support.
        /// </summary>
        ContactToSupport = 7,

        /// <summary>
        /// Trial has expired.
        /// </summary>
        TrialExpired = 8
    }
}
