/*
 * Declares a handler signature that takes the sender and a DataReceivedEventArgs payload.
 */
namespace DSACore
{
    public delegate void DataReceivedEvent(object sender, DataReceivedEventArgs e);
}
