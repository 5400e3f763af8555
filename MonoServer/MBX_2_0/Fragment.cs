using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// Segment of a complete message.
    /// </summary>
    class Fragment
    {
        #region private member
        /// <summary>
        /// Collection of bytes. bytes are the real user data of the message.
        /// </summary>
        private List<byte> m_arrBytes;
        /// <summary>
        /// Parent message of this fragment.
        /// </summary>
        private MbxMessage m_ParentMessage;
        #endregion


        #region Constructors

        /// <summary>
        /// Constructor of Fragment
        /// </summary>
        public Fragment()
        {
            // A new fragment belongs to no message until ParentMessage is set.
            m_ParentMessage = null;
            this.m_arrBytes = new List<byte>();
        }
        /// <summary>
        /// Constructor of Fragment
        /// </summary>
        /// <param name="arrBytes">User data</param>
        public Fragment(byte[] arrBytes)
        {
            m_ParentMessage = null;
            this.m_arrBytes = new List<byte>(arrBytes);
        }
        /// <summary>
        /// Constructor of Fragment
        /// </summary>
        /// <param name="otherFragment">fragment to copy</param>
        public Fragment(Fragment otherFragment)
        {
            m_ParentMessage = null;
            this.m_arrBytes = new List<byte>();
            // The copy gets its own byte list but no parent message; the caller must set
            // ParentMessage again.
            foreach (byte m_arrByte in otherFragment.FragmentBytes)
            {
                this.FragmentBytes.Add(m_arrByte);
            }
        }
        /// <summary>
        /// Constructor of Fragment
        /// </summary>
        /// <param name="Bytes">User data</param>
        public Fragment(List<byte> Bytes)
        {
            m_ParentMessage = null;
            // The list is shared, not copied, so later changes by the caller show up in this
            // fragment.
            m_arrBytes = Bytes;
        }
        #endregion

        #region Public Accessors
        /// <summary>
        /// User data of the fragment
        /// </summary>
        internal List<byte> FragmentBytes
        {
            get
            {
                return m_arrBytes;
            }
            set
            {
                m_arrBytes = value;
            }
        }
        /// <summary>
        /// Getter and Setter for the Parent File to this fragment.
        /// </summary>
        public MbxMessage ParentMessage
        {
            set { m_ParentMessage = value; }
            get { return m_ParentMessage; }
        }
        #endregion
    }
}
