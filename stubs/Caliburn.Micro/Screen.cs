// Stand-in for Caliburn.Micro 3: the screen (a view model with a life cycle and a view), written
// from the callers (view models override OnActivate, OnDeactivate(bool), OnViewLoaded, OnViewReady
// and call GetView() and TryClose). Activation runs OnActivate once until the screen is
// deactivated; deactivating with close forgets the view. The WPF side attaches the view (the last
// one bound) and reports when it is loaded and ready.
using System;
using System.ComponentModel;

namespace Caliburn.Micro
{
    public interface IScreen : INotifyPropertyChanged
    {
        string DisplayName { get; set; }

        bool IsActive { get; }

        void Activate();

        void Deactivate(bool close);
    }

    public class Screen : PropertyChangedBase, IScreen
    {
        private object _view;
        private string _displayName;
        private bool _isActive;
        private bool _isInitialized;
        private Action _onActivated;

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public virtual string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyOfPropertyChange(nameof(DisplayName));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            private set
            {
                _isActive = value;
                NotifyOfPropertyChange(nameof(IsActive));
            }
        }

        void IScreen.Activate()
        {
            if (IsActive) return;

            _isInitialized = true;
            IsActive = true;
            OnActivate();

            var onActivated = _onActivated;
            _onActivated = null;
            onActivated?.Invoke();
        }

        void IScreen.Deactivate(bool close)
        {
            if (!IsActive && !(_isInitialized && close)) return;

            IsActive = false;
            OnDeactivate(close);
            if (close) _view = null;
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate(bool close)
        {
        }

        /// <summary>
        /// The attached view, or null.
        /// </summary>
        public object GetView() => _view;

        /// <summary>
        /// Called once the view is loaded.
        /// </summary>
        protected virtual void OnViewLoaded(object view)
        {
        }

        /// <summary>
        /// Called after the view's first layout pass while the screen is active.
        /// </summary>
        protected virtual void OnViewReady(object view)
        {
        }

        /// <summary>
        /// Closes the screen's window (with the dialog result, if given): every caller's view is a
        /// window.
        /// </summary>
        public void TryClose(bool? dialogResult = null)
        {
            Execute.OnUIThread(() =>
            {
                var view = _view;
                if (view == null) return;

                var viewType = view.GetType();
                var resultProperty = dialogResult == null ? null : viewType.GetProperty("DialogResult");
                if (resultProperty != null) resultProperty.SetValue(view, dialogResult, null);
                else viewType.GetMethod("Close", Type.EmptyTypes)?.Invoke(view, null);
            });
        }

        internal void AttachView(object view) => _view = view;

        internal void ViewLoaded(object view) => OnViewLoaded(view);

        internal void ViewReady(object view) => OnViewReady(view);

        /// <summary>
        /// Runs the action now if the screen is active, else when it is next activated.
        /// </summary>
        internal void WhenActive(Action action)
        {
            if (IsActive) action();
            else _onActivated += action;
        }
    }

    public static class ScreenExtensions
    {
        /// <summary>
        /// Activates the object if it is a screen.
        /// </summary>
        public static void TryActivate(this object potentialActivatable) => (potentialActivatable as IScreen)?.Activate();
    }
}
