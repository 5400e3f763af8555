namespace MonoServer.Model.PHOENIX.PLCnext
{
    /// <summary>
    /// Callback that receives the requested runtime state change.
    /// </summary>
    public delegate void FPtr(PlcOperation value);

    /// <summary>
    /// Types for changing state of PlcnextRuntime
    /// </summary>
    public enum PlcOperation
    {
        /// <summary>
        /// 不使用
        /// </summary>
        PlcOperation_None = 0,
        /// <summary>
        /// 初始化
        /// </summary>
        PlcOperation_Load = 1,
        /// <summary>
        /// 設置
        /// </summary>
        PlcOperation_Setup = 2,
        /// <summary>
        /// コールドスタート
        /// </summary>
        PlcOperation_StartCold = 3,
        /// <summary>
        /// 適応
        /// </summary>
        PlcOperation_StartWarm = 4,
        /// <summary>
        /// ホットスタート
        /// </summary>
        PlcOperation_StartHot = 5,
        /// <summary>
        /// 停止
        /// </summary>
        PlcOperation_Stop = 6,
        /// <summary>
        /// リセット
        /// </summary>
        PlcOperation_Reset = 7,
        /// <summary>
        /// 解放
        /// </summary>
        PlcOperation_Unload = 8,

        // The names the runtime module uses for the same operations.
        None = PlcOperation_None,
        Load = PlcOperation_Load,
        Halt = PlcOperation_Setup,
        Start = PlcOperation_StartCold,
        Restart = PlcOperation_StartWarm,
        Continue = PlcOperation_StartHot,
        Stop = PlcOperation_Stop,
        Reset = PlcOperation_Reset,
        Unload = PlcOperation_Unload
    }

    /// <summary>
    /// Types of start Modes
    /// </summary>
    public enum TPlcStartKind
    {
        /// <summary>
        /// 冷的启动，所有的参数将被初始化
        /// </summary>
        PlcStartKind_Cold = 1, //PAPI_SETUP_START_KIND_COLD = 1

        /// <summary>
        /// 温暖的开始，之前保存在数据保留区的参数是有效的
        /// </summary>
        PlcStartKind_Warm = 2, //PAPI_SETUP_START_KIND_WARM = 2

        /// <summary>
        /// 热启动，保留在RAM中的参数有效
        /// </summary>
        PlcStartKind_Hot = 3, //PAPI_SETUP_START_KIND_HOT = 3

        /// <summary>
        /// 从软件复位恢复时，从Warm开始
        /// 
        /// 当控制器开始从软件复位恢复时，控制器将启动。但是，在较早的控制器版本中，仅支持纯PLC项目。该模式不是通过PAPI传达的，而是由实时内核进一步处理
        /// 当前基于FIltime_daq的项目将不会被启动
        /// </summary>
        PlcStartKind_RestoreWarm = 4,

        /// <summary>
        /// Start of the program after it has been loaded: a cold start.
        /// </summary>
        RuntimeStart = PlcStartKind_Cold,
    }

    /// <summary>
    /// 与PLC运行相关的状态
    /// </summary>
    public enum TPlcState
    {
        /// <summary>
        /// The low values are states read through PlcState_StateMask; the higher values are flag
        /// bits that can be set alongside a state.
        /// </summary>
        PlcState_None = 0,
        PlcState_Ready = 1,
        PlcState_Stop = 2,
        PlcState_Running = 3,
        PlcState_Halt = 4,
        PlcState_Warning = 64,
        PlcState_Error = 128,
        PlcState_SuspendedBySwitch = 256,
        PlcState_FatalError = 512,
        PlcState_Blocked = 1024,
        PlcState_DcgNotPossible = 0x40000000,
        /// <summary>
        /// unchecked is required because 0x80000000 does not fit in a signed int and wraps to
        /// int.MinValue.
        /// </summary>
        PlcState_DcgRealTimeViolation = unchecked((int)0x80000000),

        /// <summary>
        /// Masking with 0x3F keeps only the base state bits 0 to 5, which cover the values from
        /// None to Halt.
        /// </summary>
        PlcState_StateMask = 0x0000003F,
        /// <summary>
        /// 16 * 4096 = 0x10000, a single flag bit placed above the other state flags.
        /// </summary>
        PlcState_Changing = 16 * 4096,

        // The names the runtime module uses for the device states and the masks.
        Undefined = PlcState_None,
        Ready = PlcState_Ready,
        Stopped = PlcState_Stop,
        Running = PlcState_Running,
        Faulty = PlcState_Halt,
        DeviceStateMask = PlcState_StateMask,
        StateFlagsMask = ~PlcState_StateMask
    }
}
