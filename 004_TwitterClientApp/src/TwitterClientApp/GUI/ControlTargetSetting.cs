using System.ComponentModel;
using System.Windows.Forms;
using MISAZO.BouyomiChanApp;
using TwitterClientApp.Plugin;
using TwitterClientApp.Model;


namespace TwitterClientApp.GUI
{
    /// <summary>
    /// 棒読みちゃん設定画面部品
    /// </summary>
    public partial class ControlTargetSetting : UserControl, ITargetSettingControl
    {
        /// <summary>【p-s】オーナー画面</summary>
        private FormTargetSetting _Owner;

        /// <summary>【p】表示対象</summary>
        private FormTwitter.ViewProviderTarget _ViewProvider;
        /// <summary>【p】タイトル</summary>
        private string _Title;
        /// <summary>【p】説明</summary>
        private string _Description;


        /// <summary>
        /// 表示対象
        /// </summary>
        public FormTwitter.ViewProviderTarget ViewProvider { get { return _ViewProvider; } }


        // ウィンドウ情報 -----------------------

        /// <summary>
        /// タイトル
        /// </summary>
        public string Title { get { return _Title; } }
        /// <summary>
        /// 説明
        /// </summary>
        public string Description { get { return _Description; } }


        /// <summary>
        /// 【フレーム1枠目】のタイトル（nullを返すと設定エリアは非表示になる）
        /// </summary>
        public string PointDescriptionA { get { return _Title + "に対する処理"; } }
        /// <summary>
        /// 【フレーム2枠目】のタイトル（nullを返すと設定エリアは非表示になる）
        /// </summary>
        public string PointDescriptionB { get { return null; } }
        /// <summary>
        /// 【フレーム3枠目】のタイトル（nullを返すと設定エリアは非表示になる）
        /// </summary>
        public string PointDescriptionC { get { return null; } }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="title">タイトル</param>
        /// <param name="description">説明</param>
        public ControlTargetSetting(string title, string description)
        {
            // This constructor only stores the texts and never calls InitializeComponent, so
            // layout is applied only when the three-argument constructor chains through here.
            // ViewProvider then stays null.
            _Title = title;
            _Description = description;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="viewProvider">この画面で表示するデータサプライヤ</param>
        /// <param name="title">タイトル</param>
        /// <param name="description">説明</param>
        public ControlTargetSetting(FormTwitter.ViewProviderTarget viewProvider, string title, string description)
            : this(title, description)
        {
            // Runs after the chained constructor has already stored the title and description, so
            // the designer code only sets size and scaling and cannot overwrite them.
            InitializeComponent();
            _ViewProvider = viewProvider;
        }

        // ウィンドウのメソッド -----------------------

        /// <summary>
        /// 同じパーツを使って複数種類の画面を作るときに使う
        /// </summary>
        /// <param name="owner">対象支援ツール画面</param>
        public void Initialize(FormTargetSetting owner)
        {
            // The owner arrives after construction, so it is null between the constructor and this
            // call.
            _Owner = owner;
        }

        /// <summary>
        /// OKで画面を閉じる時は真を、キャンセルの時は偽を返す
        /// </summary>
        /// <returns>閉じるか</returns>
        public bool Accept()
        {
            // Nothing here can fail, so OK always closes the window with this control.
            return true;
        }

        /// <summary>
        /// キャンセルイベント時の処理
        /// </summary>
        public void Cancel()
        {
        }
    }
}
