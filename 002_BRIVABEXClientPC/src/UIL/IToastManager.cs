using Common;

namespace BRIVABEX.ClientPC.UIL
{
    public interface IToastManager
    {
        void Start();
        void Stop();
        void PushToast(ToastEvent toastEvent);
        /// <summary>
        /// Overloads; the argument type selects the toast kind.
        /// </summary>
        void PushCustomToast(UpdateToastEvent updateToastEvent);
        void PushCustomToast(FileProgressToastEvent progressToastEvent);
    }
}
