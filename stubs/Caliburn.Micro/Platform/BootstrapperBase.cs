// Stand-in for Caliburn.Micro 3 (WPF side): the bootstrapper base, written from the caller
// (Bootstrapper). Initialize puts Execute on the WPF dispatcher, hooks the application's Startup,
// DispatcherUnhandledException and Exit to the overrides, and runs Configure.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        public void Initialize()
        {
            if (_isInitialized) return;
            _isInitialized = true;

            Execute.UiThread = new DispatcherUiThread(Dispatcher.CurrentDispatcher);

            var application = Application.Current;
            if (_useApplication && application != null)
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
            var windowManager = GetInstance(typeof(IWindowManager), null) as IWindowManager ?? new WindowManager();
            windowManager.ShowWindow(GetInstance(typeof(TViewModel), null), null, settings);
        }
    }
}
