/*
 * Lets a property be confirmed by update ID and drop its callback.
 */
namespace Normal.Realtime
{
    public interface IConfirmedProperty
    {
        void Confirm(uint updateID);
        void UnsubscribeCallback();
    }
}
