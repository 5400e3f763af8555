namespace Velvodor.OCPP16.CLIENT
{
    /// <summary>
    /// Sealed with a private constructor, so GetInstance is the only way to obtain an instance.
    /// </summary>
    public sealed class OCPP_ManagerICLIENT : OCPP_Manager
    {
        /// <summary>
        /// Set once and never reset, so the delegates passed by later callers are never used.
        /// </summary>
        private static OCPP_ManagerICLIENT _instance = null;

        private OCPP_ManagerICLIENT(CreateNewChargePointDelegate createNewChargePointDelegate, CreateNewListenerDelegate createNewListenerDelegate) :
            base(createNewChargePointDelegate, createNewListenerDelegate)
        {
        }

        /// <summary>
        /// One manager of charge point clients per app domain; the first caller's factories are kept.
        /// </summary>
        public static OCPP_ManagerICLIENT GetInstance(CreateNewChargePointDelegate createNewChargePointDelegate, CreateNewListenerDelegate createNewListenerDelegate)
        {
            if (_instance == null)
            {
                LogOCPP.Debug("create new Client Manager Instance per app domain");
                _instance = new OCPP_ManagerICLIENT(createNewChargePointDelegate, createNewListenerDelegate);
            }
            return _instance;
        }
    }
}
