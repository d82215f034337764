// Stand-in for the CAO engine's CAOPROV type library: only the controller's event source
// interface, which CaoManagedProvController names in its ComSourceInterfaces attribute.
using System.Runtime.InteropServices;

namespace CAOPROVLib
{
    /// <summary>
    /// Events a controller raises to the CAO engine.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ICaoProvControllerEvents
    {
        void OnMessage(object message);
    }
}
