using System;
using Lorralor.Assemble.Model.Ports.Oblerio;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    public class DaliDevice
    {
        public DaliDevice()
        {
            Line = 0;
            // Address and Name get no explicit start value, so they stay 0 and null until a caller
            // sets them.
            Type = DaliPortType.Actor;
        }
        #region Getter/Setter
        private uint line;
        public uint Line
        {
            get { return line; }
            set { line = value; }
        }

        private uint address;
        public uint Address
        {
            get { return address; }
            set { address = value; }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private DaliPortType type;
        public DaliPortType Type
        {
            get { return type; }
            set { type = value; }
        }
        #endregion
    }
}
