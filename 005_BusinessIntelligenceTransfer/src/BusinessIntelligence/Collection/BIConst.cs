namespace BusinessIntelligence.Collection
{
    /// <summary>
    /// Every member has an explicit number. Members can be moved or added without shifting the
    /// others, but changing a number changes which subject a stored or sent integer stands for.
    /// </summary>
    public enum BI_SUBJECTS
    {
        /// <summary>
        /// 未知例外.
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// 禮物箱訊息中心.
        /// </summary>
        GIFTBOX_UWP = 1,

        /// <summary>
        /// 禮物箱服務.
        /// </summary>
        GIFTBOX_SERVICE = 2,

        /// <summary>
        /// 禮物箱商店應用.
        /// </summary>
        GIFTBOX_STORE_APP = 3,

        /// <summary>
        /// Hello 應用.
        /// </summary>
        HELLO_API = 4,

        /// <summary>
        /// 再生應用.
        /// </summary>
        ALU_WIN32 = 5,

        /// <summary>
        /// MYASUS Store
        /// </summary>
        MYASUS_APPSTORE = 100,

        /// <summary>
        /// MYASUS 客服
        /// </summary>
        MYASUS_CUSTOMER_SUPPORT = 101,

        /// <summary>
        /// MYASUS SwmgrService
        /// </summary>
        MYASUS_SWMGR_SERVICE = 102,

        /// <summary>
        /// MYASUS ALU
        /// </summary>
        MYASUS_ALU = 103,

        /// <summary>
        /// MYASUS 主頁
        /// </summary>
        MYASUS_MAIN = 104,

        /// <summary>
        /// MYASUS 系統診斷
        /// </summary>
        MYASUS_SYS_DIAGNOSIS = 105,

        /// <summary>
        /// MYASUS 優化
        /// </summary>
        MYASUS_OPTIMIZATION = 106,

        /// <summary>
        /// MYASUS 系統設定
        /// </summary>
        MYASUS_SETTING = 107,

        /// <summary>
        /// MYASUS 訊息中心
        /// </summary>
        MYASUS_MESSAGE_CENTER = 108,

        /// <summary>
        /// MYASUS 會員中心
        /// </summary>
        MYASUS_ACCOUNT_CENTER = 109,

        /// <summary>
        /// MYASUS 使用教學.
        /// </summary>
        MYASUS_TOTURIAL = 110,

        /// <summary>
        /// MYASUS 智慧小管家 hello
        /// </summary>
        MYASUS_HELLO = 111,

        /// <summary>
        /// 螢幕特控台功能
        /// </summary>
        SCREENXPERT_SCREENPAD = 1000,

        /// <summary>
        /// 螢幕特控台-螢幕調整模組
        /// </summary>
        SCREENXPERT_LIBRA = 1010,

        /// <summary>
        /// 螢幕特控台-首頁模組
        /// </summary>
        SCREENXPERT_PRECOG = 1020,

        /// <summary>
        /// 螢幕特控台 QuickKeys
        /// </summary>
        SCREENXPERT_QUICKKEYS = 1100,

        /// <summary>
        /// 螢幕特控台 PPT
        /// </summary>
        SCREENXPERT_OFFICE_PPT = 1110,

        /// <summary>
        /// 螢幕特控台 Word
        /// </summary>
        SCREENXPERT_OFFICE_WORD = 1120,

        /// <summary>
        /// 螢幕特控台 Excel
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL = 1130,

        /// <summary>
        /// 螢幕特控台 手寫辨識
        /// </summary>
        SCREENXPERT_HANDWRITTING = 1140,

        /// <summary>
        /// 螢幕特控台 數字小鍵盤
        /// </summary>
        SCREENXPERT_NUMKEY = 1150,

        /// <summary>
        /// 螢幕特控台 Bridge 橋接服務
        /// </summary>
        SCREENXPERT_BRIVERIA_BRIDGE = 1160,

        /// <summary>
        /// 螢幕特控台 特控台服務
        /// </summary>
        SCREENXPERT_BRIVERIA_FEATURE_SERVICE = 1170,

        /// <summary>
        /// 螢幕特 控台初始設定服務
        /// </summary>
        SCREENXPERT_BRIVERIA_INITIAL_SERVICE = 1180,
    }

    /// <summary>
    /// BI事件行為.
    /// </summary>
    public enum BI_BEHAVIOR
    {
        /// <summary>
        /// 未知行為.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// 查看測量 User View 是什麼頁面.
        /// </summary>
        View = 1,

        /// <summary>
        /// 懸停無點按測量 User Hover 是什麼頁面, 但沒有點按.
        /// </summary>
        Hover = 2,

        /// <summary>
        /// 點選測量 行為的目的是什麼.
        /// </summary>
        Click = 3,

        /// <summary>
        /// 下載一個項目或套件.
        /// </summary>
        Download = 4,

        /// <summary>
        /// 啟動一個項目或套件.
        /// </summary>
        Launch = 5,

        /// <summary>
        /// 登入.
        /// </summary>
        Login = 6,

        /// <summary>
        /// 登出.
        /// </summary>
        Logout = 7,

        /// <summary>
        /// 一個 UAP 第一次啟動.
        /// </summary>
        FirstLaunch = 8,

        /// <summary>
        /// 一個 UAP 被重新啟動.
        /// </summary>
        Relaunch = 9,

        /// <summary>
        /// A UAP is going to be suspended.
        /// </summary>
        Suspending = 10,

        /// <summary>
        /// 一個安裝項目或套件被成功安裝.
        /// </summary>
        InstallSuccess = 11,

        /// <summary>
        /// 每10分鐘被啟動的行為.
        /// </summary>
        Timing = 12,

        /// <summary>
        /// A application is going to be exited.
        /// </summary>
        Exit = 13,

        /// <summary>
        /// Uninstall UAP.
        /// </summary>
        UninstallUAP = 14,

        /// <summary>
        /// These four form enter and exit pairs, where each exit code is its enter code plus one:
        /// 15/16 for pages and 17/18 for functions.
        /// </summary>
        EnterPage = 15,
        ExitPage = 16,
        /// <summary>
        /// The function pair follows the page pair directly. A new pair placed here would have to
        /// take numbers from 24 upward, since 15–23 are all taken.
        /// </summary>
        EnterFunc = 17,
        ExitFunc = 18,

        /// <summary>
        /// 錯誤紀錄.
        /// </summary>
        ErrorLog = 19,

        /// <summary>
        /// 資訊異常紀錄.
        /// </summary>
        InfoLog = 20,

        /// <summary>
        /// Uninstall.
        /// </summary>
        Uninstall = 21,

        /// <summary>
        /// 模組啟動.
        /// </summary>
        Active = 22,

        /// <summary>
        /// 設定.
        /// </summary>
        Set = 23
    }

    /// <summary>
    /// BI事件page(僅在BITracking.Page使用).
    /// </summary>
    public enum BI_PAGES
    {
        /// <summary>
        /// 未知的頁面.
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// OOBE API 安裝.
        /// </summary>
        OOBE_API = 1,

        /// <summary>
        /// StoreApp 商店首頁.
        /// </summary>
        STORE_HOMEPAGE = 2,

        /// <summary>
        /// StoreApp 輪播廣告.
        /// </summary>
        CAROUSEL = 3,

        /// <summary>
        /// StoreApp Exclusives 區域.
        /// </summary>
        EXCLUSIVES = 4,

        /// <summary>
        /// StoreApp APP Collections 區域.
        /// </summary>
        APP_COLLECTIONS = 5,

        /// <summary>
        /// StoreApp App 子頁面.
        /// </summary>
        APP_SUBPAGE = 6,

        /// <summary>
        /// StoreApp 設定頁面.
        /// </summary>
        SETTING_PAGE = 7,

        /// <summary>
        /// StoreApp 搜尋.
        /// </summary>
        SEARCH_PAGE = 8,

        /// <summary>
        /// StoreApp 帳號.
        /// </summary>
        ACCOUNT = 9,

        /// <summary>
        /// StoreApp 下載紀錄.
        /// </summary>
        HISTORY = 10,

        /// <summary>
        /// MYASUS Store 應用商城-首頁
        /// </summary>
        MYASUS_APPSTORE_HOME = 150,

        /// <summary>
        /// MYASUS Store 應用商城-輪播廣告
        /// </summary>
        MYASUS_APPSTORE_CAROUSEL_AREA = 151,

        /// <summary>
        /// MYASUS Store 應用商城-專區
        /// </summary>
        MYASUS_APPSTORE_EXCLUSIVES_AREA = 152,

        /// <summary>
        /// MYASUS Store 應用商城-App明細
        /// </summary>
        MYASUS_APPSTORE_APP_DETAIL = 153,

        /// <summary>
        /// MYASUS Store 應用商城-搜尋
        /// </summary>
        MYASUS_APPSTORE_SEARCH = 154,

        /// <summary>
        /// MYASUS Store 應用商城-下載紀錄
        /// </summary>
        MYASUS_APPSTORE_APP_HISTORY = 155,

        /// <summary>
        /// MYASUS 客服-主頁
        /// </summary>
        MyBRIVERIA_CUSTOMER_SUPPORT_MAIN = 201,

        /// <summary>
        /// MYASUS 客服-聯絡我們
        /// </summary>
        MYASUS_CUSTOMER_CONTACTASUS = 202,

        /// <summary>
        /// MYASUS 客服-Vpro保修查詢
        /// </summary>
        MYASUS_CUSTOMER_REPAIR_SERVICE = 203,

        /// <summary>
        /// MyBRIVERIA SwmgrService Windows 更新
        /// </summary>
        MYASUS_SWMGER_SERVICE_WU = 300,

        /// <summary>
        /// MyBRIVERIA SwmgrService 必要更新
        /// </summary>
        MYASUS_SWMGER_SERVICE_GB = 301,

        /// <summary>
        /// MyBRIVERIA SwmgrService 再生
        /// </summary>
        MYASUS_SWMGER_SERVICE_ALU = 302,

        /// <summary>
        /// MYASUS 再生-更新
        /// </summary>
        MYASUS_ALU_PACKAGE_UPDATE = 401,

        /// <summary>
        /// MYASUS 再生-可更新區塊
        /// </summary>
        MYASUS_ALU_PACKAGE_AVAILABLE_AREA = 402,

        /// <summary>
        /// MYASUS 再生-更新紀錄區塊
        /// </summary>
        MYASUS_ALU_PACKAGE_HISTORY_AREA = 403,

        /// <summary>
        /// MYASUS 驅動再生-更新
        /// </summary>
        MYASUS_ALU_DRIVER_UPDATE = 451,

        /// <summary>
        /// MYASUS 驅動再生-可更新區塊
        /// </summary>
        MYASUS_ALU_DRIVER_AVAILABLE_AREA = 452,

        /// <summary>
        /// MYASUS 驅動再生-更新紀錄區塊
        /// </summary>
        MYASUS_ALU_DRIVER_HISTORY_AREA = 453,

        /// <summary>
        /// MYASUS 驅動無更新
        /// </summary>
        MYASUS_ALU_NO_UPDATE_AND_LOG = 481,

        /// <summary>
        /// MYASUS 主頁
        /// </summary>
        MYASUS_MAIN = 501,

        /// <summary>
        /// MYASUS 系統診斷-首頁
        /// </summary>
        MYASUS_SYS_DIAGNOSIS_MAIN = 601,

        /// <summary>
        /// MYASUS 系統診斷-報告
        /// </summary>
        MYASUS_SYS_DIAGNOSIS_REPORT = 602,

        /// <summary>
        /// MYASUS 系統診斷-完成
        /// </summary>
        MYASUS_SYS_DIAGNOSIS_FINSH = 603,

        /// <summary>
        /// MYASUS 硬體檢測
        /// </summary>
        MYASUS_HARDWARE_MAIN = 700,

        /// <summary>
        /// MYASUS 優化-硬體設定
        /// </summary>
        MYASUS_OPTIMIZATION_HW_SETTINGS = 701,

        /// <summary>
        /// MYASUS 系統設定
        /// </summary>
        MYASUS_SETTINGS = 800,

        /// <summary>
        /// MYASUS 系統設定-一般
        /// </summary>
        MYASUS_SETTING_GENERAL = 801,

        /// <summary>
        /// MYASUS 系統設定-關於
        /// </summary>
        MYASUS_SETTING_ABOUT = 802,

        /// <summary>
        /// MYASUS 訊息中心
        /// </summary>
        MYASUS_MESSAGE_NEWS = 901,

        /// <summary>
        /// MYASUS 會員中心-帳號
        /// </summary>
        MYASUS_MEMBER_CENTER_ACCOUNT = 1001,

        /// <summary>
        /// MYASUS 會員中心-產品
        /// </summary>
        MYASUS_MEMBER_CENTER_PRODUCT = 1002,

        /// <summary>
        /// MYASUS 使用教學.
        /// </summary>
        MYASUS_TOTURIAL_MAIN = 1101,

        /// <summary>
        /// MYASUS 智慧小管家 hello
        /// </summary>
        MYASUS_HELLO = 1200,

        /// <summary>
        /// MYASUS 智慧小管家 hello 完成頁
        /// </summary>
        MYASUS_HELLO_COMPLETE = 1201,

        /// <summary>
        /// MYASUS 智慧小管家 hello 未完成頁
        /// </summary>
        MYASUS_HELLO_INCOMPLETE = 1202,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD navigation 操作模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_NAVIGATION_HANDLE = 10000,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 亮度模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_BRIGHTNESS_MODULE = 10001,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD navigation 設定.
        /// </summary>
        SCREENXPERT_SCREENPAD_NAVIGATION_SETTINGS = 10002,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 桌布模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_WALLPAPER_MODULE = 10003,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 螢幕配置模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_LAUNCHER_PIN_UNPIN_MODULE = 10010,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD taskview 模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_TASKVIEW_MODULE = 10011,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD window mover 模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_WINDOWMOVER_MODULE = 10012,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD ModeSwitch 模組.
        /// </summary>
        SCREENXPERT_SCREENPAD_MODESWITCH_MODULE = 10013,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 服務-resume after reboot
        /// </summary>
        SCREENXPERT_SCREENPAD_SERVICE_RESUME_REBOOT = 10050,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 服務-F6開關
        /// </summary>
        SCREENXPERT_SCREENPAD_SERVICE_F6 = 10051,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-SCREENPAD 服務-事件監聽
        /// </summary>
        SCREENXPERT_SCREENPAD_SERVICE_MONITOR = 10052,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS
        /// </summary>
        SCREENXPERT_QUICKKEYS_LAUNCHAPP = 11000,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS-點取群組(處理錯誤)
        /// </summary>
        SCREENXPERT_QUICKKEYS_GROUP_USE = 11001,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS-快捷鍵編輯(處理錯誤)
        /// </summary>
        SCREENXPERT_QUICKKEYS_GROUP_KEY_EDIT = 11002,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS-點取快捷鍵編輯(添加)
        /// </summary>
        SCREENXPERT_QUICKKEYS_GROUP_ADD_KEY_EDIT = 11003,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS-點取快捷鍵編輯(修改)
        /// </summary>
        SCREENXPERT_QUICKKEYS_GROUP_MODIFY_KEY_EDIT = 11004,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS-連結和取消連結程式
        /// </summary>
        SCREENXPERT_QUICKKEYS_LINK_AND_UNLINK_APP = 11005,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS 群組下拉清單
        /// </summary>
        SCREENXPERT_QUICKKEYS_GROUP_LIST = 11006,

        /// <summary>
        /// 螢幕特控台 SCREENXPERT-QUICKKEYS 錯誤資訊.
        /// </summary>
        SCREENXPERT_QUICKKEYS_ERROR_LOG = 11007,

        /// <summary>
        /// 螢幕特控台 Office功能 PPT首頁.
        /// </summary>
        SCREENXPERT_OFFICE_PPT_MAIN = 11100,

        /// <summary>
        /// 螢幕特控台 Office功能 PPT導航.
        /// </summary>
        SCREENXPERT_OFFICE_PPT_NAVIGATION = 11101,

        /// <summary>
        /// 螢幕特控台 Office功能 PPT一般功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_PPT_FUNC_NORMAL = 11102,

        /// <summary>
        /// 螢幕特控台 Office功能 PPT圖片功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_PPT_FUNC_PICTURE = 11103,

        /// <summary>
        /// 螢幕特控台 Office功能 PPT異常操作.
        /// </summary>
        SCREENXPERT_OFFICE_PPT_EXCEPTION = 11104,

        /// <summary>
        /// 螢幕特控台 Office功能 Word首頁.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_MAIN = 11200,

        /// <summary>
        /// 螢幕特控台 Office功能 Word導航.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_NAVIGATION = 11201,

        /// <summary>
        /// 螢幕特控台 Office功能 Word首頁常用功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_FUNC_HOME = 11202,

        /// <summary>
        /// 螢幕特控台 Office功能 Word插入功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_FUNC_INSERT = 11203,

        /// <summary>
        /// 螢幕特控台 Office功能 Word 檢視功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_FUNC_VIEW = 11204,

        /// <summary>
        /// 螢幕特控台 Office功能 Word圖片功能設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_FUNC_PICTURE = 11205,

        /// <summary>
        /// 螢幕特控台 Office功能 Word異常操作.
        /// </summary>
        SCREENXPERT_OFFICE_WORD_EXCEPTION = 11206,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel首頁.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_MAIN = 11300,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel導航.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_NAVIGATION = 11301,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel首頁設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_FUNC_HOME = 11302,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel公式設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_FUNC_FORMULA = 11303,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel版面配置設定頁面.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_FUNC_FREEZE = 11304,

        /// <summary>
        /// 螢幕特控台 Office功能 Excel異常操作.
        /// </summary>
        SCREENXPERT_OFFICE_EXCEL_EXCEPTION = 11305,

        /// <summary>
        /// 螢幕特控台 手寫語言設定啟動
        /// </summary>
        SCREENXPERT_HANDWRITING_LANG_SET_START = 11400,

        /// <summary>
        /// 螢幕特控台 手寫首頁
        /// </summary>
        SCREENXPERT_HANDWRITING_MAIN = 11401,

        /// <summary>
        /// 螢幕特控台 手寫語言設定
        /// </summary>
        SCREENXPERT_HANDWRITING_LANG_SET = 11402,

        /// <summary>
        /// 螢幕特控台 手寫錯誤紀錄
        /// </summary>
        SCREENXPERT_HANDWRITING_ERROR_LOG = 11403,

        /// <summary>
        /// 螢幕特控台-數字小鍵盤
        /// </summary>
        SCREENXPERT_NUMBERPAD = 11500,

        /// <summary>
        /// 螢幕特控台-橋接服務
        /// </summary>
        SCREENXPERT_ASUSBRIDGE_BRIDGE_SERVICE = 11600,

        /// <summary>
        /// 螢幕特控台-特控台服務
        /// </summary>
        SCREENXPERT_BRIVERIA_FEATURESERVICE_ERROR_LOG = 11700,

        /// <summary>
        /// 螢幕特控台-初始設定服務
        /// </summary>
        SCREENXPERT_BRIVERIA_INITIAL_SERVICE = 11800,
    }

    /// <summary>
    /// The codes are sparse: 0, 3, 10 and 13, then a consecutive run 30–32. Integers between them,
    /// such as 4 or 20, belong to no member.
    /// </summary>
    public enum BITrackingProductTypes
    {
        /// <summary>
        /// 未知的裝置類型
        /// </summary>
        PRODUCT_TYPE_UNKNOWN = 0,

        /// <summary>
        /// 桌機.
        /// </summary>
        PRODUCT_TYPE_DESKTOP = 3,

        /// <summary>
        /// 筆電.
        /// </summary>
        PRODUCT_TYPE_NOTEBOOK = 10,

        /// <summary>
        /// AIO.
        /// </summary>
        PRODUCT_TYPE_ALL_IN_ONE = 13,

        /// <summary>
        /// Tablet.
        /// </summary>
        PRODUCT_TYPE_TABLET = 30,

        /// <summary>
        /// Convertible.
        /// </summary>
        PRODUCT_TYPE_CONVERTIBLE = 31,

        /// <summary>
        /// Detachable.
        /// </summary>
        PRODUCT_TYPE_DETACHABLE = 32,
    }

    /// <summary>
    /// Only 3 and 5 are defined, and no member has the value 0.
    /// </summary>
    public enum DEFAULT_APPID
    {
        /// <summary>
        /// MyBRIVERIA
        /// </summary>
        MyBRIVERIA = 3,

        /// <summary>
        /// 通用於所有平台.
        /// </summary>
        General = 5
    }
}
