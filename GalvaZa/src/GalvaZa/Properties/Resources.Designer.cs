using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace GalvaZa.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					ResourceManager temp = new ResourceManager("GalvaZa.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string ApplicationTitleTxt { get { return ResourceManager.GetString("ApplicationTitleTxt", resourceCulture); } }
		internal static string CancelBtnTxt { get { return ResourceManager.GetString("CancelBtnTxt", resourceCulture); } }
		internal static string ConfirmCancelQuestionTxt { get { return ResourceManager.GetString("ConfirmCancelQuestionTxt", resourceCulture); } }
		internal static string ConfirmExitQuestionTxt { get { return ResourceManager.GetString("ConfirmExitQuestionTxt", resourceCulture); } }
		internal static string ErrorDialogCancelBtnTxt { get { return ResourceManager.GetString("ErrorDialogCancelBtnTxt", resourceCulture); } }
		internal static string ErrorDialogHideErrorBtnTxt { get { return ResourceManager.GetString("ErrorDialogHideErrorBtnTxt", resourceCulture); } }
		internal static string ErrorDialogNoBtnTxt { get { return ResourceManager.GetString("ErrorDialogNoBtnTxt", resourceCulture); } }
		internal static string ErrorDialogShowErrorBtnTxt { get { return ResourceManager.GetString("ErrorDialogShowErrorBtnTxt", resourceCulture); } }
		internal static string ErrorDialogTitleTxt { get { return ResourceManager.GetString("ErrorDialogTitleTxt", resourceCulture); } }
		internal static string ErrorDialogYesBtnTxt { get { return ResourceManager.GetString("ErrorDialogYesBtnTxt", resourceCulture); } }
		internal static string ErrorMsgSendQuestionTxt { get { return ResourceManager.GetString("ErrorMsgSendQuestionTxt", resourceCulture); } }
		internal static string ErrorOccuredTxt { get { return ResourceManager.GetString("ErrorOccuredTxt", resourceCulture); } }
		internal static string ExitSysTrayMenuItemTxt { get { return ResourceManager.GetString("ExitSysTrayMenuItemTxt", resourceCulture); } }
		internal static string HideSysTrayMenuItemTxt { get { return ResourceManager.GetString("HideSysTrayMenuItemTxt", resourceCulture); } }
		internal static string NoUpdatesAvailable { get { return ResourceManager.GetString("NoUpdatesAvailable", resourceCulture); } }
		internal static string OpenSysTrayMenuItemTxt { get { return ResourceManager.GetString("OpenSysTrayMenuItemTxt", resourceCulture); } }
		internal static string ResumeBtnTxt { get { return ResourceManager.GetString("ResumeBtnTxt", resourceCulture); } }
		internal static string StatusCanceledTxt { get { return ResourceManager.GetString("StatusCanceledTxt", resourceCulture); } }
		internal static string StatusFinishedTxt { get { return ResourceManager.GetString("StatusFinishedTxt", resourceCulture); } }
		internal static string StatusInstalledTxt { get { return ResourceManager.GetString("StatusInstalledTxt", resourceCulture); } }
		internal static string StatusInstallingTxt { get { return ResourceManager.GetString("StatusInstallingTxt", resourceCulture); } }
		internal static string StatusLoadedTxt { get { return ResourceManager.GetString("StatusLoadedTxt", resourceCulture); } }
		internal static string StatusLoadingTxt { get { return ResourceManager.GetString("StatusLoadingTxt", resourceCulture); } }
		internal static string StatusNotLoadedTxt { get { return ResourceManager.GetString("StatusNotLoadedTxt", resourceCulture); } }
		internal static string StatusSuspendedTxt { get { return ResourceManager.GetString("StatusSuspendedTxt", resourceCulture); } }
		internal static string SuspendBtnTxt { get { return ResourceManager.GetString("SuspendBtnTxt", resourceCulture); } }
		internal static string SysTrayLoadingTxt { get { return ResourceManager.GetString("SysTrayLoadingTxt", resourceCulture); } }
		internal static string SysTrayTxt { get { return ResourceManager.GetString("SysTrayTxt", resourceCulture); } }
		internal static string SystreyInstallingTxt { get { return ResourceManager.GetString("SystreyInstallingTxt", resourceCulture); } }
		internal static string TitleTxt { get { return ResourceManager.GetString("TitleTxt", resourceCulture); } }
		internal static string UpdateDialogHideUpdatesTxt { get { return ResourceManager.GetString("UpdateDialogHideUpdatesTxt", resourceCulture); } }
		internal static string UpdateDialogShowUpdatesTxt { get { return ResourceManager.GetString("UpdateDialogShowUpdatesTxt", resourceCulture); } }
		internal static string UpdateListColumnNameTxt { get { return ResourceManager.GetString("UpdateListColumnNameTxt", resourceCulture); } }
		internal static string UpdateListColumnProgressTxt { get { return ResourceManager.GetString("UpdateListColumnProgressTxt", resourceCulture); } }
		internal static string UpdateListColumnStatusTxt { get { return ResourceManager.GetString("UpdateListColumnStatusTxt", resourceCulture); } }
		internal static string UpdatesAvailableQuestionTxt { get { return ResourceManager.GetString("UpdatesAvailableQuestionTxt", resourceCulture); } }
		internal static string UpdatesAvailableTitleTxt { get { return ResourceManager.GetString("UpdatesAvailableTitleTxt", resourceCulture); } }
		internal static string UpdateTitleTxt { get { return ResourceManager.GetString("UpdateTitleTxt", resourceCulture); } }
		internal static string UpdateViewListColumnCurrentVersionTxt { get { return ResourceManager.GetString("UpdateViewListColumnCurrentVersionTxt", resourceCulture); } }
		internal static string UpdateViewListColumnNameTxt { get { return ResourceManager.GetString("UpdateViewListColumnNameTxt", resourceCulture); } }
		internal static string UpdateViewListColumnToVersionTxt { get { return ResourceManager.GetString("UpdateViewListColumnToVersionTxt", resourceCulture); } }
		internal static string UploadingTxt { get { return ResourceManager.GetString("UploadingTxt", resourceCulture); } }
	}
}
