/*
 * Icons for message dialogs; firmware errors use Warning.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
    public enum MessageImage
    {
        None = 0,
        Question = 1,
        Warning = 2,
        Lifetime = 3,
    }
}
