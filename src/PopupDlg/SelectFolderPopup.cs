using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace VelroZa
{
    // 重命名的弹出对话框。
    public class RenameItemPopup : UserInputPopup
    {
        public bool Show(string StrName)
        {   return Show("RenameItemPopup", StrName);
        }
    }

    // 选择目标文件夹（复制、移动）的弹出对话框：用户输入为所选文件夹的路径。
    public class SelectFolderPopup : PopupDialogBase
    {
        // 列表中每一项对应的文件夹路径（首页为 null）。
        private List<string> m_StrFolderPaths = new List<string>();

        /// <summary>
        /// Fails and hides on a null folder, a failed load or a missing picker.
        /// </summary>
        public bool Show(ZenteTroData_FolderBase Folder, string StrCommitButtonText)
        {   ListPicker SubfolderListPicker;
            if (Folder == null || !LoadFromXaml("SelectFolderPopup") ||
                (SubfolderListPicker = FindName("SubfolderListPicker") as ListPicker) == null)
            {   Hide();
                return false;
            }
            AddFolder(Folder, null, SubfolderListPicker);
            SetCommitButtonText(StrCommitButtonText);
            return Show();
        }

        // 从首页开始列出所有文件夹。
        private void AddFolder(ZenteTroData_FolderBase Folder, string StrPath, ListPicker SubfolderListPicker)
        {   m_StrFolderPaths.Add(StrPath);
            SubfolderListPicker.Items.Add(ZenteTroData_FolderBase.GetPathDisplayText(StrPath));
            // The root's null path is queried as an empty string.
            string[] StrNames = Folder.GetSubfolderList(StrPath ?? string.Empty);
            if (StrNames != null)
            {   Array.Sort(StrNames);
                foreach (string StrName in StrNames)
                {   AddFolder(Folder, AppUtil.CombinePath(StrPath, StrName), SubfolderListPicker);
                }
            }
        }

        /// <summary>
        /// Maps the picked index back to its path. No selection returns null, and so does the first
        /// entry.
        /// </summary>
        protected override string GetUserInput()
        {   ListPicker SubfolderListPicker = FindName("SubfolderListPicker") as ListPicker;
            if (SubfolderListPicker != null && SubfolderListPicker.SelectedIndex >= 0)
            {   return m_StrFolderPaths[SubfolderListPicker.SelectedIndex];
            }
            return null;
        }
    }
}
