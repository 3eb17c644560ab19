#pragma warning disable 1591

namespace RenteZo.Views
{
    public sealed partial class ChatPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// ChatPage_obj1_Bindings
        /// </summary>
        private partial class ChatPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::RenteZo.Views.ChatPage.IChatPage_Bindings
        {
            private const int DeferredPhaseMask = unchecked((int)0x80000001);
            private const int ChangedPhaseMask = unchecked((int)0xC0000001);

            private void Update_RenteZo_Data_L10n_M_T_1808880870(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1808880870"] = Invoke_RenteZo_Data_L10n_M_T_1808880870;
                }
            }
            private void Update_ViewModel_SecretMode_Cast_SecretMode_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.StatusIcon, obj);
                }
            }
            private void Update_ViewModel_DraftText(global::System.String obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.MessageTextBox, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_62577426(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_62577426"] = Invoke_RenteZo_Data_L10n_M_T_62577426;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3645086085(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3645086085"] = Invoke_RenteZo_Data_L10n_M_T_3645086085;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3457518716(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3457518716"] = Invoke_RenteZo_Data_L10n_M_T_3457518716;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2631504249(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2631504249"] = Invoke_RenteZo_Data_L10n_M_T_2631504249;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1783161561(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1783161561"] = Invoke_RenteZo_Data_L10n_M_T_1783161561;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2159791796(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2159791796"] = Invoke_RenteZo_Data_L10n_M_T_2159791796;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_119828404(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_119828404"] = Invoke_RenteZo_Data_L10n_M_T_119828404;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_209001822(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_209001822"] = Invoke_RenteZo_Data_L10n_M_T_209001822;
                }
            }
            private void Update_ViewModel_Suggestions(global::System.Collections.ObjectModel.ObservableCollection<global::System.String> obj, int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.SuggestionsList, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3474433867(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3474433867"] = Invoke_RenteZo_Data_L10n_M_T_3474433867;
                }
            }
            private void Update_ViewModel_PeerKeyChanged(bool obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    this.Update_ViewModel_PeerKeyChanged_Cast_PeerKeyChanged_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_PeerKeyChanged_Cast_PeerKeyChanged_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.RootGrid, obj);
                }
            }
            private void Update_ViewModel_QuoteBanner(global::System.String obj, int phase)
            {
                if ((obj != null))
                {
                    this.Update_RenteZo_Ui_M_VisText_3177902163(phase);
                }
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.CounterTextBlock, obj, null);
                }
            }
            private void Update_RenteZo_Ui_M_VisText_3177902163(int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Ui_M_VisText_3177902163"] = Invoke_RenteZo_Ui_M_VisText_3177902163;
                }
            }
            private void Update_ViewModel_EditBanner(global::System.String obj, int phase)
            {
                if ((obj != null))
                {
                    this.Update_RenteZo_Ui_M_VisText_3868150405(phase);
                }
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.TypingTextBlock, obj, null);
                }
            }
            private void Update_RenteZo_Ui_M_VisText_3868150405(int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Ui_M_VisText_3868150405"] = Invoke_RenteZo_Ui_M_VisText_3868150405;
                }
            }
            private void Update_ViewModel_SafetyCode(global::System.String obj, int phase)
            {
                if ((obj != null))
                {
                    this.Update_RenteZo_Ui_M_VisText_2243811314(phase);
                }
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.SubtitleTextBlock, obj, null);
                }
            }
            private void Update_RenteZo_Ui_M_VisText_2243811314(int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Ui_M_VisText_2243811314"] = Invoke_RenteZo_Ui_M_VisText_2243811314;
                }
            }
            private void Update_ViewModel_PinnedVis(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.EmptyStateBorder, obj);
                }
            }
            private void Update_ViewModel_Toast(global::System.String obj, int phase)
            {
                if ((obj != null))
                {
                    this.Update_RenteZo_Ui_M_HasTextB_1850935564(phase);
                }
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(this.StatusInfoBar, obj, null);
                }
            }
            private void Update_RenteZo_Ui_M_HasTextB_1850935564(int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Ui_M_HasTextB_1850935564"] = Invoke_RenteZo_Ui_M_HasTextB_1850935564;
                }
            }
            private void Update_ViewModel_PinnedText(global::System.String obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.TitleTextBlock, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3218944823(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3218944823"] = Invoke_RenteZo_Data_L10n_M_T_3218944823;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2511875303(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2511875303"] = Invoke_RenteZo_Data_L10n_M_T_2511875303;
                }
            }
            private void Update_ViewModel_ShowSafetyCodeCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.BackButton, obj, null);
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Command(this.RenameMenuItem, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3533550819(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3533550819"] = Invoke_RenteZo_Data_L10n_M_T_3533550819;
                }
            }
            private void Update_ViewModel_AcceptNewKeysCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.MoreButton, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3731224882(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3731224882"] = Invoke_RenteZo_Data_L10n_M_T_3731224882;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1381955065(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1381955065"] = Invoke_RenteZo_Data_L10n_M_T_1381955065;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2358357444(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2358357444"] = Invoke_RenteZo_Data_L10n_M_T_2358357444;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2778557519(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2778557519"] = Invoke_RenteZo_Data_L10n_M_T_2778557519;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1964459604(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1964459604"] = Invoke_RenteZo_Data_L10n_M_T_1964459604;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1368066896(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1368066896"] = Invoke_RenteZo_Data_L10n_M_T_1368066896;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_101214003(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_101214003"] = Invoke_RenteZo_Data_L10n_M_T_101214003;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1472118955(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1472118955"] = Invoke_RenteZo_Data_L10n_M_T_1472118955;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1414244997(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1414244997"] = Invoke_RenteZo_Data_L10n_M_T_1414244997;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_408236635(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_408236635"] = Invoke_RenteZo_Data_L10n_M_T_408236635;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2589256764(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2589256764"] = Invoke_RenteZo_Data_L10n_M_T_2589256764;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3075534262(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3075534262"] = Invoke_RenteZo_Data_L10n_M_T_3075534262;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3522102626(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3522102626"] = Invoke_RenteZo_Data_L10n_M_T_3522102626;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2901150957(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2901150957"] = Invoke_RenteZo_Data_L10n_M_T_2901150957;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3745829397(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3745829397"] = Invoke_RenteZo_Data_L10n_M_T_3745829397;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_4272473805(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_4272473805"] = Invoke_RenteZo_Data_L10n_M_T_4272473805;
                }
            }
            private void Update_ViewModel_ReportPeerCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Command(this.LabelMenuItem, obj, null);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3964909868(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3964909868"] = Invoke_RenteZo_Data_L10n_M_T_3964909868;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_357945659(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_357945659"] = Invoke_RenteZo_Data_L10n_M_T_357945659;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2137293509(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2137293509"] = Invoke_RenteZo_Data_L10n_M_T_2137293509;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_151413832(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_151413832"] = Invoke_RenteZo_Data_L10n_M_T_151413832;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_486937253(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_486937253"] = Invoke_RenteZo_Data_L10n_M_T_486937253;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_2080211013(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_2080211013"] = Invoke_RenteZo_Data_L10n_M_T_2080211013;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_4014132228(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_4014132228"] = Invoke_RenteZo_Data_L10n_M_T_4014132228;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_1493431348(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_1493431348"] = Invoke_RenteZo_Data_L10n_M_T_1493431348;
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_3458472353(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_3458472353"] = Invoke_RenteZo_Data_L10n_M_T_3458472353;
                }
            }
            private void Update_ViewModel_PeerTyping(bool obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    this.Update_ViewModel_PeerTyping_Cast_PeerTyping_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_PeerTyping_Cast_PeerTyping_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ChangedPhaseMask) != 0)
                {
                    ChatPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.FooterPanel, obj);
                }
            }
            private void Update_RenteZo_Data_L10n_M_T_110354185(int phase)
            {
                if ((phase & DeferredPhaseMask) != 0)
                {
                    PendingFunctionBindings["RenteZo_Data_L10n_M_T_110354185"] = Invoke_RenteZo_Data_L10n_M_T_110354185;
                }
            }
            private void UpdateTwoWay_24_Text()
            {
                if (this.initialized && this.dataRoot is not null && this.dataRoot.ViewModel is not null)
                {
                    this.dataRoot.ViewModel.DraftText = this.MessageTextBox.Text;
                }
            }
            private void UpdateTwoWay_130_IsChecked()
            {
                if (this.initialized && this.dataRoot is not null && this.dataRoot.ViewModel is not null)
                {
                    this.dataRoot.ViewModel.SecretMode = this.SelectToggle.IsChecked.Value;
                }
            }
            /// <summary>
            /// ChatPage_obj1_BindingsTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2403")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class ChatPage_obj1_BindingsTracking
            {
                public ChatPage_obj1_BindingsTracking(global::RenteZo.Views.ChatPage.ChatPage_obj1_Bindings obj)
                {
                    this.weakRefToBindingObj = new global::System.WeakReference<global::RenteZo.Views.ChatPage.ChatPage_obj1_Bindings>(obj);
                }
                /// <summary>
                /// ReleaseAllListeners()
                /// </summary>
                public void ReleaseAllListeners()
                {
                    this.UpdateChildListeners_ViewModel(null);
                }
                public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    var bindingObj = this.TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var senderObj = sender as global::RenteZo.ViewModels.ChatViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            // An empty property name means every property may have changed.
                            if (senderObj != null)
                            {
                                bindingObj.Update_ViewModel_HasSuggestions(senderObj.HasSuggestions, DATA_CHANGED);
                                bindingObj.Update_ViewModel_SecretMode(senderObj.SecretMode, DATA_CHANGED);
                                bindingObj.Update_ViewModel_DraftText(senderObj.DraftText, DATA_CHANGED);
                                bindingObj.Update_ViewModel_PeerKeyChanged(senderObj.PeerKeyChanged, DATA_CHANGED);
                                bindingObj.Update_ViewModel_QuoteBanner(senderObj.QuoteBanner, DATA_CHANGED);
                                bindingObj.Update_ViewModel_EditBanner(senderObj.EditBanner, DATA_CHANGED);
                                bindingObj.Update_ViewModel_SafetyCode(senderObj.SafetyCode, DATA_CHANGED);
                                bindingObj.Update_ViewModel_PinnedVis(senderObj.PinnedVis, DATA_CHANGED);
                                bindingObj.Update_ViewModel_Toast(senderObj.Toast, DATA_CHANGED);
                                bindingObj.Update_ViewModel_PinnedText(senderObj.PinnedText, DATA_CHANGED);
                                bindingObj.Update_ViewModel_PeerTyping(senderObj.PeerTyping, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "HasSuggestions":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_HasSuggestions(senderObj.HasSuggestions, DATA_CHANGED);
                                    }
                                    break;
                                case "SecretMode":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_SecretMode(senderObj.SecretMode, DATA_CHANGED);
                                    }
                                    break;
                                case "DraftText":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_DraftText(senderObj.DraftText, DATA_CHANGED);
                                    }
                                    break;
                                case "PeerKeyChanged":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_PeerKeyChanged(senderObj.PeerKeyChanged, DATA_CHANGED);
                                    }
                                    break;
                                case "QuoteBanner":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_QuoteBanner(senderObj.QuoteBanner, DATA_CHANGED);
                                    }
                                    break;
                                case "EditBanner":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_EditBanner(senderObj.EditBanner, DATA_CHANGED);
                                    }
                                    break;
                                case "SafetyCode":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_SafetyCode(senderObj.SafetyCode, DATA_CHANGED);
                                    }
                                    break;
                                case "PinnedVis":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_PinnedVis(senderObj.PinnedVis, DATA_CHANGED);
                                    }
                                    break;
                                case "Toast":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_Toast(senderObj.Toast, DATA_CHANGED);
                                    }
                                    break;
                                case "PinnedText":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_PinnedText(senderObj.PinnedText, DATA_CHANGED);
                                    }
                                    break;
                                case "PeerTyping":
                                    if (senderObj != null)
                                    {
                                        bindingObj.Update_ViewModel_PeerTyping(senderObj.PeerTyping, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void UpdateChildListeners_ViewModel(global::RenteZo.ViewModels.ChatViewModel obj)
                {
                    if (obj != this.cache_ViewModel)
                    {
                        if (this.cache_ViewModel != null)
                        {
                            (this.cache_ViewModel as global::System.ComponentModel.INotifyPropertyChanged).PropertyChanged -= PropertyChanged_ViewModel;
                            this.cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel = obj;
                            (obj as global::System.ComponentModel.INotifyPropertyChanged).PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }
                public void RegisterTwoWayListener_24(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (s, p) =>
                    {
                        var bindingObj = this.TryGetBindingObject();
                        if (bindingObj != null)
                        {
                            bindingObj.UpdateTwoWay_24_Text();
                        }
                    });
                }
                public void RegisterTwoWayListener_130(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, (s, p) =>
                    {
                        var bindingObj = this.TryGetBindingObject();
                        if (bindingObj != null)
                        {
                            bindingObj.UpdateTwoWay_130_IsChecked();
                        }
                    });
                }
                private global::System.WeakReference<ChatPage.ChatPage_obj1_Bindings> weakRefToBindingObj; 
                public ChatPage.ChatPage_obj1_Bindings TryGetBindingObject()
                {
                    global::RenteZo.Views.ChatPage.ChatPage_obj1_Bindings bindingObject = null;
                    if (this.weakRefToBindingObj != null)
                    {
                        this.weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            this.weakRefToBindingObj = null;
                            this.ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }
                private global::RenteZo.ViewModels.ChatViewModel cache_ViewModel = null;
            }

            private delegate void InvokeFunctionDelegate(int phase);
        }
    }
}

#pragma warning restore 1591
