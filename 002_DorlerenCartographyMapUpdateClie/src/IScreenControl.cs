/*
 * Contract for a screen: forward-step state, button text, change notification.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
    public interface IScreenControl
    {
        event NavigationDelegate NavigationStateChanged;

        bool CanMoveForward { get; }

        string ForwardButtonText { get; }

        void NextClicked();
    }
}
