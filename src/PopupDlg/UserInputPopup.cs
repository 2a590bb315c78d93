using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace VelroZa
{
// 输入文本的弹出对话框：XAML 中的 InputTextBox 的文本即用户输入。
public class UserInputPopup : PopupDialogBase
{
/// <summary>
/// Fails and hides if the XAML does not load or has no InputTextBox. A null initial text shows as
/// empty, with the caret at its end.
/// </summary>
public bool Show(string StrXaml, string StrInitialText)
{	TextBox InputTextBox;
	if(!LoadFromXaml(StrXaml) || (InputTextBox=FindName("InputTextBox") as TextBox)==null)
	{	Hide();	return false;	}

	InputTextBox.Text=StrInitialText??string.Empty;
	InputTextBox.SelectionStart=InputTextBox.Text.Length;
	base.Show();
	// Focus is queued so that it runs after base.Show().
	LayoutRoot.Dispatcher.BeginInvoke(()=>InputTextBox.Focus());
	return true;
}

protected override string GetUserInput()
{	TextBox InputTextBox=FindName("InputTextBox") as TextBox;
	// The text is returned untrimmed.
	return InputTextBox!=null ? InputTextBox.Text : null;
}
}

// 最近连接的列表框：选中一项时以 OnSelected 事件返回。
public class ListPickerBox : ListPicker
{
	public class SelectedEventArgs : EventArgs
	{	private string m_StrSelected;
		public SelectedEventArgs(string StrSelected)	{	m_StrSelected=StrSelected;	}
		public string Selected	{	get { return m_StrSelected; }	}
	}

	public delegate void SelectedEventHandler(object sender, SelectedEventArgs e);

	public event SelectedEventHandler OnSelected;

/// <summary>
/// Replaces all items. A null array leaves the list empty.
/// </summary>
public void Init(string[] StrItems)
{	Items.Clear();
	if(StrItems!=null)
		for(int i=0; i<StrItems.Count(); i++)	Items.Add(StrItems[i]);
	SelectionChanged+=new SelectionChangedEventHandler(OnSelectionChanged);
}

/// <summary>
/// Selected is null when the selected item is not a string.
/// </summary>
private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
{	if(OnSelected!=null)
		OnSelected(this, new SelectedEventArgs(SelectedItem as string));
}

// @ 列表展开时，后退键只关闭列表
public bool HandleBackButtonPress()
{	if(ListPickerMode==ListPickerMode.Normal)
		return false;
	// Collapsing the open list consumes the back press.
	ListPickerMode=ListPickerMode.Normal;
	return true;
}
}

} // namespace VelroZa
