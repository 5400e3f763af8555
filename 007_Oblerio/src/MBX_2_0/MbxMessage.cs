namespace MBX_2_0
{
    /// <summary>
    /// Callback raised for each fragment together with its direction.
    /// </summary>
    internal delegate void DLGFragment_EVT(MbxEnumerations.enmDirection Direction,Fragment Fragment);
}
