/*
 * Backs the toast that offers an application update, with a choice of postpone delays and an
 * update action. Picking a delay above zero publishes PostponeUpdateMessage. Update publishes
 * UpdateRequestedMessage, so EventAggregator must be assigned before Update is called. Hovering
 * sets ShouldStayOnScreen, so the toast stays while the pointer is over it.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Interfaces;
using Common;
using Serilog;

namespace BRIVABEX.ClientPC.Models
{
    public class UpdateToastUiInfo : Screen, IToastUiInfo
    {
        private UpdatePostponeOption _selectedPostponeOption;

        public UpdateToastUiInfo()
        {
            PostponeOptions = new BindableCollection<UpdatePostponeOption>
            {
                new UpdatePostponeOption(0),
                new UpdatePostponeOption(1),
                new UpdatePostponeOption(2),
                new UpdatePostponeOption(3),
                new UpdatePostponeOption(12)
            };

            // This runs the setter while EventAggregator is still null, and the 0-hour option
            // publishes nothing anyway, so building the toast sends no postpone.
            SelectedPostponeOption = PostponeOptions[0];

            Image = "/Images/Toasts/Information.png";
        }

        public IEventAggregator EventAggregator { get; set; }

        public BindableCollection<UpdatePostponeOption> PostponeOptions { get; set; }

        public string Footer { get; set; }

        public string Image { get; set; }

        public UpdatePostponeOption SelectedPostponeOption
        {
            get => _selectedPostponeOption;

            set
            {
                // value must not be null, because it is read here before it is stored.
                Log.Information($"Update toast: Postponing update to {value.Hours}");

                _selectedPostponeOption = value;
                NotifyOfPropertyChange(() => SelectedPostponeOption);

                // 0 hours means ask later, so that choice is only recorded.
                if (_selectedPostponeOption.Hours > 0)
                {
                    EventAggregator?.PublishOnUIThread(new PostponeUpdateMessage(_selectedPostponeOption));
                }
            }
        }

        #region IToastUiInfo Implementation

        public string Header { get; set; }

        public string Line1 { get; set; }

        public int Delay { get; set; }

        public bool ShouldStayOnScreen { get; set; }

        public ToastHandleType HandleType { get; set; }

        public void MouseEnter() => ShouldStayOnScreen = true;

        public void MouseLeave() => ShouldStayOnScreen = false;

        public void Update()
        {
            Log.Information("Update toast: Doing update");
            EventAggregator.PublishOnUIThread(new UpdateRequestedMessage());
        }

        #endregion IToastUiInfo Implementation
    }
}
