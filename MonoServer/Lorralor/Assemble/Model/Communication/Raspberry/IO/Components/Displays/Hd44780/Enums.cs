using System;

namespace Lorralor.Assemble.Model.Communication.Raspberry.IO.Components.Displays.Hd44780
{
    #region Enumerations

	/// <summary>
	/// Zero-valued members name a cleared bit, so HasFlag on them is always true. Test for them by
	/// the absence of the set bit.
	/// </summary>
	[Flags]
    internal enum CursorShiftFlags : int
    {
        /// <summary>
        /// Cursor move and character unchanged, or display move
        /// </summary>
        None = 0x00,
        /// <summary>
        /// CmdValues to use for cursor movement
        /// </summary>
        CursorMove = 0x00,
        /// <summary>
        /// Move the cursor left
        /// </summary>
        MoveLeft = 0x00,
        /// <summary>
        /// Move the cursor right
        /// </summary>
        MoveRight = 0x04,
        /// <summary>
        /// Moves the entire displays to the right or left; does not change the DD RAM contents
        /// </summary>
        DisplayMove = 0x08,
    }

	/// <summary>
	/// SetDisplayFlags | DisplayOn | CursorOn gives 0x0E. Leaving out DisplayOn turns the display
	/// off.
	/// </summary>
	[Flags]
    internal enum DisplayFlags : int
    {
        /// <summary>
        /// Display off, cursor off and display blink off
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Display cursor blinking off
        /// </summary>
        BlinkOff = 0x00,
        /// <summary>
        /// Display cursor off
        /// </summary>
        CursorOff = 0x00,
        /// <summary>
        /// Turn the entire displays off
        /// </summary>
        DisplayOff = 0x00,
        /// <summary>
        /// Blinking of cursor position character on
        /// </summary>
        BlinkOn = 0x01,
        /// <summary>
        /// Display the cursor
        /// </summary>
        CursorOn = 0x02,
        /// <summary>
        /// Turn the entire displays on
        /// </summary>
        DisplayOn = 0x04,
    }

	[Flags]
    internal enum EntryModeFlags  : int
    {
        None = 0x00,
        /// <summary>
        /// Cursor moves and shifts the displays to the right when writing
        /// </summary>
        EntryRight = 0x00,
        /// <summary>
        /// No entire displays shift but cursor moves when writing
        /// </summary>
        EntryShiftDecrement = 0x00,
        /// <summary>
        /// Entire displays shift when writing but cursor does not move
        /// </summary>
        EntryShiftIncrement = 0x01,
        /// <summary>
        /// Cursor moves and shifts the entire displays to the left when writing
        /// </summary>
        EntryLeft = 0x02,
    }
    
	/// <summary>
	/// Command.SetFunctions | TwoLines | Data4bits | Matrix5x8 gives 0x28.
	/// </summary>
	[Flags]
    internal enum Functions : int
    {
        None = 0x00,
        Matrix5x8 = 0x00,
        Matrix5x10 = 0x04,
        OneLine = 0x00,
        TwoLines = 0x08,
        Data4bits = 0x00,
        Data8bits = 0x10,
    }

    /// <summary>
    /// Each command is one high bit, and its flags fill the bits below it, so command and flags are
    /// ORed into one byte. SetCGRamAddr takes the address in the low six bits (0-63).
    /// </summary>
    internal enum Command : int
	{
		ClearDisplay    = 0x01,
		ReturnHome      = 0x02,
		SetEntryModeFlags  = 0x04,
		SetDisplayFlags    = 0x08,
		/// <summary>
		/// MoveCursor | DisplayMove | MoveRight gives 0x1C.
		/// </summary>
		MoveCursor      = 0x010,
		SetFunctions    = 0x20,        
        SetCGRamAddr    = 0x40,
    }
    #endregion
}
