/*
 * Provides one shared manager instance per app domain that does not allow unknown charge point
 * ids.
 */
using Velvodor.OCPP16.Message;
using static Velvodor.OCPP16.INTERN.LogOCPP;

namespace Velvodor.OCPP16.INTERN
{
    public sealed class OCPP_ManagerISERVER : OCPP_Manager
    {
        private static OCPP_ManagerISERVER _instance = null;

        private OCPP_ManagerISERVER(CreateNewChargePointDelegate createNewChargePointDelegate, CreateNewListenerDelegate createNewListenerDelegate) :
            base(createNewChargePointDelegate, createNewListenerDelegate)
        {
            AllowUnknownChargePointIDs = false;
        }

        /// <summary>
        /// The delegates are only used on the first call; later calls return the existing instance
        /// and ignore them.
        /// </summary>
        public static OCPP_ManagerISERVER GetInstance(CreateNewChargePointDelegate createNewChargePointDelegate, CreateNewListenerDelegate createNewListenerDelegate)
        {
            if (_instance == null)
            {
                Debug("create new Connector Manager Instance per app domain");
                _instance = new OCPP_ManagerISERVER(createNewChargePointDelegate, createNewListenerDelegate);
            }
            return _instance;
        }
    }
}
