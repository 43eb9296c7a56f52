/*
 * Declares a handler signature that takes the sender and an InstallStartedEventArgs payload.
 */
namespace DSACore
{
    public delegate void InstallStartedEvent(object sender, InstallStartedEventArgs e);
}
