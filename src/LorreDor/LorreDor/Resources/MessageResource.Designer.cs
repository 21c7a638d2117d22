namespace BraraTia.SoundProjectConverter.Resources {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型付けられたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder のクラスをツールが生成しました。
    // 文字列を追加または削除するには .ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MessageResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MessageResource() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BraraTia.SoundProjectConverter.Resources.MessageResource", typeof(MessageResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース型を使用して、すべての資源の検索に対する
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Message_FailedToLoadProjectFile {
            get {
                return ResourceManager.GetString("Message_FailedToLoadProjectFile", resourceCulture);
            }
        }
        
        internal static string Message_InvalidCommandLineParameter {
            get {
                return ResourceManager.GetString("Message_InvalidCommandLineParameter", resourceCulture);
            }
        }
        
        internal static string Message_LoadingProject {
            get {
                return ResourceManager.GetString("Message_LoadingProject", resourceCulture);
            }
        }
        
        internal static string Message_ProjectFileNotSet {
            get {
                return ResourceManager.GetString("Message_ProjectFileNotSet", resourceCulture);
            }
        }
    }
}
