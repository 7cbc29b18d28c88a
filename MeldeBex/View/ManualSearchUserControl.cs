/*
 * Code-behind for the WPF screens of a printer setup flow (manual search, offline model selection,
 * repair, update), plus a text box that filters characters. Each screen gets an XSSUIManager in
 * its constructor. It receives its view model later through SetViewModel, which makes an anonymous
 * object holding both the view model and the manager the DataContext. The Loaded handlers and the
 * event handlers call into the view model, so SetViewModel must run before a control loads.
 * Screens move between steps through StateManager.GoToState. FilteredTextBox checks typed and
 * pasted text against ValidChars and InvalidChars.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using PrileRen.Enums;
using UserControl = System.Windows.Controls.UserControl;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for ManualSearchUserControl.xaml
    /// </summary>
    public partial class ManualSearchUserControl : UserControl, IView
    {
        /// <summary>
        /// Shared manager passed to the constructor; supplies command line arguments, state
        /// navigation and progress ring data.
        /// </summary>
        private XSSUIManager _xSSUIManager;
        /// <summary>
        /// Assigned only by SetViewModel; Loaded and the handlers dereference it without a null
        /// check.
        /// </summary>
        private ManualSearchVM _viewModel;
        /// <summary>
        /// Read once on load; true when an automation client listens for focus changes, for example
        /// a screen reader. After a search is started, focus then moves to the Connecting text so
        /// it gets announced.
        /// </summary>
        private bool _isNarratorStarted;
        #region Constructor

        public ManualSearchUserControl(XSSUIManager xSSUIManager)
        {
            this._xSSUIManager = xSSUIManager;
            InitializeComponent();
            // Each label is built at runtime from two localized resources joined by a space.
            this.FindPrinterDes.Text = TextResources.TextResources.IDS_DONT_SEE_PRINTER + " " + TextResources.TextResources.IDS_PRINTER_OFFLINE_OR_ANOTHER_SUBNET;
            this.AdvancedSearchButton.Content = TextResources.TextResources.IDS_ADVANCED + " " + TextResources.TextResources.IDS_SEARCH;
            this.Connecting.Text = TextResources.TextResources.IDS_CONNECTING+"...";
            // Loaded work is deferred because it needs the view model, which SetViewModel sets
            // after construction.
            this.Loaded += ManualSearchUserControl_Loaded;
        }

        private void ManualSearchUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.Headerbartext.Focus();
            this._isNarratorStarted = AutomationPeer.ListenerExists(AutomationEvents.AutomationFocusChanged);
            // In any mode other than NORMAL, the retry box is prefilled with the target IP from
            // the command line. That raises RetryIpOrHostName_TextChanged, which enables
            // TryAgainButton if the value isn't blank.
            if (_xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL)
            {
                this.RetryIpOrHostName.Text = this._xSSUIManager.CmdLineArgs.TargetDeviceIP;
            }
            // Ring data is computed from this control's ring width and handed over before
            // Initialize runs.
            _viewModel.UpdateProgressRingData(_xSSUIManager.CalculateProgressRingData(ProgressRingControl.Width));
            _viewModel.Initialize();
        }
        #endregion Constructor
        #region IView
        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (ManualSearchVM)vm;
            // XAML bindings reach members through the paths ViewModel.… and XSSUIManager.… on this
            // anonymous object.
            this.DataContext = new
            {
                ViewModel = _viewModel,
                XSSUIManager = this._xSSUIManager
            };

        }
        #endregion
        #region EventHandlers
        private void On_SearchAgain(object sender, RoutedEventArgs e)
        {
            // Discovery state is refreshed before returning to printer selection. This call passes
            // true as GoToState's second argument, where other screens pass false.
            _xSSUIManager.ForceUpdateDiscoveryState();
            this._xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, true);
        }

        private void On_Cancel(object sender, RoutedEventArgs e)
        {
            _viewModel.OnCancel();
        }

        private void SearchByIpOrHostName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.SearchByIpOrHostName.Text))
            {
                this.AdvancedSearchButton.IsEnabled = false;
            }
            else
            {
                this.AdvancedSearchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Enter behaves like the advanced search button, but it returns early on blank input
        /// because the disabled button can't guard the keyboard path.
        /// </summary>
        private void ManualSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                string input = this.SearchByIpOrHostName.Text;
                if (string.IsNullOrWhiteSpace(input))
                {
                    return;
                }

                // The check starts first. The input then moves to the retry box, whose TextChanged
                // enables Try Again. Clearing the search box disables the advanced search button
                // again.
                this._viewModel.CheckPrinterAvailabilityWithUserInput(input, false);
                this.RetryIpOrHostName.Text = input;
                this.SearchByIpOrHostName.Text = string.Empty;
                if (this._isNarratorStarted)
                {
                    this.Connecting.Focus();
                }
            }
        }

        private void On_AdvancedSearch(object sender, RoutedEventArgs e)
        {
            // No blank check here, because SearchByIpOrHostName_TextChanged disables this button
            // whenever the text is blank.
            this._viewModel.CheckPrinterAvailabilityWithUserInput(this.SearchByIpOrHostName.Text, false);
            this.RetryIpOrHostName.Text = this.SearchByIpOrHostName.Text;
            this.SearchByIpOrHostName.Text = string.Empty;
            if (this._isNarratorStarted)
            {
                this.Connecting.Focus();
            }
        }

        /// <summary>
        /// Same rule as the search box: Try Again is enabled only while the retry box holds
        /// non-whitespace text.
        /// </summary>
        private void RetryIpOrHostName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.RetryIpOrHostName.Text))
            {
                this.TryAgainButton.IsEnabled = false;
            }
            else
            {
                this.TryAgainButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the first search, the retry box keeps its text, so the user can edit it or press
        /// Enter again.
        /// </summary>
        private void ManualTryAgainSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                string input = this.RetryIpOrHostName.Text;
                if (string.IsNullOrWhiteSpace(input))
                {
                    return;
                }

                this._viewModel.CheckPrinterAvailabilityWithUserInput(input, false);
                if (this._isNarratorStarted)
                {
                    this.Connecting.Focus();
                }
            }
        }

        private void On_ManualTryAgainSearch(object sender, RoutedEventArgs e)
        {
            this._viewModel.CheckPrinterAvailabilityWithUserInput(this.RetryIpOrHostName.Text, false);
            if (this._isNarratorStarted)
            {
                this.Connecting.Focus();
            }
        }

        private void On_InstallOffline(object sender, RoutedEventArgs e)
        {
            this._xSSUIManager.StateManager.GoToState(DradatiaState.OFFLINE_MODEL_SELECTION, false);
        }

        /// <summary>
        /// Selecting all on focus lets newly typed text replace the old value.
        /// </summary>
        void FullTextbox_Focus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }
        /// <summary>
        /// Focus moves to the description only when it becomes visible (NewValue true), so keyboard
        /// and screen reader users land on the new message.
        /// </summary>
        public void OnTryagainDesVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Convert.ToBoolean(e.NewValue))
            {
                TryagainDes.Focus();
            }
        }

        /// <summary>
        /// Same pattern as the try-again description: focus follows the not-found message when it
        /// appears.
        /// </summary>
        private void PrinternotFound_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Convert.ToBoolean(e.NewValue))
            {
                this.PrinternotFound.Focus();
            }
        }
        #endregion
    }

    /// <summary>
    /// Interaction logic for OfflineModelSelectionUserControl.xaml
    /// </summary>
    public partial class OfflineModelSelectionUserControl : UserControl, IView
    {
        private OfflineModelSelectionVM _viewModel;
        private XSSUIManager _xSSUIManager;

        #region Constructor

        public OfflineModelSelectionUserControl(XSSUIManager xSSUIManager)
        {
            this._xSSUIManager = xSSUIManager;
            InitializeComponent();
        }
        #endregion
        #region EventHandlers
        private void On_Cancel(object sender, RoutedEventArgs e)
        {
            // Mode is reset to NORMAL before returning, so the next manual search load does not
            // prefill the retry box from the command line.
            if (_xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL)
            {
                _xSSUIManager.CmdLineArgs.Mode = DRADATIAMode.NORMAL;
            }
            this._xSSUIManager.StateManager.GoToState(DradatiaState.MANUAL_SEARCH, false);
        }

        /// <summary>
        /// Each model's match flag is recomputed on every text change. The match is a
        /// case-insensitive substring test: the filter "LaSer" becomes "laser" and matches "Laser
        /// 100". An empty filter matches every model, because Contains("") is true.
        /// </summary>
        private void FilterTextBlock_Changed(object sender, TextChangedEventArgs e)
        {
            foreach (Object item in this.OfflineModelSelectionItemsControl.Items)
            {
                ObvoTor.IPrinterModel model = item as ObvoTor.IPrinterModel;
                if (item != null)
                {
                    model.IsSearchPatternMatches = model.Name.ToLower().Contains(FilterTextBlock.Text?.ToLower());
                }
            }
        }

        private void On_SelectThisModel(object sender, RoutedEventArgs e)
        {
            // The clicked control's DataContext is the printer model of its item template row.
            this._viewModel.SelectThisModel((sender as Control).DataContext as ObvoTor.IPrinterModel);

        }

        void FullTextbox_Focus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }
        #endregion
        #region IView
        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (OfflineModelSelectionVM)vm;
            this.DataContext = new
            {
                ViewModel = _viewModel,
                XSSUIManager = this._xSSUIManager
            };
        }
        #endregion
    }

    /// <summary>
    /// Interaction logic for RepairUserControl.xaml
    /// </summary>
    public partial class RepairUserControl : UserControl, IView
    {
        private XSSUIManager _xSSUIManager;
        private RepairVM _viewModel;

        #region Constructor

        public RepairUserControl(XSSUIManager xSSUIManager)
        {
            this._xSSUIManager = xSSUIManager;
            InitializeComponent();
            this.Loaded += RepairUserControl_Loaded;
        }

        private void RepairUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on load, after SetViewModel, so the view model can fill the controls from its
            // printer item.
            _viewModel.InitializeControlsWithPrinterItem();
        }
        #endregion Constructor
        #region IView
        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (RepairVM)vm;
            this.DataContext = new
            {
                ViewModel = _viewModel,
                XSSUIManager = this._xSSUIManager
            };

        }
        #endregion
    }


    /// <summary>
    /// Interaction logic for UpdateUserControl.xaml
    /// </summary>
    public partial class UpdateUserControl : UserControl, IView
    {
        private XSSUIManager _xSSUIManager;
        private UpdateVM _viewModel;

        #region Constructor

        public UpdateUserControl(XSSUIManager xSSUIManager)
        {
            this._xSSUIManager = xSSUIManager;
            InitializeComponent();
            this.Loaded += UpdateUserControl_Loaded;
        }

        private void UpdateUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.InitializeUpdateControl();
        }
     
        #endregion Constructor
        #region Event Handlers

        private void On_Cancel(object sender, RoutedEventArgs e)
        {
            _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, false);
        }
        private void On_Update(object sender, RoutedEventArgs e)
        {
            // The checkbox state at click time decides what UpdateRequired receives; Basic mode
            // always leaves it unchecked.
            bool checkBtnState = OptionCheck.IsChecked.Value;
            _viewModel.UpdateRequired(checkBtnState);
        }

        /// <summary>
        /// Recommended re-enables the option checkbox. Basic dims it to half opacity, clears it and
        /// disables it. Both then let the view model recompute the install button state.
        /// </summary>
        private void RadioButton_Recommended_Checked(object sender, RoutedEventArgs e)
        {
            OptionCheck.Opacity = 1;
            OptionCheck.IsEnabled = true;
            _viewModel.InstallBtnControl();
        }

        private void RadioButton_Basic_Checked(object sender, RoutedEventArgs e)
        {
            OptionCheck.Opacity = 0.5;
            OptionCheck.IsChecked = false;
            OptionCheck.IsEnabled = false;
            _viewModel.InstallBtnControl();
        }
        #endregion
        #region IView
        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (UpdateVM)vm;
            this.DataContext = new
            {
                ViewModel = _viewModel,
                XSSUIManager = this._xSSUIManager
            };

        }
        #endregion
    }
    /// <summary>
    /// Interaction logic for FilteredTextBox.xaml
    /// </summary>
    public partial class FilteredTextBox : TextBox, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Whitelist of allowed characters; null or empty means no whitelist applies.
        /// </summary>
        public static readonly DependencyProperty ValidCharsProperty =
            DependencyProperty.Register("ValidChars", typeof(string), typeof(FilteredTextBox));

        /// <summary>
        /// Blacklist of characters; null or empty means nothing is blocked.
        /// </summary>
        public static readonly DependencyProperty InvalidCharsProperty =
            DependencyProperty.Register("InvalidChars", typeof(string), typeof(FilteredTextBox));

        /// <summary>
        /// Backing field of InvalidCharacter, kept apart so change notifications fire only on real
        /// changes.
        /// </summary>
        private bool invalidCharacter;

        public FilteredTextBox()
        {
            this.InitializeComponent();
            this.PreviewTextInput += FilteredTextBox_PreviewTextInput;
            this.InvalidCharacter = false;
            // Pasting does not raise PreviewTextInput, so pasted text gets its own check.
            DataObject.AddPastingHandler(this, this.OnPaste);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without Unicode text pass through unchecked; the true argument allows text
            // convertible from other formats.
            if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText, true)) return;
            var text = e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) as string;
            if (!this.IsTextValid(text))
            {
                e.CancelCommand();
            }
        }
        private bool IsTextValid(string text)
        {
            if (!string.IsNullOrEmpty(this.ValidChars))
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (this.ValidChars.IndexOf(text[i]) == -1)
                    {
                        return false;
                    }
                }
            }
            if (!string.IsNullOrEmpty(this.InvalidChars))
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (this.InvalidChars.IndexOf(text[i]) > -1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Typed input is tested as a whole string with IndexOf, so for single characters this is a
        /// membership test. Setting Handled drops the input. InvalidCharacter turns true on a
        /// rejection and back to false on the next accepted input, so bindings can show or hide a
        /// warning.
        /// </summary>
        private void FilteredTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!string.IsNullOrEmpty(ValidChars) && ValidChars.IndexOf(e.Text) == -1)
            {
                e.Handled = true;
                InvalidCharacter = true;
            }
            else if (!string.IsNullOrEmpty(InvalidChars) && InvalidChars.IndexOf(e.Text) > -1)
            {
                e.Handled = true;
                InvalidCharacter = true;
            }
            else
            {
                e.Handled = false;
                InvalidCharacter = false;
            }
        }

        public string ValidChars
        {
            get
            {
                return (string)this.GetValue(ValidCharsProperty);
            }
            set
            {
                this.SetValue(ValidCharsProperty, value);
            }
        }
        public string InvalidChars
        {
            get
            {
                return (string)this.GetValue(InvalidCharsProperty);
            }
            set
            {
                this.SetValue(InvalidCharsProperty, value);
            }
        }

        /// <summary>
        /// Exposed for binding; PropertyChanged is raised only when the value actually changes.
        /// </summary>
        public bool InvalidCharacter
        {
            get
            {
                return this.invalidCharacter;
            }

            set
            {
                if (this.invalidCharacter != value)
                {
                    this.invalidCharacter = value;
                    this.NotifyPropertyChanged("InvalidCharacter");
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property when any handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
    }
}
