using System;
using System.Collections.Generic;

namespace MBX_2_0
{
    class MbxPriorityListBase
    {
        #region private fields
        /// <summary>
        /// List of Priorities. The list is sorted. Priorities will be added at the index of the priority number they are parented to.
        /// </summary>
        protected List<MbxPriorityBase> m_LstPriorities =
                    new List<MbxPriorityBase>();
        #endregion

        protected MbxPriorityListBase() { }

        #region public functions
        /// <summary>
        /// Gets the prio with the highest priority and minimal one outgoing MBX_MESSAGE.
        /// </summary>
        /// <returns>-1 if there is no highest priority. The priority number, otherwise.</returns>
        public int GetHighestNonVoidPriority()
        {
            // Takes the last non-empty priority in list order, so a higher index means a higher
            // priority.
            int ret = -1;
            int curindex = 0;
            foreach (MbxPriorityBase buddy in m_LstPriorities)
            {
                // The cast throws InvalidCastException if a list holds anything but
                // SenderPriority.
                if (((SenderPriority)buddy).GetNumFragments() != 0)
                    if (ret < curindex)
                        ret = curindex;
                curindex++;
            }
            return ret;
        }
        /// <summary>
        /// Gets a priority instance by the priority number.
        /// </summary>
        /// <param name="iPriority">Priority Number/Index</param>
        /// <returns>Priority-Objekt</returns>
        public MbxPriorityBase GetPriorityByPriorityId(int iPriority)
        {
            return m_LstPriorities[iPriority];
        }
        #endregion
    }
}
