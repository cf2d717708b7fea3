/*
 * Internal delegate taking a sender object and a DataReceivedEvent argument.
 */
namespace HttpCommander
{
    internal delegate void DataReceivedEventHandler(object sender, DataReceivedEvent e);
}
