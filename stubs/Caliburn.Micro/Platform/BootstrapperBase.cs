// Stand-in for Caliburn.Micro 3 (WPF side): the bootstrapper base, written from the caller
// (Bootstrapper). Initialize puts Execute on the WPF dispatcher, hooks the application's Startup,
// DispatcherUnhandledException and Exit to the overrides, and runs Configure. DisplayRootViewFor
// takes the window manager from GetInstance (the caller always registers one).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public class BootstrapperBase
    {
        private bool _isInitialized;

        /// <summary>
        /// The caller passes true (use the application); nothing else is supported.
        /// </summary>
        protected BootstrapperBase(bool useApplication = true)
        {
        }

        public void Initialize()
        {
            if (_isInitialized) return;
            _isInitialized = true;

            Execute.UiThread = new DispatcherUiThread(Dispatcher.CurrentDispatcher);

            var application = Application.Current;
            if (application != null)
            {
                application.Startup += OnStartup;
                application.DispatcherUnhandledException += OnUnhandledException;
                application.Exit += OnExit;
            }

            Configure();
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key) => Activator.CreateInstance(service);

        protected virtual IEnumerable<object> GetAllInstances(Type service) => new[] { Activator.CreateInstance(service) };

        protected virtual void BuildUp(object instance)
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Shows the view model's view as the first window, through the registered window manager.
        /// </summary>
        protected void DisplayRootViewFor<TViewModel>(IDictionary<string, object> settings = null)
        {
            var windowManager = (IWindowManager)GetInstance(typeof(IWindowManager), null);
            windowManager.ShowWindow(GetInstance(typeof(TViewModel), null), null, settings);
        }
    }
}
