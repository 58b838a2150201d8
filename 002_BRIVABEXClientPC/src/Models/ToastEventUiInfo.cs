/*
 * Plain data for an informational toast: header, lines, footer, image and display timing. Its only
 * behaviour, ActOnData, asks for the toast's file paths to be opened in Explorer by publishing
 * OpenExplorerMessage on a background thread.
 */
using System.Collections.Generic;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Interfaces;
using Common;

namespace BRIVABEX.ClientPC.Models
{
    public class ToastEventUiInfo : IToastUiInfo
    {
        private readonly IEventAggregator _eventAggregator;

        public ToastEventUiInfo(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        #region IToastUiInfo Implementation

        public string Line2 { get; set; }

        public string Line3 { get; set; }

        public string Footer { get; set; }

        public string Image { get; set; }
        /// <summary>
        /// The paths that ActOnData hands to OpenExplorerMessage.
        /// </summary>
        public List<string> FilePaths { get; set; }

        public string Header { get; set; }

        public string Line1 { get; set; }

        public int Delay { get; set; }

        public bool ShouldStayOnScreen { get; set; }

        public ToastHandleType HandleType { get; set; }

        public void ActOnData()
        {
            _eventAggregator.PublishOnBackgroundThread(new OpenExplorerMessage(FilePaths));
        }

        #endregion IToastUiInfo Implementation
    }
}
