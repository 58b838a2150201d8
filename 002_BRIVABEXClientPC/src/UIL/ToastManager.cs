/*
 * Shows toasts through a single ToastContainerViewModel, fed by a blocking queue and by direct
 * calls. PushToast enqueues only while running; Start sets the flag, launches a background loop
 * that waits up to a minute per item and adds each event to the container, and starts file toasts.
 * When a wait ends empty after a CanCloseToastContainerMessage, the loop hides the container.
 * Custom toasts and the offline toast skip the queue and show the container directly.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.ViewModels;
using Common;
using Common.Events.Messages;
using Localization.Cultures;
using Serilog;

namespace BRIVABEX.ClientPC.UIL
{
  public class ToastManager : IToastManager,
                              IHandle<CanCloseToastContainerMessage>,
                              IHandle<FileInfoToastToggleMessage>,
                              IHandle<ShowOfflineToastMessage>
  {
    private readonly IEventAggregator _eventAggregator;
    private readonly ClientPcConfigurationManager _configurationManager;
    private readonly ToastContainerViewModel _toastContainer;
    private bool _running;
    private bool _canCloseToastContainer;

    public ToastManager(ToastContainerViewModel toastContainer, IEventAggregator eventAggregator, ClientPcConfigurationManager configurationManager,
      ToastEventHandler toastEventHandler)
    {
      // Gives the handler a reference to this manager before subscribing to messages.
      toastEventHandler.ToastManager = this;
      _eventAggregator = eventAggregator;
      _configurationManager = configurationManager;
      _eventAggregator.Subscribe(this);
      _toastContainer = toastContainer;

      ToastEventQueue = new BlockingCollection<ToastEvent>();
    }

    public BlockingCollection<ToastEvent> ToastEventQueue { get; set; }

    public void PushToast(ToastEvent toastEvent)
    {
      // Events pushed before Start or after Stop are dropped, not kept for later.
      if (_running)
      {
        ToastEventQueue.Add(toastEvent);
      }
    }

    public void SpaceManager_MessageShowEvent(string type, string message)
    {
      ToastEvent toastEvent = new ToastEvent
      {
        ToastEventType = ToastEventType.Notification,
        MessageId = "WarningHeader",
        Data1 = Resources.l_Share + " " + message,
        Data2 = Resources.l_Restart_client_required,
        Data3 = Resources.l_Restart_client_required_2,
        Timer = 30
      };
      PushToast(toastEvent);
    }

    public void Start()
    {
      _running = true;

      // Calling Start again while running launches a second consumer on the same queue.
      Task.Run(() => ProcessQueue());

      _toastContainer.StartProcessingFileToasts();
    }

    public void Stop()
    {
      _toastContainer.StopProcessingFileToasts();
      // The loop only sees the cleared flag after its current wait ends, up to 60 seconds later.
      _running = false;
    }

    public void PushCustomToast(UpdateToastEvent updateToastEvent)
    {
      ShowToastContainer();

      _toastContainer.Show(updateToastEvent);
    }

    public void PushCustomToast(FileProgressToastEvent progressToastEvent)
    {
      if (_configurationManager.Configuration.DisableFileToast)
        return;

      ShowToastContainer();

      _toastContainer.Show(progressToastEvent);
    }

    private void ProcessQueue()
    {
      while (_running)
      {
        ToastEvent toastEvent;
        // On timeout toastEvent is left null, which the switch below treats as an empty turn.
        ToastEventQueue.TryTake(out toastEvent, 60 * 1000);

        // check if we have toastevent
        switch (toastEvent)
        {
          // ShowToastContainer resets this flag, so each hide needs a fresh
          // CanCloseToastContainerMessage after the last shown toast.
          case null when _canCloseToastContainer:
            CloseToastContainer();
            continue;
          case null:
            continue; // empty item from the toast queue
        }

        ShowToastContainer();
        try
        {
          // A timer of 0 counts as unset and becomes 5.
          if (toastEvent.Timer == 0) toastEvent.Timer = 5;

          ProcessToastEvent(toastEvent);
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Exception processing toast queue.");
        }        
      }
    }

    private void ProcessToastEvent(ToastEvent toastEvent)
    {
      Debug.WriteLine($"------------- Processing toast event (MessageId: {toastEvent.MessageId}; Data1: {toastEvent.Data1}); Type: {toastEvent.ToastEventType.ToString()} ---------");
      _toastContainer.Add(toastEvent);
    }

    private void ShowToastContainer()
    {
      _canCloseToastContainer = false;
      // Already visible means no second toggle message is published.
      if (_toastContainer.IsVisible)
        return;

      _eventAggregator.PublishOnUIThread(new ToggleToastContainerMessage(true));
      _toastContainer.IsVisible = true;
    }

    private void CloseToastContainer()
    {
      if (!_toastContainer.IsVisible)
        return;

      _eventAggregator.PublishOnUIThread(new ToggleToastContainerMessage(false));
      _toastContainer.IsVisible = false;
    }

    public void Handle(CanCloseToastContainerMessage message)
    {
      _canCloseToastContainer = true;
    }

    public void Handle(FileInfoToastToggleMessage message)
    {
      if (!message.IsOn)
        _toastContainer.Clear();
    }

    public void Handle(ShowOfflineToastMessage message)
    {
      ShowToastContainer();
      _toastContainer.ShowOfflineToast();
    }
  }
}
