/*
 * Install enums: what kind of input a task takes (APK, zip or folder), and an item's processing
 * status.
 */
using Ookii.Dialogs.Wpf;
using System.Runtime.CompilerServices;
using System.Windows;
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages {
	public enum InstallTaskType
	{
		Apk = 0,
		Zip = 1,
		Folder = 2
	}

	public enum AppInstallStatus
	{
		Pending = 0,
		Processing = 1,
		Success = 2,
		Failed = 3
	}
}
