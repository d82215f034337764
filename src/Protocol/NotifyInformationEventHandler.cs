/*
 * Declares the event handler type that carries NotifyInformationEventArgs with an object sender.
 */
namespace CaoProv.EchonetLite.Protocol
{
    delegate void NotifyInformationEventHandler(object sender, NotifyInformationEventArgs e);
}
