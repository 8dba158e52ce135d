using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.MolliePayment.Infrastructure.Cache
{
    /// <summary>
    /// Model cache event consumer
    /// </summary>
    public class ModelCacheEventConsumer
    {
        #region Constants

        #region Theme

        /// <summary>
        /// Key for theme path caching
        /// </summary>
        /// <remarks>
        /// {0} : URL of theme;
        /// {1} : Content type extension
        /// </remarks>
        public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

        /// <summary>
        /// Key for caching of theme path
        /// </summary>
        public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);

        #endregion

        #endregion
    }
}
