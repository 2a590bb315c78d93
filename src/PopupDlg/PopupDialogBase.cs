/*
 * Builds a popup overlay on the current phone page from a XAML resource and reports how the user
 * leaves it through events. A subclass calls LoadFromXaml, which parses the markup into a Grid,
 * wires the named CommitButton, CancelButton and a tap handler, and adds the Grid hidden to the
 * page's first Panel child. Show then disables the application bar and reveals the overlay.
 * Commit, Cancel, or a tap outside the DlgPanel border all end in Hide, which removes the overlay,
 * re-enables the app bar and queues OnClosed. The overlay field is the shared state: null means no
 * dialog is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace VelroZa
{
	public class PopupDialogBase
	{
        /// <summary>
        /// Raised only from OnCommitClick. It is queued on the dispatcher, so handlers run after
        /// Hide has removed the overlay, and FindName then returns null.
        /// </summary>
        public event CommitEventHandler OnCommit = null;
        public event EventHandler OnClosed = null;

        public class CommitEventArgs : EventArgs
        {
            public CommitEventArgs(String StrUserInput)
            {
                m_StrUserInput = StrUserInput;
            }
            public String UserInput
            {
                get { return m_StrUserInput; }
            }

            private String m_StrUserInput;
        }

        public delegate void CommitEventHandler(Object sender, CommitEventArgs e);

        /// <summary>
        /// Only true between a successful Show and the next Hide, because Hide sets the overlay
        /// field to null.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (m_OverlayPanel != null && m_OverlayPanel.Visibility == Visibility.Visible)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Always returns false here; overrides decide per dialog.
        /// </summary>
        public virtual bool HandleBackButtonPress()
        {
            return false;
        }

        /// <summary>
        /// Caches the first direct visual child of the current page that derives from Panel. If no
        /// such child exists, the cache stays null and the search runs again on the next access.
        /// </summary>
        protected Panel LayoutRoot
        {
            get
            {
                if (m_LayoutRoot == null)
                {
                    PhoneApplicationPage CurPage = AppUtil.GetCurrentAppPage();
                    int nChildCount = VisualTreeHelper.GetChildrenCount(CurPage);
                    for (int idx = 0; idx < nChildCount; ++idx)
                    {
                        var child = VisualTreeHelper.GetChild(CurPage, idx);
                        var type = child.GetType();
                        if (type.IsSubclassOf(typeof(Panel)))
                        {
                            m_LayoutRoot = child as Panel;
                            break;
                        }
                    }
                }
                return m_LayoutRoot;
            }
        }

        /// <summary>
        /// Returns false when no overlay is loaded, including after a Hide, so LoadFromXaml must
        /// succeed first.
        /// </summary>
        public bool Show()
        {
            if (m_OverlayPanel == null)
            {
                return false;
            }

            //
            // Disable the current Application Bar so that it will no longer capture the
            // user action (click) event.
            //
            AppUtil.EnableCurrentAppBar(false);

            m_OverlayPanel.Visibility = Visibility.Visible;
            m_OverlayPanel.IsHitTestVisible = true;

            return true;
        }

        public void Hide()
        {
            if (m_OverlayPanel != null)
            {
                m_OverlayPanel.Visibility = Visibility.Collapsed;

                //
                // Clear out the ListPicker PopUpMode to prevent a phone bug where it leaves
                // empty space after popup dismisses.
                //
                ListPicker picker = FindName("SubfolderListPicker") as ListPicker;
                if (picker != null)
                {
                    picker.ListPickerMode = ListPickerMode.Normal;
                }

                //
                // We remove the dialog from the Panel
                //
                LayoutRoot.Children.Remove(m_OverlayPanel);
                // Marks the dialog as unloaded, so a new LoadFromXaml is needed before the next
                // Show.
                m_OverlayPanel = null;
            }


            //
            // Enable the Application Bar before returning
            //
            AppUtil.EnableCurrentAppBar(true);

            //
            // Raise the OnClosed event
            //
            if (OnClosed != null)
            {
                // Queued rather than called directly, so handlers run after Hide has returned.
                // Calling Hide a second time still re-enables the app bar and raises OnClosed
                // again.
                LayoutRoot.Dispatcher.BeginInvoke(() =>
                    {
                        OnClosed(this, null);
                    }
                );
            }
        }

        void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        void OnCloseTimerTick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer).Stop();
            // The timer is one-shot and is stopped on its first tick. This check covers a Commit
            // or Cancel that already hid the dialog during the 190 ms delay.
            if (m_OverlayPanel != null)     // not hidden yet by an earlier tap
            {
                Hide();
            }
        }

        void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border DlgPanel = FindName("DlgPanel") as Border;

            // Marks every tap on the overlay as handled, inside or outside the dialog, so it does
            // not reach the page beneath.
            e.Handled = true;     // user action occured.

            if (DlgPanel != null)
            {
                //
                // Check whether the tap is on the dialog panel itself.  If tap event happens outside the dialog
                // panel , hide the dialog.
                //
                Point ptInDlg = e.GetPosition(DlgPanel);
                // The position is relative to DlgPanel, so a tap at (-5, 40) lies left of the
                // panel and closes it. Any point with X from 0 to ActualWidth and Y from 0 to
                // ActualHeight keeps it open.
                if (ptInDlg.Y < 0 ||
                    ptInDlg.Y > DlgPanel.ActualHeight ||
                    ptInDlg.X < 0 ||
                    ptInDlg.X > DlgPanel.ActualWidth)
                {
                    /*
                     *  WORKAROUND
                     * 
                     * By introducing a delay into closing of the popup dialog to prevent a fatal flaw in Silverlight gesture system
                     * where it throws exception when there is no manipulation event. The exception will trigger within first 200ms when
                     * this popup dialog calls Hide() which makes popup dialog disappear.
                     */
                    DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(190) };
                    timer.Tick += OnCloseTimerTick;
                    timer.Start();
                }
            }
        }

        protected bool LoadFromXaml(String StrXaml)
        {
            // If a dialog is already loaded, this hides it and returns false, so the caller must
            // call again to load the new one.
            if (m_OverlayPanel != null)
            {
                this.Hide();
                return false;
            }

            // For example, a StrXaml of "Sample" resolves to
            // /VelroZa;component/PopupDlg/Sample.xaml.
            Uri uriXmlPath = new Uri(@"/VelroZa;component/PopupDlg/" + StrXaml + @".xaml", UriKind.Relative);
            using (StreamReader readerXaml = new StreamReader(Application.GetResourceStream(uriXmlPath).Stream))
            {
                // The markup's root must be a Grid; any other root yields null and the method
                // returns false.
                m_OverlayPanel = XamlReader.Load(readerXaml.ReadToEnd()) as Grid;
            }

            if (m_OverlayPanel == null)
            {
                return false;
            }

            m_OverlayPanel.Visibility = Visibility.Collapsed;

            // Spanning int.MaxValue rows and columns lets the overlay cover the whole layout root
            // when that root is a Grid.
            m_OverlayPanel.SetValue(Grid.RowSpanProperty, int.MaxValue);
            m_OverlayPanel.SetValue(Grid.ColumnSpanProperty, int.MaxValue);
            m_OverlayPanel.MouseLeftButtonDown += OnMouseLeftButtonDown;

            Button CommitBtn = m_OverlayPanel.FindName("CommitButton") as Button;
            if (CommitBtn != null)
            {
                CommitBtn.Click += OnCommitClick;
            }

            Button CancelBtn = m_OverlayPanel.FindName("CancelButton") as Button;
            if (CancelBtn != null)
            {
                CancelBtn.Click += OnCancelClick;
            }

            // Added while still collapsed; Show makes it visible.
            LayoutRoot.Children.Add(m_OverlayPanel);

            return true;
        }

        /// <summary>
        /// Returns null by default; subclasses supply the value passed with OnCommit.
        /// </summary>
        virtual protected String GetUserInput()
        {
            return null;
        }

        protected void OnCommitClick(object sender, RoutedEventArgs e)
        {
            if (OnCommit != null)
            {
                // Read before Hide runs, because Hide removes the overlay and its named elements
                // become unreachable.
                String StrUserInput = GetUserInput();

                //
                // To get rid of crash problem in classic phone theme when a dialog
                // prompts
                //
                LayoutRoot.Dispatcher.BeginInvoke(() =>
                    {
                        OnCommit(this, new CommitEventArgs(StrUserInput));
                    }
                );
            }

            Hide();
        }

        /// <summary>
        /// Searches only the overlay's own namescope and returns null when no dialog is loaded.
        /// </summary>
        public object FindName(String StrName)
        {
            if (m_OverlayPanel != null)
            {
                return m_OverlayPanel.FindName(StrName);
            }
            return null;
        }

        public void SetContentMargin(Double dLeft = 0, Double dTop = 0, Double dRight = 0, Double dBottom = 0)
        {
            Border DlgPanel = FindName("DlgPanel") as Border;
            if (DlgPanel != null)
            {
                DlgPanel.Margin = new Thickness(dLeft, dTop, dRight, dBottom);
            }
        }

        public void SetCommitButtonText(String StrText)
        {
            // Null or empty text leaves the button's current content unchanged.
            Button CommitBtn = m_OverlayPanel.FindName("CommitButton") as Button;
            if (!String.IsNullOrEmpty(StrText) && CommitBtn != null)
            {
                CommitBtn.Content = StrText;
            }
        }

        /// <summary>
        /// Filled lazily by the LayoutRoot property.
        /// </summary>
        protected Panel m_LayoutRoot;
        /// <summary>
        /// Root of the loaded dialog; null when no dialog is loaded.
        /// </summary>
        protected Grid m_OverlayPanel;
	}
}
