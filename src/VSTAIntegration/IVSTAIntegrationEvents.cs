using System.Runtime.InteropServices;

namespace VstaIntegration
{
    /// <summary>
    /// The events the host receives from VstaApplicationIntegration.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0E1C52-63A4-4C0B-9D43-4C6B1C2E7F10")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IVSTAIntegrationEvents
    {
        [DispId(1)]
        void OnVSTAMessage(string strMessage, int nType);
    }
}
