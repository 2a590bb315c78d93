/*
 * Three popup dialogs built on shared base popup classes. The remote host dialog splits a
 * "host:port" string into address and port fields, and GetUserInput joins them back. The
 * folder-creation prompt passes its layout name and an empty default to an inherited Show. The
 * folder picker lists names, highlights one, and commits as soon as an item is tapped. In the
 * remote host and folder list dialogs, a failed layout load hides the popup and returns false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace VelroZa
{
public class RemoteHostPopup : PopupDialogBase
{
	public new bool Show()
	{
	if(!LoadFromXaml("RemoteHostPopup"))
	{	Hide();	return false;	}


	// Recent connections are strings in "host" or "host:port" form; the first one, if any,
	// pre-fills both input fields.
	string[] StrList=ZenteTroData_RemoteFolder.GetRecentConnectionList();
	ListPickerBox RecentConnListPickerBox=FindName("RecentConnListPickerBox") as ListPickerBox;
	RecentConnListPickerBox.OnSelected+=new ListPickerBox.SelectedEventHandler(RecentConnListPickerBox_OnSelected);
	RecentConnListPickerBox.Init(StrList);
	if(StrList!=null && StrList.Count()>0)
		UpdateInputFields(StrList[0]);

	TextBox InputTextBox=FindName("PortNumberTextBox") as TextBox;
	InputTextBox.KeyDown+=new KeyEventHandler(InputTextBox_KeyDown);
	// InputTextBox now refers to the address box, so the empty-text check below tests the address
	// field, not the port field.
	InputTextBox=FindName("NetworkAddrTextBox") as TextBox;
	InputTextBox.KeyDown+=new KeyEventHandler(InputTextBox_KeyDown);

	// Focus is queued through the dispatcher so it runs only after the synchronous base.Show below
	// has returned.
	if(string.IsNullOrEmpty(InputTextBox.Text))
		LayoutRoot.Dispatcher.BeginInvoke(()=>InputTextBox.Focus());
	
	base.Show();

	return true;
	}

	private void RecentConnListPickerBox_OnSelected(object sender, ListPickerBox.SelectedEventArgs e)
	{
	if(!string.IsNullOrEmpty(e.Selected))
		UpdateInputFields(e.Selected);
	}

	/// <summary>
	/// The recent-connection picker gets the first chance to consume Back; false lets the caller
	/// handle it instead.
	/// </summary>
	public override bool HandleBackButtonPress()
	{
	ListPickerBox RecentConnListPickerBox=FindName("RecentConnListPickerBox") as ListPickerBox;
	if(RecentConnListPickerBox!=null && RecentConnListPickerBox.HandleBackButtonPress())
		return true;
	
	return false;
	}


	// @ Automatic close when pressing ENTER
	private void InputTextBox_KeyDown(object sender, KeyEventArgs e)	{	if(e.Key==Key.Enter)	AppUtil.GetCurrentAppPage().Focus();	}

/// <summary>
/// Splits on the last colon, so "nas.local:8080" gives address "nas.local" and port "8080". With
/// "host:" the port is empty and falls back to the default. Text with no colon, or only a leading
/// one such as ":80", stays whole as the address with the default port. Null input clears the
/// address field.
/// </summary>
private void UpdateInputFields(string StrConnectionInfo)
{	int iPortNumber=DefaultValues.RemoteDefPortNumber;
	string PortNumberString=iPortNumber.ToString();
	if(!string.IsNullOrEmpty(StrConnectionInfo))
	{	int iDummy=StrConnectionInfo.LastIndexOf(':');
		if(iDummy>0)
		{	PortNumberString=StrConnectionInfo.Substring(iDummy+1);
			StrConnectionInfo=StrConnectionInfo.Substring(0,iDummy);
			if(string.IsNullOrEmpty(PortNumberString) || !int.TryParse(PortNumberString,out iDummy))
				PortNumberString=DefaultValues.RemoteDefPortNumber.ToString();
	}	}
	
	TextBox NetworkAddrTextBox=FindName("NetworkAddrTextBox") as TextBox;
	if(StrConnectionInfo==null) StrConnectionInfo=string.Empty;
	NetworkAddrTextBox.Text=StrConnectionInfo;
	// Puts the caret at the end of the address with nothing selected.
	NetworkAddrTextBox.SelectionStart=NetworkAddrTextBox.Text.Length;
	NetworkAddrTextBox.SelectionLength=0;
	
	TextBox PortNumberTextBox=FindName("PortNumberTextBox") as TextBox;
	PortNumberTextBox.Text=PortNumberString;
}

/// <summary>
/// This is the inverse of UpdateInputFields. The port is appended only when it parses and differs
/// from the default, so "host" with port 8080 returns "host:8080" and with the default port returns
/// "host". An empty address returns empty and ignores the port.
/// </summary>
protected override string GetUserInput()
{	string StrConnectionInfo=(FindName("NetworkAddrTextBox") as TextBox).Text.Trim();
	if(!string.IsNullOrEmpty(StrConnectionInfo))
	{	string PortNumberString=(FindName("PortNumberTextBox") as TextBox).Text.Trim();
		int iPortNumber;
		if(!string.IsNullOrEmpty(PortNumberString) && int.TryParse(PortNumberString,out iPortNumber) &&
			iPortNumber!=DefaultValues.RemoteDefPortNumber)
		{	StrConnectionInfo+=":"+PortNumberString;
	}	}
	return StrConnectionInfo;
}

}

public class CreateFolderPopup : UserInputPopup
{
public new bool Show()
{	return Show("CreateFolderPopup", string.Empty);
}
}

public class FolderListPopup : PopupDialogBase
{
public new bool Show(string[] StrFolderNameList, string StrHighlightName=null)
{	ListBoxItem NewItem_InitSel=null;

	int iCount;
	ListBox FolderListBox; 
	// Short-circuits on a null or empty list before the layout is loaded, so nothing is built for
	// an empty list.
	if(StrFolderNameList==null || (iCount=StrFolderNameList.Count())==0 ||
		!LoadFromXaml("FolderListPopup") ||
		(FolderListBox=FindName("FolderListBox") as ListBox)==null)
	{	Hide();	return false;	}
	
	for(int i=0; i<iCount; i++)
	{	var NewItem=new ListBoxItem { Content=StrFolderNameList[i] };
		// Only the first case-insensitive match is tinted with a faint translucent background and
		// remembered for scrolling.
		if(NewItem_InitSel==null && !string.IsNullOrEmpty(StrHighlightName) &&
			string.Compare(StrFolderNameList[i],StrHighlightName,StringComparison.OrdinalIgnoreCase)==0)
		{	NewItem_InitSel=NewItem;
			NewItem.Background=new SolidColorBrush(Color.FromArgb(16,0,0,0));
		}
		FolderListBox.Items.Add(NewItem);
	}
	
	// Clearing the selection before the handler is attached means the highlighted item is shown
	// but not selected, so only a real tap commits.
	FolderListBox.SelectedIndex=-1;
	FolderListBox.SelectionChanged+=new SelectionChangedEventHandler(OnSelectionChanged);
	Show();

	// Scrolling is deferred so it runs after the popup has been shown.
	if(NewItem_InitSel!=null)
		FolderListBox.Dispatcher.BeginInvoke(()=>FolderListBox.ScrollIntoView(NewItem_InitSel));

	return true;
}

/// <summary>
/// Returns the tapped item's text, or null when nothing is selected.
/// </summary>
protected override string GetUserInput()
{	ListBox FolderListBox;
	if((FolderListBox=FindName("FolderListBox") as ListBox)!=null &&
		FolderListBox.SelectedItem!=null)
		return (FolderListBox.SelectedItem as ListBoxItem).Content as string;
	return null;
}

/// <summary>
/// Any selection commits at once. The overlay panel, when present, is collapsed and the layout
/// refreshed before the commit.
/// </summary>
private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
{   if(m_OverlayPanel!=null)
	{	m_OverlayPanel.Visibility=Visibility.Collapsed;
		LayoutRoot.UpdateLayout();
	}
	OnCommitClick(this,null);
}

}

} // namespace VelroZa
