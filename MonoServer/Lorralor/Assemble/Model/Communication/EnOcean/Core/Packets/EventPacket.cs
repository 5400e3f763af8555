/*
 * Converts an event packet's payload to and from an event code plus optional trailing bytes.
 * ParseData maps the first data byte to EventCodes and copies the rest into EventData. FillData
 * rebuilds the data array from those two fields, and optional data is written empty and ignored
 * when read.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using System;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	public class EventPacket : ESP3BasicPacket
	{
		public enum EventCodes : byte
		{
			SA_RECLAIM_NOT_SUCCESSFUL = 1,
			SA_CONFIRM_LEARN = 2,
			SA_LEARN_ACK = 3,
			CO_READY = 4,
			CO_EVENT_SECUREDEVICES = 5,
			CO_DUTYCYCLE_LIMIT = 6,
			CO_TRANSMIT_FAILED = 7,
			Other = 255
		}

		public EventPacket.EventCodes EventCode;
		protected internal byte[] EventData;

		public EventPacket ( ESP3RawPacket rawPacket )
			: base ( rawPacket )
		{
		}

		protected internal override void ParseData ( )
		{
			// At least one data byte must be present; a byte not defined in the enum, such as 0 or
			// 9, becomes Other.
			if ( Enum.IsDefined ( typeof ( EventPacket.EventCodes ), this.Payload.Data[0]) )
				this.EventCode = ( EventPacket.EventCodes ) this.Payload.Data[0];
			else
				this.EventCode = EventPacket.EventCodes.Other;
			// With only the code byte, EventData is left untouched, so FillData then writes just
			// the code.
			if ( this.Payload.Data.Length <= 1 )
				return;
			this.EventData = ArrayExt.CopyFromByteArray ( this.Payload.Data, 1, this.Payload.Data.Length - 1 );
		}

		protected internal override void FillData ( )
		{
			ByteArray byteArray = new ByteArray ( 1 + ( this.EventData == null ? 0 : this.EventData.Length ) );
			// Other is written as 255, so an unknown code read as 9 goes back out as 255.
			byteArray.AddByte ( ( byte ) this.EventCode );
			if ( this.EventData != null )
				byteArray.AddBytes ( this.EventData );
			this.Payload.Data = byteArray.Array;
		}

		public virtual bool EventCodeSupported
		{
			get
			{
				// Only SA_RECLAIM_NOT_SUCCESSFUL counts as supported here, though derived classes
				// may override this.
				return this.EventCode == EventPacket.EventCodes.SA_RECLAIM_NOT_SUCCESSFUL;
			}
		}

		protected internal override void FillOptionalData ( )
		{
			this.Payload.OptionalData = new byte[ 0 ];
		}

		protected internal override void ParseOptionalData ( )
		{
		}
	}
}
