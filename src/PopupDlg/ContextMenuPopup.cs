/*
 * Builds a popup menu from string arrays, using the layout loaded by the base class's
 * LoadFromXaml, and reports the chosen entry through OnSelected. Init fills a main list and an
 * optional second list. Each list's Tag holds the index where its entries start, so
 * OnSelectionChanged can report one index that runs across both lists. A selection collapses the
 * overlay, queues OnSelected on the dispatcher and hides the popup. Show(ListBoxItem) places the
 * panel near the target item and starts a scale storyboard. When the storyboard completes, the
 * scale is reset to 1.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelroZa
{
	public class ContextMenuPopup : PopupDialogBase
	{
		// -- EventArgs ------------------------------
		public class SelectedEventArgs : System.EventArgs
		{
			/// <summary>
			/// Stays -1 unless the constructor sets it; -1 is also what OnSelectionChanged passes
			/// when the sender is not a ListBox.
			/// </summary>
			private int		m_iSelectedMenuIndex	= -1;

			public SelectedEventArgs (int iSelectedMenuIndex)
			{
				m_iSelectedMenuIndex	= iSelectedMenuIndex;
			}

			public int SelectedMenuIndex
			{
				get { return m_iSelectedMenuIndex; }
			}
		}

		// -- Event function ------------------
		public delegate void SelectedEventHandler (object sender, SelectedEventArgs e);

		public event SelectedEventHandler		OnSelected;

		// -- overridden Init func
		public bool Init (string[] StrMenuItems, string[] StrMoreMenuItems = null)
		{
			ListBox theListBox;
			int iMenuItemCount;

			// The checks short-circuit in order, so the list is searched for only after the layout
			// has loaded. An empty or null array, a failed load or a missing list all hide the
			// popup and return false.
			if (StrMenuItems == null ||
				(iMenuItemCount = StrMenuItems.Count()) <= 0 ||
				!LoadFromXaml ("ContextMenuPopup") ||
				(theListBox = m_OverlayPanel.FindName ("MenuListBox") as ListBox) == null)
			{
				Hide();
				return false;
			}

			theListBox.Items.Clear();
			for (int i = 0; i < iMenuItemCount; ++i)
			{
				theListBox.Items.Add (new ListBoxItem() { Content = StrMenuItems[i] });
			}
			// This is the base offset for the main list. OnSelectionChanged adds Tag to
			// SelectedIndex, so main entries keep their own indices.
			theListBox.Tag = 0;
			theListBox.SelectionChanged += new SelectionChangedEventHandler (OnSelectionChanged);

			// step 2: MoreMenuItems
			if ((StrMoreMenuItems != null) && (StrMoreMenuItems.Count() > 0))
			{
				theListBox = m_OverlayPanel.FindName ("MoreMenuListBox") as ListBox;
				if (theListBox != null)
				{
					theListBox.Items.Clear();
					for (int i = 0; i < StrMoreMenuItems.Count(); ++i)
					{
						theListBox.Items.Add (new ListBoxItem() { Content = StrMoreMenuItems[i] });
					}
					// For example, with 4 main items, the second entry of this list (SelectedIndex
					// 1) is reported as 4 + 1 = 5.
					theListBox.Tag = iMenuItemCount;	// fix base for SelectedIndex
					theListBox.SelectionChanged += new SelectionChangedEventHandler (OnSelectionChanged);
					// The second list is made visible only here, so with no extra items it keeps
					// whatever visibility the loaded layout gives it.
					theListBox.Visibility = Visibility.Visible;
				}
			}

			return true;

		}	// Init


		private void OnSelectionChanged (object sender, SelectionChangedEventArgs e)
		{
			if (m_OverlayPanel != null)
			{
				m_OverlayPanel.Visibility = Visibility.Collapsed;
				// Forces a layout pass right away, so the collapsed overlay is applied before Hide
				// and before the queued callback.
				LayoutRoot.UpdateLayout();
			}

			if (OnSelected != null)
			{
				int iSelectedIndex = -1;
				ListBox theSender = sender as ListBox;
				if (theSender != null)
					iSelectedIndex = (int)theSender.Tag + theSender.SelectedIndex;

				// BeginInvoke queues the handler, and Hide below runs first on the same thread, so
				// subscribers receive the index after the popup has been hidden.
				LayoutRoot.Dispatcher.BeginInvoke (() =>
				{
					OnSelected (this, new SelectedEventArgs (iSelectedIndex));
				});
			}
			Hide();
		}

		/// <summary>
		/// Restores the panel scale to 1.0 on both axes. It does nothing if the overlay, the panel
		/// or the transform cannot be found.
		/// </summary>
		public void CleanupStoryboard()
		{
			if (m_OverlayPanel != null)
			{
				Border theChild = m_OverlayPanel.FindName ("DlgPanel") as Border;
				if (theChild != null)
				{
					ScaleTransform scaleTransform = theChild.FindName ("DlgPanel_ScaleTransform") as ScaleTransform;
					if (scaleTransform != null)
					{
						scaleTransform.ScaleX = scaleTransform.ScaleY = 1.0;
					}
				}
			}
		}

		private void OnStoryboardCompleted (object sender, EventArgs e)
		{
			Storyboard theStoryboard = sender as Storyboard;
			if (theStoryboard != null)
			{
				// Unsubscribing here keeps handlers from piling up on the storyboard when the
				// popup is shown again.
				theStoryboard.Completed -= OnStoryboardCompleted;
				theStoryboard.Stop();
			}

			CleanupStoryboard();

		}	// OnStoryboardCompleted


		private void StartAnimation (ListBoxItem TargetListBoxItem)
		{
			Border theDlgPanel = m_OverlayPanel.FindName ("DlgPanel") as Border;
			if (theDlgPanel == null)
				return;

			m_OverlayPanel.UpdateLayout();
			// UpdateLayout above makes the Actual sizes and this position current; this is the
			// item's top-left corner in overlay coordinates.
			Point ptTargetPos = TargetListBoxItem.TransformToVisual (m_OverlayPanel).Transform (new Point (0,0));
			double fScaleCenterY = ptTargetPos.Y + TargetListBoxItem.ActualHeight / 2;
			double fDlgPanelHalfHeight = theDlgPanel.ActualHeight / 2;

			// replace first selected item by fixed top=0
			fScaleCenterY -= fDlgPanelHalfHeight;
			if (fScaleCenterY < 0)
			{
				// Example: the item center is at 50 and half the panel is 100, giving -50. The top
				// is clamped to 0 and the center becomes 50, again the item center measured from
				// the panel top.
				fDlgPanelHalfHeight += fScaleCenterY;
				fScaleCenterY = 0;
			}
			else if ((fScaleCenterY + theDlgPanel.ActualHeight) > LayoutRoot.ActualHeight)
			{
				double fOldScaleCenterY = fScaleCenterY;
				fScaleCenterY = LayoutRoot.ActualHeight - theDlgPanel.ActualHeight;
				fDlgPanelHalfHeight += fOldScaleCenterY - fScaleCenterY;
			}
			theDlgPanel.Margin = new Thickness (0, fScaleCenterY, 0, 0);

			ScaleTransform scaleTransform	= theDlgPanel.FindName ("DlgPanel_ScaleTransform") as ScaleTransform;
			Storyboard theStoryboard		= theDlgPanel.FindName ("DlgPanel_ANI") as Storyboard;
			if (scaleTransform != null && theStoryboard != null)
			{
				scaleTransform.CenterY	= fDlgPanelHalfHeight;
				scaleTransform.CenterX	= theDlgPanel.ActualWidth / 2;
				// Starts the panel at a scaled height of 2 pixels, centered on the target item;
				// OnStoryboardCompleted later resets the scale to 1.
				scaleTransform.ScaleY	= 2.0 / theDlgPanel.ActualHeight;
				theStoryboard.Completed += OnStoryboardCompleted;
				theStoryboard.Begin();
			}

		}	// StartAnimation


		public bool Show (ListBoxItem ContextMenuTargetItem)
		{
			// The animation starts only after the base Show succeeds, because it measures the
			// panel's rendered layout.
			if (!Show())
				return false;

			StartAnimation (ContextMenuTargetItem);
			return true;
		}

	}	// class ContextMenuPopup

}	// namespace VelroZa
