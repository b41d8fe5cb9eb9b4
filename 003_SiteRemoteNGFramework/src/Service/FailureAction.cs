/*
 * Holds one recovery step for a service failure, pairing the RecoverAction to take with a delay in
 * milliseconds before it.
 */
namespace SiteRemoteNG.Framework.Service
{
    /// <summary>Provides service crash instructions.</summary>
    public class FailureAction
    {
        #region fields

        #endregion

        #region c-tors

        /// <summary>
        /// Gives RecoverAction.None with DelayMs left at 0.
        /// </summary>
        public FailureAction()
        {
            Type = RecoverAction.None;
        }

        public FailureAction(RecoverAction actionType, int actionDelayMs)
        {
            Type = actionType;
            // The delay is stored as given, with no range check, so zero or negative values pass
            // through unchanged.
            DelayMs = actionDelayMs;
        }

        #endregion
        #region public methods

        #endregion

        #region events

        #endregion

        #region public properties

        public RecoverAction Type { get; set; }

        public int DelayMs { get; set; }

        #endregion
    }
}
