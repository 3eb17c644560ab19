#pragma warning disable 1591

namespace RenteZo.Views
{
    public sealed partial class ChatPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private partial class ChatPage_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IChatPage_Bindings
        {
            private bool TryGet_ViewModel_SecretMode(out bool val)
            {
                global::RenteZo.ViewModels.ChatViewModel obj;
                if (TryGet_ViewModel(out obj) && obj != null)
                {
                    val = obj.SecretMode;
                    return true;
                }
                val = default(global::System.Boolean);
                return false;
            }

            private bool TryGet_ViewModel_QuoteBanner(out global::System.String val)
            {
                global::RenteZo.ViewModels.ChatViewModel obj;
                if (TryGet_ViewModel(out obj) && obj != null)
                {
                    val = obj.QuoteBanner;
                    return true;
                }
                val = default(global::System.String);
                return false;
            }

            private bool TryGet_ViewModel_EditBanner(out global::System.String val)
            {
                global::RenteZo.ViewModels.ChatViewModel obj;
                if (TryGet_ViewModel(out obj) && obj != null)
                {
                    val = obj.EditBanner;
                    return true;
                }
                val = default(global::System.String);
                return false;
            }

            private bool TryGet_ViewModel_SafetyCode(out global::System.String val)
            {
                global::RenteZo.ViewModels.ChatViewModel obj;
                if (TryGet_ViewModel(out obj) && obj != null)
                {
                    val = obj.SafetyCode;
                    return true;
                }
                val = default(global::System.String);
                return false;
            }

            private bool TryGet_ViewModel_Toast(out global::System.String val)
            {
                global::RenteZo.ViewModels.ChatViewModel obj;
                if (TryGet_ViewModel(out obj) && obj != null)
                {
                    val = obj.Toast;
                    return true;
                }
                val = default(global::System.String);
                return false;
            }

            private void Invoke_RenteZo_Ui_M_Vis_386829596(int phase)
            {
                if (!this.TryGet_ViewModel_HasSuggestions(out global::System.Boolean arg_0))
                {
                    return;
                }

                global::Microsoft.UI.Xaml.Visibility xaml_typename = global::RenteZo.UiHelper.Vis(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.ContentGrid, xaml_typename);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3747775275(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("attach");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.SendButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2677129168(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("emoji");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.AttachButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_4227052411(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("voiceMsg");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.EmojiButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1877226981(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("aiSuggestTooltip");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.VoiceButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Ui_M_SecretBorder_2969069266(int phase)
            {
                if (!this.TryGet_ViewModel_SecretMode(out global::System.Boolean arg_0))
                {
                    return;
                }

                global::Microsoft.UI.Xaml.Media.Brush xaml_typename = global::RenteZo.UiHelper.SecretBorder(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_BorderBrush(this.InputBorder, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2760771597(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("sendTooltip");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.ScrollDownButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1808880870(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("sendSilentMenu");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.CopyMenuItem, xaml_typename, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.SelectMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_62577426(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("photo");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ReplyMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3645086085(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("video");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ForwardMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3457518716(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("file");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.EditMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2631504249(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("sticker");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.DeleteMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1783161561(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("viewOnceMenu");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.PinMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2159791796(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("contactCard");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ReactMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_119828404(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("effectMsg");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.SaveMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_209001822(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("channelReadonlyHint");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.HeaderTextBlock, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3474433867(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("backToLatest");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.ClearButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Ui_M_VisText_3177902163(int phase)
            {
                if (!this.TryGet_ViewModel_QuoteBanner(out global::System.String arg_0))
                {
                    return;
                }

                global::Microsoft.UI.Xaml.Visibility xaml_typename = global::RenteZo.UiHelper.VisText(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.ChatGrid, xaml_typename);
                }
            }

            private void Invoke_RenteZo_Ui_M_VisText_3868150405(int phase)
            {
                if (!this.TryGet_ViewModel_EditBanner(out global::System.String arg_0))
                {
                    return;
                }

                global::Microsoft.UI.Xaml.Visibility xaml_typename = global::RenteZo.UiHelper.VisText(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.ComposerGrid, xaml_typename);
                }
            }

            private void Invoke_RenteZo_Ui_M_VisText_2243811314(int phase)
            {
                if (!this.TryGet_ViewModel_SafetyCode(out global::System.String arg_0))
                {
                    return;
                }

                global::Microsoft.UI.Xaml.Visibility xaml_typename = global::RenteZo.UiHelper.VisText(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.SuggestionBorder, xaml_typename);
                }
            }

            private void Invoke_RenteZo_Ui_M_HasTextB_1850935564(int phase)
            {
                if (!this.TryGet_ViewModel_Toast(out global::System.String arg_0))
                {
                    return;
                }

                global::System.Boolean xaml_typename = global::RenteZo.UiHelper.HasTextB(arg_0);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_IsOpen(this.StatusInfoBar, xaml_typename);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3218944823(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("keyChangedWarn");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.EmptyTextBlock, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2511875303(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("verifySafety");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.BackButton, xaml_typename, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.RenameMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3533550819(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("confirmedNewKeys");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.MoreButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3731224882(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("menuForward");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.CallButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1381955065(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("delete");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.VideoButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2358357444(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("cancel");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.InfoButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2778557519(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("back");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.SearchButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1964459604(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("viewProfile");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.ContactPicture, xaml_typename, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.ActionsPanel, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1368066896(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("voiceCall");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.RetryButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_101214003(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("videoCall");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.CancelButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1472118955(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("secretTooltip");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.SelectToggle, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1414244997(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("more");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.ShareButton, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_408236635(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("createPoll");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ShareMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2589256764(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("scheduleMsg");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.MuteMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3075534262(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("aiSummaryTitle");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ArchiveMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3522102626(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("searchHistory");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.BlockMenuItem2, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2901150957(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("sharedMedia");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ReportMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3745829397(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("block");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.MoveMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_4272473805(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("menuReport");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.LabelMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3964909868(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("groupMembers");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.FilterMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_357945659(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("renameGroup");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.SortMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2137293509(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("groupNotice");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.GroupMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_151413832(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("groupSettings");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ExportMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_486937253(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("inviteLink");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.ImportMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_2080211013(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("groupBots");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.PrintMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_4014132228(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("publishGroup");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.MarkReadMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_1493431348(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("quitGroup");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.MuteAllMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_3458472353(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("dismissGroup");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.LeaveMenuItem, xaml_typename, null);
                }
            }

            private void Invoke_RenteZo_Data_L10n_M_T_110354185(int phase)
            {
                global::System.String xaml_typename = global::RenteZo.Data.Localization.Localize("typing");
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.FooterTextBlock, xaml_typename, null);
                }
            }

            private void CompleteUpdate(int phase)
            {
                global::System.Collections.Generic.Dictionary<global::System.String, InvokeFunctionDelegate> delayed = PendingFunctionBindings;
                PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<global::System.String, InvokeFunctionDelegate>();
                foreach (InvokeFunctionDelegate func in delayed.Values)
                {
                    func.Invoke(phase);
                }
            }

            private void Update_(global::RenteZo.Views.ChatPage obj, int phase)
            {
                if (obj != (global::Microsoft.UI.Xaml.Controls.Page)null)
                {
                    // ChatPage.ViewModel
                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_ViewModel(obj.ViewModel, phase);
                    }
                }

                this.Update_RenteZo_Ui_M_Vis_386829596(phase);
                this.Update_RenteZo_Data_L10n_M_T_3747775275(phase);
                this.Update_RenteZo_Data_L10n_M_T_2677129168(phase);
                this.Update_RenteZo_Data_L10n_M_T_4227052411(phase);
                this.Update_RenteZo_Data_L10n_M_T_1877226981(phase);
                this.Update_RenteZo_Ui_M_SecretBorder_2969069266(phase);
                this.Update_RenteZo_Data_L10n_M_T_2760771597(phase);
                this.Update_RenteZo_Data_L10n_M_T_1808880870(phase);
                this.Update_RenteZo_Data_L10n_M_T_62577426(phase);
                this.Update_RenteZo_Data_L10n_M_T_3645086085(phase);
                this.Update_RenteZo_Data_L10n_M_T_3457518716(phase);
                this.Update_RenteZo_Data_L10n_M_T_2631504249(phase);
                this.Update_RenteZo_Data_L10n_M_T_1783161561(phase);
                this.Update_RenteZo_Data_L10n_M_T_2159791796(phase);
                this.Update_RenteZo_Data_L10n_M_T_119828404(phase);
                this.Update_RenteZo_Data_L10n_M_T_209001822(phase);
                this.Update_RenteZo_Data_L10n_M_T_3474433867(phase);
                this.Update_RenteZo_Ui_M_VisText_3177902163(phase);
                this.Update_RenteZo_Ui_M_VisText_3868150405(phase);
                this.Update_RenteZo_Ui_M_VisText_2243811314(phase);
                this.Update_RenteZo_Ui_M_HasTextB_1850935564(phase);
                this.Update_RenteZo_Data_L10n_M_T_3218944823(phase);
                this.Update_RenteZo_Data_L10n_M_T_2511875303(phase);
                this.Update_RenteZo_Data_L10n_M_T_3533550819(phase);
                this.Update_RenteZo_Data_L10n_M_T_3731224882(phase);
                this.Update_RenteZo_Data_L10n_M_T_1381955065(phase);
                this.Update_RenteZo_Data_L10n_M_T_2358357444(phase);
                this.Update_RenteZo_Data_L10n_M_T_2778557519(phase);
                this.Update_RenteZo_Data_L10n_M_T_1964459604(phase);
                this.Update_RenteZo_Data_L10n_M_T_1368066896(phase);
                this.Update_RenteZo_Data_L10n_M_T_101214003(phase);
                this.Update_RenteZo_Data_L10n_M_T_1472118955(phase);
                this.Update_RenteZo_Data_L10n_M_T_1414244997(phase);
                this.Update_RenteZo_Data_L10n_M_T_408236635(phase);
                this.Update_RenteZo_Data_L10n_M_T_2589256764(phase);
                this.Update_RenteZo_Data_L10n_M_T_3075534262(phase);
                this.Update_RenteZo_Data_L10n_M_T_3522102626(phase);
                this.Update_RenteZo_Data_L10n_M_T_2901150957(phase);
                this.Update_RenteZo_Data_L10n_M_T_3745829397(phase);
                this.Update_RenteZo_Data_L10n_M_T_4272473805(phase);
                this.Update_RenteZo_Data_L10n_M_T_3964909868(phase);
                this.Update_RenteZo_Data_L10n_M_T_357945659(phase);
                this.Update_RenteZo_Data_L10n_M_T_2137293509(phase);
                this.Update_RenteZo_Data_L10n_M_T_151413832(phase);
                this.Update_RenteZo_Data_L10n_M_T_486937253(phase);
                this.Update_RenteZo_Data_L10n_M_T_2080211013(phase);
                this.Update_RenteZo_Data_L10n_M_T_4014132228(phase);
                this.Update_RenteZo_Data_L10n_M_T_1493431348(phase);
                this.Update_RenteZo_Data_L10n_M_T_3458472353(phase);
                this.Update_RenteZo_Data_L10n_M_T_110354185(phase);

                this.CompleteUpdate(phase);
            }

            private void Update_ViewModel(global::RenteZo.ViewModels.ChatViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {
                    // ChatViewModel.Messages
                    if ((phase & ((1 << 0) | (1 << 31))) != 0)
                    {
                        this.Update_ViewModel_Messages(obj.Messages, phase);
                    }

                    // ChatViewModel.HasSuggestions
                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_ViewModel_HasSuggestions(obj.HasSuggestions, phase);
                    }

                    // ChatViewModel.SuggestCommand
                    if ((phase & ((1 << 0) | (1 << 31))) != 0)
                    {
                        this.Update_ViewModel_SuggestCommand(obj.SuggestCommand, phase);
                    }

                    // ChatViewModel.SecretMode
                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_ViewModel_SecretMode(obj.SecretMode, phase);
                    }

                    // ChatViewModel.SendCommand
                    if ((phase & ((1 << 0) | (1 << 31))) != 0)
                    {
                        this.Update_ViewModel_SendCommand(obj.SendCommand, phase);
                    }

                    // ChatViewModel.DraftText
                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_ViewModel_DraftText(obj.DraftText, phase);
                    }

                    // ChatViewModel.Suggestions
                    if ((phase & ((1 << 0) | (1 << 31))) != 0)
                    {
                        this.Update_ViewModel_Suggestions(obj.Suggestions, phase);
                    }

                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        // ChatViewModel.PeerKeyChanged
                        this.Update_ViewModel_PeerKeyChanged(obj.PeerKeyChanged, phase);

                        // ChatViewModel.QuoteBanner
                        this.Update_ViewModel_QuoteBanner(obj.QuoteBanner, phase);

                        // ChatViewModel.EditBanner
                        this.Update_ViewModel_EditBanner(obj.EditBanner, phase);

                        // ChatViewModel.SafetyCode
                        this.Update_ViewModel_SafetyCode(obj.SafetyCode, phase);

                        // ChatViewModel.PinnedVis
                        this.Update_ViewModel_PinnedVis(obj.PinnedVis, phase);

                        // ChatViewModel.Toast
                        this.Update_ViewModel_Toast(obj.Toast, phase);

                        // ChatViewModel.PinnedText
                        this.Update_ViewModel_PinnedText(obj.PinnedText, phase);
                    }

                    if ((phase & ((1 << 0) | (1 << 31))) != 0)
                    {
                        // ChatViewModel.ShowSafetyCodeCommand
                        this.Update_ViewModel_ShowSafetyCodeCommand(obj.ShowSafetyCodeCommand, phase);

                        // ChatViewModel.AcceptNewKeysCommand
                        this.Update_ViewModel_AcceptNewKeysCommand(obj.AcceptNewKeysCommand, phase);

                        // ChatViewModel.ReportPeerCommand
                        this.Update_ViewModel_ReportPeerCommand(obj.ReportPeerCommand, phase);
                    }

                    // ChatViewModel.PeerTyping
                    if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_ViewModel_PeerTyping(obj.PeerTyping, phase);
                    }
                }
            }

            private void Update_ViewModel_Messages(global::System.Collections.ObjectModel.ObservableCollection<global::RenteZo.ViewModels.ChatMessage> obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.MessageList, obj, null);
                }
            }

            private void Update_ViewModel_HasSuggestions(global::System.Boolean obj, int phase)
            {
                this.Update_RenteZo_Ui_M_Vis_386829596(phase);
            }
            private void Update_RenteZo_Ui_M_Vis_386829596(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Ui_M_Vis_386829596"] = Invoke_RenteZo_Ui_M_Vis_386829596;
                }
            }

            private void Update_RenteZo_Data_L10n_M_T_3747775275(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Data_L10n_M_T_3747775275"] = Invoke_RenteZo_Data_L10n_M_T_3747775275;
                }
            }

            private void Update_RenteZo_Data_L10n_M_T_2677129168(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Data_L10n_M_T_2677129168"] = Invoke_RenteZo_Data_L10n_M_T_2677129168;
                }
            }

            private void Update_RenteZo_Data_L10n_M_T_4227052411(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Data_L10n_M_T_4227052411"] = Invoke_RenteZo_Data_L10n_M_T_4227052411;
                }
            }

            private void Update_ViewModel_SuggestCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.VoiceButton, obj, null);
                }
            }

            private void Update_RenteZo_Data_L10n_M_T_1877226981(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Data_L10n_M_T_1877226981"] = Invoke_RenteZo_Data_L10n_M_T_1877226981;
                }
            }

            private void Update_ViewModel_SecretMode(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    this.Update_ViewModel_SecretMode_Cast_SecretMode_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }

                this.Update_RenteZo_Ui_M_SecretBorder_2969069266(phase);
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(this.SelectToggle, obj, null);
                }
            }
            private void Update_RenteZo_Ui_M_SecretBorder_2969069266(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31) | (1 << 30))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Ui_M_SecretBorder_2969069266"] = Invoke_RenteZo_Ui_M_SecretBorder_2969069266;
                }
            }

            private void Update_ViewModel_SendCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.ScrollDownButton, obj, null);
                }
            }

            private void Update_RenteZo_Data_L10n_M_T_2760771597(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["RenteZo_Data_L10n_M_T_2760771597"] = Invoke_RenteZo_Data_L10n_M_T_2760771597;
                }
            }
        }
    }
}

#pragma warning restore 1591
