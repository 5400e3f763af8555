using System;

namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    /// This class stores all important information about a function call. On this way the function returns
    /// can be easly analyzed.
    /// </summary>
    public class ResultInfo
    {
        #region Variablendeklarationen
        private ResultTypes resultType;
        private SystemMessageId messageID;
        private Exception exception;
        private string[] info;
        private ResultInfo subResult;
        private bool sendAsMulti;
        #endregion

        #region Constructors

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        public ResultInfo(Exception exception)
            : this(exception, new string[0], ResultTypes.ERROR, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        public ResultInfo(Exception exception, bool sendAsMulti)
            : this(exception, new string[0], ResultTypes.ERROR, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, string info)
            : this(exception, new string[] { info }, ResultTypes.ERROR, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, string info, bool sendAsMulti)
            : this(exception, new string[] { info }, ResultTypes.ERROR, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, string[] info)
            : this(exception, info, ResultTypes.ERROR, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, string[] info, bool sendAsMulti)
            : this(exception, info, ResultTypes.ERROR, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        /// <param name="resultType">resultType</param>
        public ResultInfo(Exception exception, string info, ResultTypes resultType)
            : this(exception, new string[] { info }, resultType, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        /// <param name="resultType">resultType</param>
        public ResultInfo(Exception exception, string info, ResultTypes resultType, bool sendAsMulti)
            : this(exception, new string[] { info }, resultType, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        /// <param name="resultType">resultType</param>
        public ResultInfo(Exception exception, string[] info, ResultTypes resultType)
            : this(exception, info, resultType, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        /// <param name="resultType">resultType</param>
        public ResultInfo(Exception exception, string[] info, ResultTypes resultType, bool sendAsMulti)
        {
            // The message ID is derived from the type here, so only TRACE gets a specific ID;
            // every other type gets None.
            this.resultType = resultType;
            messageID = GetMessageIDForResultType(resultType);
            this.exception = exception;
            this.sendAsMulti = sendAsMulti;
            SetInfo(info);
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, SystemMessageId messageID, string[] info)
            : this(exception, messageID, info, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="exception">exception argument</param>
        /// <param name="info">information</param>
        public ResultInfo(Exception exception, SystemMessageId messageID, string[] info, bool sendAsMulti)
        {
            // Here the direction is reversed: the severity follows from the message ID through the
            // table below.
            resultType = GetResultTypeForMessageID(messageID);
            this.messageID = messageID;
            this.exception = exception;
            this.sendAsMulti = sendAsMulti;
            SetInfo(info);
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="messageID">messageID</param>
        public ResultInfo(SystemMessageId messageID)
            : this(messageID, (string[])null, false)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="messageID">messageID</param>
        public ResultInfo(SystemMessageId messageID, bool sendAsMulti)
            : this(messageID, (string[])null, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="messageID">messageID</param>
        /// <param name="info">information</param>
        public ResultInfo(SystemMessageId messageID, string[] info)
            : this(messageID, info, false)
        {
        }

        public ResultInfo(SystemMessageId messageID, string info) : this(messageID, new string[] { info })
        {
        }

        public ResultInfo(SystemMessageId messageID, string info, bool sendAsMulti) : this(messageID, new string[] { info }, sendAsMulti)
        {
        }

        /// <summary>
        /// Create a new base class
        /// </summary>
        /// <param name="messageID">messageID</param>
        /// <param name="info">information</param>
        public ResultInfo(SystemMessageId messageID, string[] info, bool sendAsMulti)
        {
            // The exception stays null on this path; only the constructors taking an exception set
            // it.
            resultType = GetResultTypeForMessageID(messageID);
            this.messageID = messageID;
            this.sendAsMulti = sendAsMulti;
            SetInfo(info);
        }
        #endregion

        #region public Properties

        /// <summary>
        /// Resulttype in order to ERROR, WARNING, INFO etc.
        /// </summary>
        public ResultTypes ResultType
        {
            get
            {
                return resultType;
            }
        }

        /// <summary>
        /// Number to an information for this result
        /// </summary>
        public SystemMessageId MessageID
        {
            get
            {
                return messageID;
            }
        }

        /// <summary>
        /// Catched exception
        /// </summary>
        public Exception Exception
        {
            get
            {
                return exception;
            }
        }

        /// <summary>
        /// Read all information to this result
        /// </summary>
        public string[] Info
        {
            get
            {
                return info;
            }
        }

        /// <summary>
        /// Handling layered results
        /// </summary>
        public ResultInfo SubInfo
        {
            get
            {
                return subResult;
            }
        }
        /// <summary>
        /// Gibt an, ob das Ergebnis in mehrere Nachrichten aufgeteilt werden soll.
        /// </summary>
        public bool SendAsMulti
        {
            get
            {
                return sendAsMulti;
            }
        }
        #endregion

        #region InternalMethods

        /// <summary>
        /// Message-Id's in Result-Types wandeln
        /// </summary>
        /// <param name="messageID">message id</param>
        /// <returns>type of level</returns>
        public static ResultTypes GetResultTypeForMessageID(SystemMessageId messageID)
        {
            // This table decides severity, and MustStop depends on it: any ID mapped to ERROR or
            // ALARM stops processing. New IDs not listed fall through to NONE.
            switch (messageID)
            {
                case SystemMessageId.CantConnect:
                    return ResultTypes.ERROR;
                case SystemMessageId.RTCOutOfOrder:
                    return ResultTypes.WARNING;
                case SystemMessageId.DataRepairedByCRC:
                    return ResultTypes.WARNING;
                case SystemMessageId.Changed:
                    return ResultTypes.INFO;
                case SystemMessageId.ComPortByteSkipped:
                    return ResultTypes.WARNING;
                case SystemMessageId.ComPortCommandError:
                    return ResultTypes.ERROR;
                case SystemMessageId.ComPortCommandRetries:
                    return ResultTypes.WARNING;
                case SystemMessageId.ComPortConnected:
                    return ResultTypes.INFO;
                case SystemMessageId.ComPortDisconnected:
                    return ResultTypes.INFO;
                case SystemMessageId.ComPortMissing:
                    return ResultTypes.ERROR;
                case SystemMessageId.ComPortSlow:
                    return ResultTypes.WARNING;
                case SystemMessageId.ComPortTimeout:
                    return ResultTypes.WARNING;
                case SystemMessageId.Connected:
                    return ResultTypes.INFO;
                case SystemMessageId.CurrentPortValue:
                    return ResultTypes.INFO;
                case SystemMessageId.Disconnected:
                    return ResultTypes.INFO;
                case SystemMessageId.ControlSystemNotConnected:
                    return ResultTypes.ALARM;
                case SystemMessageId.ControlSystemConnected:
                    return ResultTypes.INFO;
                case SystemMessageId.DividedZero:
                    return ResultTypes.ERROR;
                case SystemMessageId.AddressOutOfRange:
                    return ResultTypes.ERROR;
                case SystemMessageId.InitializePort:
                    return ResultTypes.TRACE;
                case SystemMessageId.InvalidPortType:
                    return ResultTypes.ERROR;
                case SystemMessageId.LoadDataOfType:
                    return ResultTypes.INFO;
                case SystemMessageId.RecursiveOperation:
                    return ResultTypes.ERROR;
                case SystemMessageId.ResetOutput:
                    return ResultTypes.INFO;
                case SystemMessageId.SaveDataOfType:
                    return ResultTypes.INFO;
                case SystemMessageId.SendDataOfType:
                    return ResultTypes.TRACE;
                case SystemMessageId.SensorNotConnected:
                    return ResultTypes.WARNING;
                case SystemMessageId.Started:
                    return ResultTypes.INFO;
                case SystemMessageId.Stopped:
                    return ResultTypes.INFO;
                case SystemMessageId.Trace:
                    return ResultTypes.TRACE;
                case SystemMessageId.UnInitializePort:
                    return ResultTypes.INFO;
                case SystemMessageId.ValueOutOfRange:
                    return ResultTypes.WARNING;
                case SystemMessageId.InputNotConnected:
                    return ResultTypes.WARNING;
                case SystemMessageId.OutputNotConnected:
                    return ResultTypes.WARNING;
                case SystemMessageId.InitializePortError:
                    return ResultTypes.ERROR;
                case SystemMessageId.LoadDataOfTypeFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.SendDataOfTypeFailed:
                    return ResultTypes.WARNING;
                case SystemMessageId.SaveDataOfTypeFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.LoadConfigPackError:
                    return ResultTypes.ERROR;
                case SystemMessageId.LoadNewSchemaOrConfigFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.CommandQueueCommandError:
                    return ResultTypes.ERROR;
                case SystemMessageId.LogicProcessorStartWorkerError:
                    return ResultTypes.ERROR;
                case SystemMessageId.SchemaStartError:
                    return ResultTypes.ERROR;
                case SystemMessageId.SchemaStopError:
                    return ResultTypes.ERROR;
                case SystemMessageId.PollingError:
                    return ResultTypes.ERROR;
                case SystemMessageId.PortGetValueFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.PortSetValueFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.PortComputeValueFailed:
                    return ResultTypes.ERROR;
                case SystemMessageId.LoadError:
                    return ResultTypes.ERROR;
                case SystemMessageId.OutOfMemory:
                    return ResultTypes.ERROR;
                case SystemMessageId.UnkownError:
                    return ResultTypes.ERROR;
                case SystemMessageId.ObjectInactive:
                    return ResultTypes.WARNING;
                case SystemMessageId.SchemaStopping:
                    return ResultTypes.INFO;
                case SystemMessageId.SchemaRestarting:
                    return ResultTypes.INFO;
                case SystemMessageId.InvalidVersionReceived:
                    return ResultTypes.ERROR;
                case SystemMessageId.NoVersionReceived:
                    return ResultTypes.ERROR;
                case SystemMessageId.ClientCantConnect:
                    return ResultTypes.ERROR;
                case SystemMessageId.ConnectSkipped:
                    return ResultTypes.ERROR;
                case SystemMessageId.ReceiveDataFailed:
                    return ResultTypes.WARNING;
                case SystemMessageId.SchemaStarted:
                    return ResultTypes.INFO;
                case SystemMessageId.None:
                default:
                    return ResultTypes.NONE;
            }
        }

        /// <summary>
        /// Result-Types in normal Message-Id's wandeln
        /// </summary>
        /// <param name="resultType">type of level</param>
        /// <returns>normal Message-ID</returns>
        public static SystemMessageId GetMessageIDForResultType(ResultTypes resultType)
        {
            // INFO falls into default as well, so it also maps to None.
            switch (resultType)
            {
                case ResultTypes.TRACE:
                    return SystemMessageId.Trace;
                case ResultTypes.ERROR:
                case ResultTypes.WARNING:
                case ResultTypes.ALARM:
                case ResultTypes.NONE:
                default:
                    return SystemMessageId.None;
            }
        }

        /// <summary>
        /// Result without any message
        /// </summary>
        public static ResultInfo OK
        {
            get
            {
                return okResult;
            }
        }

        /// <summary>
        /// Result for a skipped connect, a new one each time, as Add changes the result it adds to
        /// </summary>
        public static ResultInfo ConnectSkipped
        {
            get
            {
                return new ResultInfo(SystemMessageId.ConnectSkipped);
            }
        }

        /// <summary>
        /// Shared instances; Add compares against okResult by reference, so a new ResultInfo(None)
        /// is not treated as OK.
        /// </summary>
        private static ResultInfo okResult = new ResultInfo(SystemMessageId.None);
        #endregion


        #region private methods

        /// <summary>
        /// die Informationen in diesem Object speichern, falls Info = null
        /// wird ein leeres Array erstellt.
        /// </summary>
        /// <param name="info"></param>
        private void SetInfo(string[] info)
        {
            // Info is never null after construction; a null argument becomes an empty array. A
            // non-null array is kept, not copied.
            if (info == null)
            {
                this.info = new string[0];
                return;
            }
            this.info = info;
        }

        /// <summary>
        /// Diese Methode fügt ein neues Ergebnis zu diesem hinzu. Die wichtigsten Eigenschaften
        /// des Ergebnisses werden im Basisobjekt weitergegeben.
        /// </summary>
        /// <param name="riCur"></param>
        /// <param name="riSub"></param>
        public static ResultInfo Add(ResultInfo riCur, ResultInfo riSub)
        {
            // Either argument may be the shared OK result; it is never modified here, and the
            // other result is returned instead.
            if (riCur == null) return riSub;
            if (riSub == okResult) return riCur;
            if (riCur == okResult) return riSub;
            // riCur is changed in place and returned, so callers holding it see the merged result.
            riCur.Add(riSub);
            return riCur;
        }

        private void Add(ResultInfo subResult)
        {
            // Severity only rises: the parent takes the sub result's type when its enum value is
            // larger, so the enum order must run from least to most severe.
            if (subResult.ResultType > resultType)
                resultType = subResult.ResultType;
            // Sub results form a chain, not a tree; each new one is appended at the end.
            Add_sub(subResult);
        }

        private void Add_sub(ResultInfo subResult)
        {
            if (this.subResult == null)
            {
                this.subResult = subResult;
                return;
            }
            // Recursive walk to the chain end, so depth grows by one per added result.
            this.subResult.Add_sub(subResult);
        }

        #endregion

        #region public Properties
        /// <summary>
        /// Liefert <b>true</b> wenn keine Stoppbedingung vorliegt, <br></br>
        /// sonst <b>false</b>
        /// </summary>
        public bool CanContinue
        {
            get
            {
                return !MustStop;
            }
        }

        /// <summary>
        /// Liefert <b>false</b> wenn keine Stoppbedingung vorliegt, <br></br>
        /// sonst <b>true</b>. <br> </br>
        /// Die Stoppbedingungen sind <b>ERROR</b> und <b>ALARM</b>.
        /// </summary>
        public bool MustStop
        {
            get
            {
                // WARNING, INFO, TRACE and NONE all allow continuing.
                return resultType == ResultTypes.ERROR || resultType == ResultTypes.ALARM;
            }
        }

        /// <summary>
        /// Liefert <b>true</b>, wenn das Ergebnis nur ein Hinweis ist
        /// </summary>
        public bool IsINFO
        {
            get
            {
                return resultType == ResultTypes.INFO;
            }
        }

        /// <summary>
        /// Liefert <b>true</b>, wenn das Ergebnis eine Warnung ist.<br></br>
        /// </summary>
        public bool IsWARNING
        {
            get
            {
                return resultType == ResultTypes.WARNING;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Die Methode liefert <b>true</b>, wenn das Ergebnis ein Fehler ist<br></br>
        /// </summary>
        /// <returns></returns>
        public bool IsERROR()
        {
            return resultType == ResultTypes.ERROR;
        }

        /// <summary>
        /// Diese Methode liefert <b>true</b> wenn das Ergebnis ein Alarm ist<br></br>
        /// </summary>
        /// <returns></returns>
        public bool IsALARM()
        {
            return resultType == ResultTypes.ALARM;
        }
        #endregion
    }
}
