/*
 * Shows the licence agreement page and routes the user on from it. Agreeing records the action on
 * a background task and then moves the state manager to printer selection, advanced install or
 * manual search, based on the command-line mode and offline flag. Disagreeing logs the choice and
 * shuts the application down. On load the header gets focus; each time its focus flag turns true,
 * a Tab key is sent 1.5 seconds later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using PrileRen;
using PrileRen.Enums;
using MeldeBex.ViewModel;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for EulaUserControl.xaml
    /// </summary>
    public partial class EulaUserControl : UserControl, IView
    {
        private EulaVM _viewModel = null;
        private XSSUIManager _xSSUIManager = null;

        public EulaUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            Loaded += EulaUserControl_Loaded;
        }
        private void EulaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            EulaHeaderTextBlock.Focus();
        }
        ///********************************************************************************
        /// <summary>
        /// - Method Name   : On_AgreeClick()
        /// - Description   : To implement click event when the user is agreeing to Eula.
        /// </summary>
        ///********************************************************************************
        private void On_AgreeClick(object sender, RoutedEventArgs e)
        {
            // Tracking runs on a thread-pool task that is not awaited, so navigation below
            // proceeds at once and an exception in the task does not reach this handler.
            Task.Run(() => _xSSUIManager.PrinterManager.TrackUserEulaAction());
            // NORMAL mode goes to printer selection whatever OfflineInstall says; the offline flag
            // is checked only in other modes.
            if ((_xSSUIManager.CmdLineArgs.Mode == DRADATIAMode.NORMAL))
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, false);
            }
            else if(_xSSUIManager.CmdLineArgs.OfflineInstall)
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.ADVANCED_INSTALL, false);
            }
            else
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.MANUAL_SEARCH, false);
            }
        }

        ///********************************************************************************
        /// <summary>
        /// - Method Name   : On_DisagreeClick()
        /// - Description   : To implement click event when the user is disagreeing to Eula.
        /// </summary>
        ///********************************************************************************
        private void On_DisagreeClick(object sender, RoutedEventArgs e)
        {
            TalriraLogger.Instance.LogMessage("User Disagreed Eula. Application will exist.");
            Application.Current.Shutdown();
        }

        private void EulaHeaderTextBlock_GotKeyboardFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue holds the new boolean, so only a change to true schedules the Tab.
            if (Convert.ToBoolean(e.NewValue))
            {
                // The continuation runs off the UI thread after 1500 ms, so the key send is
                // marshalled back through the dispatcher. The null-conditional skips it when
                // Application.Current is null.
                Task.Delay(1500).ContinueWith(t => {
                    Application.Current?.Dispatcher.Invoke((Action)delegate
                    {
                        SendKeys.Send(Key.Tab);
                    });
                });
            }
        }

        /// <summary>
        /// Sets the view model, uses it as the data context and initializes it.
        /// </summary>
        /// <param name="vm"></param>
        public void SetViewModel(ViewModel.IViewModel vm)
        {
            _viewModel = (EulaVM)vm;
            this.DataContext = _viewModel;

            // Initialize runs after DataContext is set, so bindings already point at this view
            // model when it fills its data.
            _viewModel.Initialize();
        }
    }
}
