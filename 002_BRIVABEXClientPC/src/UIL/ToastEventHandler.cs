using Caliburn.Micro;
using Common;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Takes the toasts published on the aggregator (by the core, the update checker and the
    /// managers) to the toast manager, which hands itself over when it is built.
    /// </summary>
    public class ToastEventHandler : IHandle<ToastEvent>, IHandle<UpdateToastEvent>, IHandle<FileProgressToastEvent>
    {
        public IToastManager ToastManager { get; set; }

        public void Handle(ToastEvent message) => ToastManager?.PushToast(message);

        public void Handle(UpdateToastEvent message) => ToastManager?.PushCustomToast(message);

        public void Handle(FileProgressToastEvent message) => ToastManager?.PushCustomToast(message);
    }
}
