/*
 * Declares a handler signature that takes the sender and an InstallCompletedEventArgs payload.
 */
namespace DSACore
{
    public delegate void InstallCompletedEvent(object sender, InstallCompletedEventArgs e);
}
