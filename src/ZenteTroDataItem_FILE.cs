/*
 * Holds the model for one entry in a file list, plus static helpers for the file viewer. An entry
 * keeps its name, size and a byte of bit flags. It raises PropertyChanged for the derived strings
 * DisplayName and FileInfo when their inputs change, and it can write itself to a binary stream
 * and be rebuilt from one in the same field order. FileViewer maps an extension to a viewer kind
 * and reads the file index from page query pairs. It also steps to the previous or next file of
 * the same kind in the local or remote folder, and stores a one-shot state file that LoadStates
 * reads once and then deletes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Serialization;

using VelroZa;


namespace VelroZa {
public class ZenteTroDataItem_FILE : INotifyPropertyChanged
{
	/// <summary>
	/// Flags combine bitwise. IsSelected and IsFolder toggle their bits, and valid_last_write_time
	/// decides whether FileInfo shows the date.
	/// </summary>
	public enum EnumStateFlags : byte { normal=0x00, selected=0x01, folder=0x80, valid_last_write_time=0x40 };

protected string	m_StrName;
protected long		m_iSize=0;
protected EnumStateFlags	m_enStateFlags=EnumStateFlags.normal;


public string Name
{get{return m_StrName;}
 // Notifies the two properties derived from the name; no notification is raised for Name itself.
 set{if(m_StrName!=value){m_StrName=value;	NotifyPropertyChanged("DisplayName");
												NotifyPropertyChanged("FileInfo");}}}

/// <summary>
/// For files, drops the last extension: "report.final.pdf" becomes "report.final". Names starting
/// with a dot (".profile") or ending with one ("abc.") are returned unchanged, and folder names are
/// never trimmed.
/// </summary>
public string DisplayName
{get{
	if(!IsFolder && !string.IsNullOrEmpty(m_StrName))
	{	int iPt=m_StrName.LastIndexOf('.');
		if(iPt > 0 && (iPt+1)<m_StrName.Length)
			return m_StrName.Substring(0,iPt);
	}
	return m_StrName;
}}

public long Size
{get{return m_iSize;}
 set{if(m_iSize!=value){m_iSize=value;		NotifyPropertyChanged("FileInfo");}}}

public EnumStateFlags StateFlags
{get{return m_enStateFlags;}
 set{if(m_enStateFlags!=value){m_enStateFlags=value;		NotifyPropertyChanged("FileInfo");}}}

/// <summary>
/// Sets no flag and raises no notification, so FileInfo shows the time only once
/// valid_last_write_time is set through StateFlags.
/// </summary>
public void SetLastWriteTime(DateTimeOffset LastWriteTime)	{	m_LastWriteTime=LastWriteTime;	}

public bool IsSelected
{get{return (m_enStateFlags&EnumStateFlags.selected)!=0;}
 // Changes the flag field directly instead of through StateFlags, so only IsSelected is notified,
 // not FileInfo. IsFolder below raises no notification at all.
 set{if(value)	m_enStateFlags|=EnumStateFlags.selected;
	 else		m_enStateFlags&=~EnumStateFlags.selected;
	 NotifyPropertyChanged("IsSelected");}}

public bool IsFolder
{get{return (m_enStateFlags&EnumStateFlags.folder)!=0;}
 set{if(value)	m_enStateFlags|=EnumStateFlags.folder;
	 else		m_enStateFlags&=~EnumStateFlags.folder;}}

/// <summary>
/// Joins the size, the uppercased extension and the short date/time with the separator, so
/// "photo.jpg" gives the size, the separator and "JPG". It uses the same dot rules as DisplayName
/// but does not check IsFolder.
/// </summary>
public string FileInfo
{get{
	string StrFileInfo=string.Empty;

	StrFileInfo+=AppUtil.GetFileSizeAsString(m_iSize);

	if(!string.IsNullOrEmpty(m_StrName))
	{	int iPt=m_StrName.LastIndexOf('.');
		if(iPt > 0)
			if((++iPt)<m_StrName.Length)
				StrFileInfo+=DefaultValues.DisplayText_ItemSeparator+m_StrName.Substring(iPt).ToUpper();
	}
	
	if((m_enStateFlags&EnumStateFlags.valid_last_write_time)!=0)
			StrFileInfo+=DefaultValues.DisplayText_ItemSeparator+m_LastWriteTime.ToString("g");

	return StrFileInfo;
}}

//// @ Saving App States ////
public void SaveStates(BinaryWriter SaveTo)
{	SaveTo.Write(m_StrName??string.Empty);
	SaveTo.Write(m_iSize);
	SaveTo.Write((byte)m_enStateFlags);
	SaveTo.Write(m_LastWriteTime.ToString());
}

public static ZenteTroDataItem_FILE CreateFromSavedStates(BinaryReader LoadFrom)
{	var NewObj=new ZenteTroDataItem_FILE();
	NewObj.m_StrName	=LoadFrom.ReadString();
	NewObj.m_iSize		=LoadFrom.ReadInt64();
	NewObj.m_enStateFlags=(EnumStateFlags)LoadFrom.ReadByte();
	// The time round-trips through its default string form; text that fails to parse becomes
	// MinValue.
	if(!DateTimeOffset.TryParse(LoadFrom.ReadString(),out NewObj.m_LastWriteTime))
		NewObj.m_LastWriteTime=DateTimeOffset.MinValue;
	return NewObj;
}


#region INotifyPropertyChanged members

DateTimeOffset m_LastWriteTime=DateTimeOffset.MinValue;

public event PropertyChangedEventHandler PropertyChanged;

/// <summary>
/// Copying the delegate to a local first avoids calling a null handler if the last subscriber
/// leaves between the check and the call.
/// </summary>
void NotifyPropertyChanged(String StrPropertyName)
{ PropertyChangedEventHandler handler = PropertyChanged;
  if (null!=handler)    handler(this, new PropertyChangedEventArgs(StrPropertyName));
}

#endregion

}


public static class FileViewer
{
public enum ViewerType		{none, image, media, appdoc};

/// <summary>
/// Compares the text from the last dot case-insensitively, so "Clip.MP4" yields ".mp4", which is
/// media, and "a.tar.gz" is judged by ".gz". A name with no dot or an unlisted extension gives
/// none.
/// </summary>
public static ViewerType SelectViewerType(string StrFileName)
{	string[] StrImageExt	={".jpg", ".jpeg", ".png"};
	string[] StrMediaExt	={".avi", ".mp4", ".mp3", ".wav", ".wma", ".wmv",
								".aac", ".3gp", ".3g2", ".m4a", ".m4v", ".asf"};
	string[] StrAppDocExt	={".docx", ".doc", ".pptx", ".ppt", ".xlsx", ".xls", ".pdf", ".xps"};

	int iPt=StrFileName.LastIndexOf('.');
	if(iPt>=0)
	{	string Ext=StrFileName.Substring(iPt);
		for(iPt=StrImageExt.Count()-1; iPt>=0; iPt--)
			if(string.Compare(Ext,StrImageExt[iPt],StringComparison.OrdinalIgnoreCase)==0)
				return ViewerType.image;
		for(iPt=StrMediaExt.Count()-1; iPt>=0; iPt--)
			if(string.Compare(Ext,StrMediaExt[iPt],StringComparison.OrdinalIgnoreCase)==0)
				return ViewerType.media;
		for(iPt=StrAppDocExt.Count()-1; iPt>=0; iPt--)
			if(string.Compare(Ext,StrAppDocExt[iPt],StringComparison.OrdinalIgnoreCase)==0)
				return ViewerType.appdoc;
	}

	return ViewerType.none;
}

/// <summary>
/// A missing "open" key returns false with index -1. A non-integer value returns false with index
/// 0, because TryParse overwrites the out value. The remote flag is set only when "remote" is
/// exactly "1".
/// </summary>
public static bool GetFileIndexFromPageQuery(IDictionary<string,string> QueryKeyPairs,
												out int iFileIndex, out bool bIsRemoteFile)
{	iFileIndex=-1;
	bIsRemoteFile=false;

	string PageParam;
	if(!QueryKeyPairs.TryGetValue("open",out PageParam) ||
		!int.TryParse(PageParam,out iFileIndex))
			return false;
	
	if(QueryKeyPairs.TryGetValue("remote",out PageParam) && PageParam=="1")
		bIsRemoteFile=true;

	return true;
}

/// <summary>
/// Walks down from the index before the current one and returns the nearest lower index whose name
/// maps to the same viewer kind, or -1. For example, from 5 with an image at 3 and audio at 4,
/// asking for image returns 3.
/// </summary>
public static int GetFileIndex_PREV(bool bIsRemote, int iCurrentFileIndex, ViewerType enFileType)
{	if(bIsRemote)
	while((--iCurrentFileIndex)>=0)
	{	if(SelectViewerType(App.RemoteFolder.Files[iCurrentFileIndex].Name)==enFileType)
			return iCurrentFileIndex;
	}
	else
	while((--iCurrentFileIndex)>=0)
	{	if(SelectViewerType(App.LocalFolder.Files[iCurrentFileIndex].Name)==enFileType)
			return iCurrentFileIndex;
	}

	return -1;
}

/// <summary>
/// Mirrors the PREV search upward, stopping at the folder's file count.
/// </summary>
public static int GetFileIndex_NEXT(bool bIsRemote, int iCurrentFileIndex, ViewerType enFileType)
{	if(bIsRemote)
	while((++iCurrentFileIndex)<App.RemoteFolder.Files.Count)
	{	if(SelectViewerType(App.RemoteFolder.Files[iCurrentFileIndex].Name)==enFileType)
			return iCurrentFileIndex;
	}
	else
	while((++iCurrentFileIndex)<App.LocalFolder.Files.Count)
	{	if(SelectViewerType(App.LocalFolder.Files[iCurrentFileIndex].Name)==enFileType)
			return iCurrentFileIndex;
	}
		
	return -1;
}

//// @ Saving App States ////
public static void SaveStates(int iFileIndex, bool bIsRemote, double dPlayPositionInMsec=-1, bool bPlayOnLoad=true)
{	try
	{	using(var isoStore=System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
		{	var fout=new BinaryWriter(isoStore.OpenFile(DefaultValues.StateFileName_FileViewer,System.IO.FileMode.Create));
			fout.Write(iFileIndex);
			fout.Write(bIsRemote);
			fout.Write(dPlayPositionInMsec);
			fout.Write(bPlayOnLoad);
			fout.Close();
		}
	}
	catch{}
}
/// <summary>
/// Reads the fields in save order and then deletes the file, so a saved state is restored only
/// once. A missing file or any read error falls through to the defaults below and returns false.
/// </summary>
public static bool LoadStates(out int iFileIndex, out bool bIsRemote, out double dPlayPositionInMsec, out bool bPlayOnLoad)
{	try
	{	using(var isoStore=System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
		if(isoStore.FileExists(DefaultValues.StateFileName_FileViewer))
		{	BinaryReader fin=new BinaryReader(isoStore.OpenFile(DefaultValues.StateFileName_FileViewer,System.IO.FileMode.Open));
			iFileIndex=fin.ReadInt32();
			bIsRemote=fin.ReadBoolean();
			dPlayPositionInMsec=fin.ReadDouble();
			bPlayOnLoad=fin.ReadBoolean();
			fin.Close();
			isoStore.DeleteFile(DefaultValues.StateFileName_FileViewer);
			return true;
		}
	}
	catch{}

	iFileIndex=-1;
	bIsRemote=false;
	dPlayPositionInMsec=-1;
	bPlayOnLoad=true;
	
	return false;
}

/// <summary>
/// Discards the play position and play flag, but still consumes and deletes the state file.
/// </summary>
public static bool LoadStates(out int iFileIndex, out bool bIsRemote)
{	double Dummy1;
	bool Dummy2;
	return LoadStates(out iFileIndex, out bIsRemote, out Dummy1, out Dummy2);
}


} // public static type FileViewer


}
