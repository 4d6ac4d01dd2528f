using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;

using LibPensoft.Win32;

namespace LibPensoft
{
    public class PensoftAPI
    {
        #region public enum
        // Pensoft 画面上の位置
        public enum ePensoftToolBarLocation
        {
            eFixedOnLeft = 1,
            eFixedOnRight = 2,
            eFixedOnLeftWithAutoHide = 3,
            eFixedOnRighWithAutoHide = 4,
            eFloatedOnMybeLeft = 5,
            eFloatedOnMybeRight = 6,

            eDummy = 99
        };

        // PS Tool状態
        public enum ePSToolStatus
        {
            eActive = 1,
            eActiveWithPensoftMode = 2,
            eNotActive = 3,
            eUnknown = 4,

            eDummy = 99
        }

        // PS Tool制御コマンド
        public enum ePSToolControlCommand
        {
            ePreSheet = 1,
            eNextSheet = 2,
            eAllowPointer = 3,
            ePenPointer = 4,
            eEraserPointer = 5,
            eExecPensoft = 6,
            eEndSlideshow = 7,
            eBnClickedButtonQuit = 8,
            eToSlideShow = 9,

            eDummy = 99
        }

        // Pensoft 制御コマンド
        public enum ePensoftControlCommand
        {
            /// <summary>
            /// Values are not contiguous (1-2, 11-13, 21-60, 80-83, 101-103).
            /// PensoftCommandFromIndex maps list positions 0-44 onto them.
            /// </summary>
            eSelectPen = 1,
            eSelectCustomPen = 2,
            eSelectEraser1 = 11,
            eSelectEraser2 = 12,
            eSelectEraser3 = 13,
            eUndo = 21,
            eRedo = 22,
            eShowHideToolbar = 23,
            eSelect = 24,
            eScreen = 25,
            eOpen = 26,
            eSave = 27,
            eTemplate = 28,
            eImportData = 29,
            ePrintCurrentSheet = 30,
            ePrintAllSheet = 31,
            eDelete = 32,
            eSetting = 33,
            eEnlarge = 34,
            eReduce = 35,
            eSelectNextSheet = 36,
            eSelectPrevSheet = 37,
            eSmallWindow = 38,
            eQuitApp = 39,
            eTransModeOnOff = 40,
            eMagnify = 41,
            eShowSheetThumbnail = 42,
            eSelectDrawObject = 43,
            eSelectFigurePen = 44,
            eTextBox = 45,
            eOpenAsNewDocument = 46,
            eOpenAsAddDocument = 47,
            eOpenAsNewAfterDownload = 48,
            eOpenAsAddAfterDownload = 49,
            eSaveAsNewFile = 50,
            eSaveAsSameFile = 51,
            eSaveAsPDFFile = 52,
            eSaveAndUpload = 53,
            eSaveAsPDFFileAndUpload = 54,
            eInsertImage = 55,
            eInsertImageFile = 56,
            eInsertScreenCapture = 57,
            eInsertDownloadedImage = 58,
            eSplitScreenMode = 59,
            eSelectLineMode = 60,

            ePanScrollRelative = 101,
            ePanScrollAbsolute = 102,
            eZoom = 103,
			eRebootPensoft = 80,
            eJpeg2Pensoft = 81,
            eExecPensoft = 82,
			eExecTransPensoft = 83,

            eDummy = 99
        };

        // Pensoft Pen Type 
        public enum ePensoftControlPenType
        {
            /// <summary>
            /// Type, size and color use separate bit ranges so that PensoftPenType can OR them into
            /// one option word.
            /// </summary>
            eNormalPen = 0x00000000,
            eTransparentPen = unchecked((int)0x80000000),
        }

        // Pensoft Pen Size
        public enum ePensoftControlPenSize
        {
            eUltraThinLine = 0x00000000,
            eThinLine = 0x00010000,
            eNormalLine = 0x00020000,
            eBoldLine = 0x00030000,
            eUltraBoldLine = 0x00040000,
        }

        // Pensoft Pen Color
        public enum ePensoftControlPenColor
        {
            eBlack = 0x000000,
            eRed = 0x000001,
            eBlue = 0x000002,
            eGreen = 0x000003,
            eYellow = 0x000004,
            eWhite = 0x000005,
        }

        // Custom Save Button Save Mode
        public enum ePensoftCustomSaveButtonSaveMode
        {
            ePathForFile = 0,   // 保存ファイル名を指定
            ePathForDirectory,  // フォルダ名のみ指定 factory defaultなファイル名が使用される

        }

        // Custom Save Button Save Format
        public enum ePensoftCustomSaveButtonSaveFormat
        {
            ePdf = 0,   // PDFを保存するボタン
            eSws,   //SWSを保存するボタン（ただし、SharpPenのドキュメントを閉じないように保存します）
        }

        // Custom Save Button WaitCommand
        public enum ePensoftCustomSaveButtonWaitCommand
        {
            eNotWaitProcess = 0,	// command exec & return
            eWaitProcess,		// command exec & wait until done.
            eSmallWindowAndWaitProcess,	// command exec with SmallWindow & wait until done. 
        }

        // Custom Save Button Visibled in SubMenu
        public enum ePensoftCustomSaveButtonVisibledInSubMenu
        {
            eVisibled = 0,	// Visibled in SubMenu
            eInvisibled = 1,	// Not Visibled in SubMenu
        }

        // Custom Save Button Board Type
        public enum ePensoftCustomSaveButtonBoardType
        {
            eAllBoards = 0,			// White and transparent
            eWhiteBoardOnly = 1,		// White
            eTransparentBoardOnly = 2,	// transparent

        }

        #endregion

        private const string _pPensoftToolbarClassName = "SHARP_PenSoftware_ToolBarWnd";

        private const string _pPensoftSubClassName = "AfxWnd80u";

        private const string _pPSToolbarClassName = "SHARP_PresentationSupportCtrlDlg";

        private const string _pPensoftRegRootHKLM = @"SOFTWARE\SHARP\PenSoftware";
        private const string _pPensoftExRegRootHKLM = @"SOFTWARE\SHARP\PenSoftwareEx";
        private const string _pPensoftRegRootHKCU = @"SOFTWARE\SHARP\PenSoftware";

        #region public methods

        // 初期化
        public static void Initialize()
        {
            // Repeated calls keep the existing handler. Only the first call, or the first after
            // Shutdown, creates and starts one.
            if (_requestHandler == null) {
                _requestHandler = new RequestHandler();
                _requestHandler.Start();
            }
        }

        public static void Shutdown()
        {
            // After this, PensoftRemote, PSToolRemote and PasteBitmapToPensoft return false, and
            // queued requests are dropped, until Initialize runs again.
            if (_requestHandler != null) {
                _requestHandler.Stop();
                _requestHandler = null;
            }
        }

        // Pensoft JPEG path
        public static string GetPensoftJPEGFolderPath()
        {
            // CommonApplicationData is per machine, so all users share this folder.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(folder, @"Sharp\PenSoftware\JPEG");
        }

        // Pensoft module path
        public static string GetPensoftExecutablePath()
        {
            return Path.Combine(PathUtil.GetHKLMRegistory(_pPensoftRegRootHKLM, "InstallFolder"), "SharpPen.exe");
        }

        // Pensoft起動要求
        public static void ExecPensoft(bool sync)
        {
            // With sync false the request is queued on the handler and silently dropped if
            // Initialize has not run. With sync true it runs on the calling thread, with or
            // without a handler.
            if (!sync) {
                if (_requestHandler != null) {
                    _requestHandler.RequestExecPensoft();
                }
            }
            else {
                RequestHandler.ExecPensoft();
            }
        }

        // Transparent Pensoft起動要求
        public static void ExecTransparentPensoft(bool sync)
        {
            // Same queue-or-run-now split as ExecPensoft.
            if (!sync) {
                if (_requestHandler != null) {
                    _requestHandler.RequestExecTransparentPensoft();
                }
            }
            else {
                RequestHandler.ExecTransparentPensoft();
            }
        }

        // Pensoft終了要求
        public static void TerminatePensoft(bool sync)
        {
            // Same queue-or-run-now split as ExecPensoft.
            if (!sync) {
                if (_requestHandler != null) {
                    _requestHandler.RequestTerminatePensoft();
                }
            }
            else {
                RequestHandler.TerminatePensoft();
            }
        }

        // Pensoft再起動要求
        public static void RebootPensoft(bool sync)
        {
            // Same queue-or-run-now split as ExecPensoft.
            if (!sync) {
                if (_requestHandler != null) {
                    _requestHandler.RequestRebootPensoft();
                }
            }
            else {
                RequestHandler.RebootPensoft();
            }
        }

        public static bool PensoftRemote(ePensoftControlCommand command, uint option)
        {
            bool isSucceeded = false;
            // With no handler nothing is sent and false is returned.
            if (_requestHandler != null) {
                isSucceeded = _requestHandler.PensoftRemote(command, option);
            }
            return isSucceeded;
        }

        // Pensoftへのビットマップ貼り付け要求
        public static bool PasteBitmapToPensoft(Bitmap bmpSource)
        {
            bool isSucceeded = false;
            // With no handler the bitmap is not sent and false is returned.
            if (_requestHandler != null) {
                isSucceeded = _requestHandler.PasteBitmapToPensoft(bmpSource);
            }
            return isSucceeded;
        }

        //  Pensoftのウィンドウを検索
        public static IntPtr FindPensoftWindow()
        {
            // Board window class names come from the per-user PenSoftware key. A missing or empty
            // name is not searched for.
            string whiteBoardClass = PathUtil.GetHKCURegistory(_pPensoftRegRootHKCU, "strWhiteBoardClass");
            string alphaBoardClass = PathUtil.GetHKCURegistory(_pPensoftRegRootHKCU, "strAlphaBoardClass");

            IntPtr hWnd = IntPtr.Zero;
            if ((whiteBoardClass != null) && (0 < whiteBoardClass.Length)) {
                hWnd = User32.FindWindow(whiteBoardClass, null);
            }
            // The whiteBoardClass window is preferred; alphaBoardClass is tried only when that
            // search finds nothing.
            if ((hWnd == IntPtr.Zero) && (alphaBoardClass != null) && (0 < alphaBoardClass.Length)) {
                hWnd = User32.FindWindow(alphaBoardClass, null);
            }

            return hWnd;
        }

        //  Pensoftのツールバーウィンドウを検索
        public static IntPtr FindPensoftToolbarWindow()
        {
            return User32.FindWindow(_pPensoftToolbarClassName, null);
        }

        // Pensoft動作中の調査
        public static bool IsPensoftRunning()
        {
            // Both the toolbar and a board window must exist; either one alone counts as not
            // running.
            if (FindPensoftToolbarWindow() == IntPtr.Zero || FindPensoftWindow() == IntPtr.Zero) {
                return false;
            }
            return true;
        }

        // PSTool要求送信
        public static bool PSToolRemote(ePSToolControlCommand command)
        {
            bool isSucceeded = false;
            if (_requestHandler != null) {
                isSucceeded = _requestHandler.PSToolRemote(command);
            }
            return isSucceeded;
        }


        //  PSToolのウィンドウを検索
        public static IntPtr FindPSToolWindow()
        {
            return User32.FindWindow(_pPSToolbarClassName, null);
        }

        // PSTool動作中の調査
        public static bool IsPSToolActive()
        {
            IntPtr hWnd;
            // The handle from the private overload is discarded.
            return IsPSToolActive(out hWnd);
        }

        // PSTool動作中の調査
        private static bool IsPSToolActive(out IntPtr hWndPSTool)
        {
            // 実行中のPS Tool検索
            IntPtr hWndPSToolSub = FindPSToolWindow();

            // 実行中のPS Tool表示検索
            if ((hWndPSToolSub != IntPtr.Zero) && User32.IsWindowVisible(hWndPSToolSub)) {
                hWndPSTool = hWndPSToolSub;
                return true;
            }
            else {
                hWndPSTool = hWndPSToolSub;
                return false;
            }
        }
        // PSTool状態取得
        public static ePSToolStatus GetPSToolStatus()
        {
            // PS Tool表示中判定
            IntPtr hWndPSTool;
            if (!IsPSToolActive(out hWndPSTool)) {
                if (hWndPSTool != IntPtr.Zero) {
                    return ePSToolStatus.eNotActive;
                }
                else {
                    return ePSToolStatus.eUnknown;
                }
            }

            // 倍率コントロールの状態取得(※Page Mode不明な場合は、倍率コントロール無効状態で実行中になっている)
            IntPtr hWndMagnificationScroll = User32.GetDlgItem(hWndPSTool, 1008);
            // A visible control gives eActiveWithPensoftMode, a hidden one eActive, and a missing
            // one eUnknown.
            if (hWndMagnificationScroll != IntPtr.Zero) {
                if (User32.IsWindowVisible(hWndMagnificationScroll)) {
                    return ePSToolStatus.eActiveWithPensoftMode;
                }
                else {
                    return ePSToolStatus.eActive;
                }
            }
            else {
                return ePSToolStatus.eUnknown;
            }
        }

        // Pensoft custom Save Buttonの登録（Specificationに記載の制約あり）
        public static bool RegisterCustomSaveButton(CustomSaveButtonInfo info)
        {
            string subKeyName;
            CustomSaveButtonInfo registeredInfo = null;
            // 有効な番号をサーチ
            if (!FindCustomSaveButtonRegisteredInfo(info.CommandId, out subKeyName, ref registeredInfo)) {
                // 00, 01, 02, ... の順にFreeな番号を探す
                RegistryKey keyRegRoot = null;
                // Probe SaveFile00 to SaveFile99 and take the first number that has no key. If all
                // 100 exist, subKeyName stays null and registration returns false.
                for (int i = 0; i <= 99; ++i) {
                    try {
                        // D2 pads to two digits, so 7 gives "SaveFile07".
                        string candidateKeyName = "SaveFile" + i.ToString("D2");
                        keyRegRoot = Registry.LocalMachine.OpenSubKey(_pPensoftExRegRootHKLM + @"\" + candidateKeyName);
                        if (keyRegRoot != null) {
                            // The finally block still closes the probed key before the next number
                            // is tried.
                            continue;
                        }
                        subKeyName = candidateKeyName;
                        break;
                    }
                    catch {
                    }
                    finally {
                        if (keyRegRoot != null) {
                            keyRegRoot.Close();
                            keyRegRoot = null;
                        }
                    }
                }
            }
            if (subKeyName == null) {
                return false;
            }

            //　Registryに登録
            RegistryKey keySaveFile = null;
            try {
                // Creates the slot if absent, or opens the reused one so its values are
                // overwritten. Any failure writing under HKLM is swallowed and reported as false.
                keySaveFile = Registry.LocalMachine.CreateSubKey(_pPensoftExRegRootHKLM + @"\" + subKeyName);
                if (SaveCustomSaveButtonRegisteredInfo(keySaveFile, info)) {
                    return true;
                }
            }
            catch {
            }
            finally {
                if (keySaveFile != null) {
                    keySaveFile.Close();
                    keySaveFile = null;
                }
            }

            return false;
        }

        // Pensoft custom Save Buttonの削除
        public static bool UnregisterCustomSaveButton(string commandId)
        {
            RegistryKey keySaveFile = null;
            try {
                string subKeyName;
                CustomSaveButtonInfo info = null;
                if (FindCustomSaveButtonRegisteredInfo(commandId, out subKeyName, ref info)) {
                    string keyName = _pPensoftExRegRootHKLM + @"\" + subKeyName;
                    // Removes the whole slot, which frees its number for the next registration.
                    Registry.LocalMachine.DeleteSubKeyTree(keyName);
                    return true;    
                }
            }
            catch {
            }
            finally {
                if (keySaveFile != null) {
                    keySaveFile.Close();
                }
            }

            return false;       
        }
        
        // Pensoft custom Save Buttonが登録済みか調査
        public static bool IsCustomSaveButtonRegistered(string commandId)
        {
            string subKeyName;
            CustomSaveButtonInfo info = null;
            return FindCustomSaveButtonRegisteredInfo(commandId, out subKeyName, ref info);
        }

        private static bool FindCustomSaveButtonRegisteredInfo(string commandId, out string subKeyName, ref CustomSaveButtonInfo info)
        {
            RegistryKey keyRegRoot = null;
            RegistryKey keySaveFile = null;

            subKeyName = null;
            // A null or empty id never matches, and the registry is not read.
            if (commandId == null || commandId.Length == 0) {
                return false;
            }

            try {
                // If the PenSoftwareEx key is absent, OpenSubKey returns null and the next call
                // throws. The outer catch turns that into false.
                keyRegRoot = Registry.LocalMachine.OpenSubKey(_pPensoftExRegRootHKLM);
                string[] subKeys = keyRegRoot.GetSubKeyNames();
                if (subKeys != null) {
                    // Only keys whose names start with SaveFile are checked, ignoring case as the
                    // registry does. The first one whose CommandID matches wins, so later
                    // duplicates are never reached.
                    foreach (string subKeyNameCandidate in subKeys) {
                        if (subKeyNameCandidate.StartsWith("SaveFile", StringComparison.OrdinalIgnoreCase)) {
                            try {
                                keySaveFile = keyRegRoot.OpenSubKey(subKeyNameCandidate);
                                if (GetCustomSaveButtonRegisteredInfo(keySaveFile, commandId, ref info)) {
                                    subKeyName = subKeyNameCandidate;
                                    return true;
                                }
                            }
                            catch {
                            }
                            finally {
                                if (keySaveFile != null) {
                                    keySaveFile.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch {
            }
            finally {
                if (keyRegRoot != null) {
                    keyRegRoot.Close();
                }
            }

            return false;
        }
        
        /// <summary>
        /// Returns true when the key's CommandID equals commandId by exact, case-sensitive
        /// comparison. A non-null info is overwritten from the key; a null info makes this a pure
        /// match test.
        /// </summary>
        private static bool GetCustomSaveButtonRegisteredInfo(RegistryKey key, string commandId, ref CustomSaveButtonInfo info)
        {
            string sCommandId = (string)key.GetValue("CommandID");
            // A missing CommandID reads as null and so never equals a non-empty id.
            if (commandId != sCommandId) {
                return false;
            }

            if (info != null) {
                string savePath = (string)key.GetValue("SavePath");
                string commandLine = (string)key.GetValue("CommandLine");
                string title = (string)key.GetValue("Title");
                string icon = (string)key.GetValue("Icon");
                string smallIcon = (string)key.GetValue("SmallIcon");

                ePensoftCustomSaveButtonSaveMode saveMode = ePensoftCustomSaveButtonSaveMode.ePathForFile;
                ePensoftCustomSaveButtonSaveFormat saveFormat = ePensoftCustomSaveButtonSaveFormat.ePdf;
                ePensoftCustomSaveButtonWaitCommand waitCommand = ePensoftCustomSaveButtonWaitCommand.eNotWaitProcess;
                ePensoftCustomSaveButtonVisibledInSubMenu visibledInSubMenu = ePensoftCustomSaveButtonVisibledInSubMenu.eVisibled;
                ePensoftCustomSaveButtonBoardType boardType = ePensoftCustomSaveButtonBoardType.eAllBoards;

                // Missing values default to 0. The cast throws if a value is stored as anything
                // but a DWORD, and the caller then skips the slot. Numbers outside the enum keep
                // the first member.
                int tempSaveMode = (int)key.GetValue("SaveMode", 0);
                switch (tempSaveMode)
                {
                case (int)ePensoftCustomSaveButtonSaveMode.ePathForFile:
                case (int)ePensoftCustomSaveButtonSaveMode.ePathForDirectory:
                    saveMode = (ePensoftCustomSaveButtonSaveMode)tempSaveMode;
                    break;
                }
                
                int tempSaveFormat = (int)key.GetValue("SaveFormat", 0);
                switch (tempSaveFormat)
                {
                case (int)ePensoftCustomSaveButtonSaveFormat.ePdf:
                case (int)ePensoftCustomSaveButtonSaveFormat.eSws:
                    saveFormat = (ePensoftCustomSaveButtonSaveFormat)tempSaveFormat;
                    break;
                }
                
                int tempWaitCommand = (int)key.GetValue("WaitCommand", 0);
                switch (tempWaitCommand)
                {
                case (int)ePensoftCustomSaveButtonWaitCommand.eNotWaitProcess:
                case (int)ePensoftCustomSaveButtonWaitCommand.eWaitProcess:
                case (int)ePensoftCustomSaveButtonWaitCommand.eSmallWindowAndWaitProcess:
                    waitCommand = (ePensoftCustomSaveButtonWaitCommand)tempWaitCommand;
                    break;
                }
                
                // The submenu flag is stored under the name Hide: 0 means shown, 1 means hidden.
                int tempVisibledInSubMenu = (int)key.GetValue("Hide", 0);
                switch (tempVisibledInSubMenu)
                {
                case (int)ePensoftCustomSaveButtonVisibledInSubMenu.eVisibled:
                case (int)ePensoftCustomSaveButtonVisibledInSubMenu.eInvisibled:
                    visibledInSubMenu = (ePensoftCustomSaveButtonVisibledInSubMenu)tempVisibledInSubMenu;
                    break;
                }


                int tempBoardType = (int)key.GetValue("BoardType", 0);
                switch (tempBoardType)
                {
                case (int)ePensoftCustomSaveButtonBoardType.eAllBoards:
                case (int)ePensoftCustomSaveButtonBoardType.eWhiteBoardOnly:
                case (int)ePensoftCustomSaveButtonBoardType.eTransparentBoardOnly:
                    boardType = (ePensoftCustomSaveButtonBoardType)tempBoardType;
                    break;
                }

                info.CommandId = commandId;
                info.SaveMode = saveMode;
                info.SavePath = savePath;
                info.SaveFormat = saveFormat;
                info.CommandLine = commandLine;
                info.WaitCommand = waitCommand;
                info.Title = title;
                info.Icon = icon;
                info.SmallIcon = smallIcon;
                info.VisibledInSubMenu = visibledInSubMenu;
                info.BoardType = boardType;
                
                
            }

            return true;
        }

        /// <summary>
        /// Always returns true; write failures surface as exceptions for the caller's catch.
        /// </summary>
        private static bool SaveCustomSaveButtonRegisteredInfo(RegistryKey key, CustomSaveButtonInfo info)
        {
            // Null strings are written as empty strings, so every value exists after a save.
            SaveStringInRegistry(key, "CommandID", info.CommandId);
            SaveStringInRegistry(key, "SavePath", info.SavePath);
            SaveStringInRegistry(key, "CommandLine", info.CommandLine);
            SaveStringInRegistry(key, "Title", info.Title);
            SaveStringInRegistry(key, "Icon", info.Icon);
            SaveStringInRegistry(key, "SmallIcon", info.SmallIcon);
            // Enums are stored as DWORDs so that the reader's int casts succeed.
            key.SetValue("SaveMode", (int)info.SaveMode, RegistryValueKind.DWord);
            key.SetValue("SaveFormat", (int)info.SaveFormat, RegistryValueKind.DWord);
            key.SetValue("WaitCommand", (int)info.WaitCommand, RegistryValueKind.DWord);
            key.SetValue("Hide", (int)info.VisibledInSubMenu, RegistryValueKind.DWord);
            key.SetValue("BoardType", (int)info.BoardType, RegistryValueKind.DWord);

            return true;
        }

        private static void SaveStringInRegistry(RegistryKey key, string name, string value)
        {
            key.SetValue(name, (value != null) ? value : "", RegistryValueKind.String);
        }
        #endregion

        #region enum/parameter utilities
        // PensoftのPen Type からEnumへの変換
        public static ePensoftControlPenType PensoftPenTypeFromIndex(int nIndex)
        {
            // Index 0 or 1 selects the type flag; anything else throws ArgumentException.
            switch (nIndex) {
                case 0:
                    return ePensoftControlPenType.eNormalPen;

                case 1:
                    return ePensoftControlPenType.eTransparentPen;

                default:
                    throw new System.ArgumentException("Parameter is Outof Ranges", "nIndex");
            }
        }

        // Pensoft動作中の場合、PensoftツールバーのRectangleを返す
        public static ePensoftToolBarLocation GetPensoftToolbarLocation(out Rectangle toolbarRect)
        {
            // When not running the rectangle is Empty, so callers should check it before use.
            if (!IsPensoftRunning()) {
                toolbarRect = System.Drawing.Rectangle.Empty;
            }
            else {
                IntPtr hWnd = FindPensoftToolbarWindow();
                RECT rect;
                User32.GetWindowRect(hWnd, out rect);
                // RECT holds edges while Rectangle wants a size, so left 10 and right 110 give
                // width 100.
                toolbarRect = new System.Drawing.Rectangle(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
            }
            return ePensoftToolBarLocation.eDummy;
        }

        // PensoftのPen サイズからEnumへの変換
        public static ePensoftControlPenSize PensoftPenSizeFromIndex(int nIndex)
        {
            // Index 0-4 maps to index << 16, so 2 gives 0x00020000; anything else throws.
            switch (nIndex) {
                case 0:
                    return ePensoftControlPenSize.eUltraThinLine;

                case 1:
                    return ePensoftControlPenSize.eThinLine;

                case 2:
                    return ePensoftControlPenSize.eNormalLine;

                case 3:
                    return ePensoftControlPenSize.eBoldLine;

                case 4:
                    return ePensoftControlPenSize.eUltraBoldLine;

                default:
                    throw new System.ArgumentException("Parameter is Outof Ranges", "nIndex");
            }
        }

        // PensoftのPenカラーからEnumへの変換
        public static ePensoftControlPenColor PensoftPenColorFromIndex(int nIndex)
        {
            // Index 0-5 maps directly to color codes 0-5; anything else throws.
            switch (nIndex) {
                case 0:
                    return ePensoftControlPenColor.eBlack;

                case 1:
                    return ePensoftControlPenColor.eRed;

                case 2:
                    return ePensoftControlPenColor.eBlue;

                case 3:
                    return ePensoftControlPenColor.eGreen;

                case 4:
                    return ePensoftControlPenColor.eYellow;

                case 5:
                    return ePensoftControlPenColor.eWhite;

                default:
                    throw new System.ArgumentException("Parameter is Outof Ranges", "nIndex");
            }
        }

        /// <summary>
        /// Positions 0-44 map in list order; other values throw ArgumentException.
        /// </summary>
        public static ePensoftControlCommand PensoftCommandFromIndex(int nIndex)
        {
            switch (nIndex) {
                case 0:
                    return ePensoftControlCommand.eSelectPen;

                case 1:
                    return ePensoftControlCommand.eSelectCustomPen;

                case 2:
                    return ePensoftControlCommand.eSelectEraser1;

                case 3:
                    return ePensoftControlCommand.eSelectEraser2;

                case 4:
                    return ePensoftControlCommand.eSelectEraser3;

                case 5:
                    return ePensoftControlCommand.eUndo;

                case 6:
                    return ePensoftControlCommand.eRedo;

                case 7:
                    return ePensoftControlCommand.eShowHideToolbar;

                case 8:
                    return ePensoftControlCommand.eSelect;

                case 9:
                    return ePensoftControlCommand.eScreen;

                case 10:
                    return ePensoftControlCommand.eOpen;

                case 11:
                    return ePensoftControlCommand.eSave;

                case 12:
                    return ePensoftControlCommand.eTemplate;

                case 13:
                    return ePensoftControlCommand.eImportData;

                case 14:
                    return ePensoftControlCommand.ePrintCurrentSheet;

                case 15:
                    return ePensoftControlCommand.ePrintAllSheet;

                case 16:
                    return ePensoftControlCommand.eDelete;

                case 17:
                    return ePensoftControlCommand.eSetting;

                case 18:
                    return ePensoftControlCommand.eEnlarge;

                case 19:
                    return ePensoftControlCommand.eReduce;

                case 20:
                    return ePensoftControlCommand.eSelectNextSheet;

                case 21:
                    return ePensoftControlCommand.eSelectPrevSheet;

                case 22:
                    return ePensoftControlCommand.eSmallWindow;

                case 23:
                    return ePensoftControlCommand.eQuitApp;

                case 24:
                    return ePensoftControlCommand.eTransModeOnOff;

                case 25:
                    return ePensoftControlCommand.eMagnify;

                case 26:
                    return ePensoftControlCommand.eShowSheetThumbnail;

                case 27:
                    return ePensoftControlCommand.eSelectDrawObject;

                case 28:
                    return ePensoftControlCommand.eSelectFigurePen;

                case 29:
                    return ePensoftControlCommand.eTextBox;

                case 30:
                    return ePensoftControlCommand.eOpenAsNewDocument;

                case 31:
                    return ePensoftControlCommand.eOpenAsAddDocument;

                case 32:
                    return ePensoftControlCommand.eOpenAsNewAfterDownload;

                case 33:
                    return ePensoftControlCommand.eOpenAsAddAfterDownload;

                case 34:
                    return ePensoftControlCommand.eSaveAsNewFile;

                case 35:
                    return ePensoftControlCommand.eSaveAsSameFile;

                case 36:
                    return ePensoftControlCommand.eSaveAsPDFFile;

                case 37:
                    return ePensoftControlCommand.eSaveAndUpload;

                case 38:
                    return ePensoftControlCommand.eSaveAsPDFFileAndUpload;

                case 39:
                    return ePensoftControlCommand.eInsertImage;

                case 40:
                    return ePensoftControlCommand.eInsertImageFile;

                case 41:
                    return ePensoftControlCommand.eInsertScreenCapture;

                case 42:
                    return ePensoftControlCommand.eInsertDownloadedImage;

                case 43:
                    return ePensoftControlCommand.eSplitScreenMode;

                case 44:
                    return ePensoftControlCommand.eSelectLineMode;

                default:
                    throw new System.ArgumentException("Parameter is Outof Ranges", "nIndex");
            }
        }
        #endregion

        #region enum/parameter utilities(internal)
        // Make wpram from word
        public static long MakeWParam(ushort l, ushort h)
        {
            // Same packing as MakeLong, with l in the low word and h in the high word.
            return PensoftAPI.MakeLong(l, h);
        }

        // Make long from hiword and loword
        public static long MakeLong(ushort l, ushort h)
        {
            // The arithmetic runs in int before widening, so an h of 0x8000 or more gives a
            // negative long. l=1, h=0x8000 yields -2147483647, not 0x80000001.
            return (((l) & 0xFFFF) | (((h) & 0xFFFF) << 16));
        }

        public static ushort HiWord(long a)
        {
            // Keeps bits 16-31 only, so 0x12345678 gives 0x1234 and any higher bits are dropped.
            return (ushort)((a >> 16) & 0xFFFF);
        }

        public static ushort LoWord(long a)
        {
            // Keeps bits 0-15, so 0x12345678 gives 0x5678.
            return (ushort)(a & 0xFFFF);
        }

        // PensoftのPenParameterをenumから取得
        public static uint PensoftPenType(ePensoftControlPenType type, ePensoftControlPenSize size, ePensoftControlPenColor color)
        {
            // Type (bit 31), size (bits 16-18) and color (bits 0-2) occupy separate bits, so OR
            // merges them without overlap. Transparent, bold and red gives 0x80030001.
            return (uint)type | (uint)size | (uint)color;
        }

        // PensoftのCustomPenParameterをenumと値から取得
        public static uint PensoftCustomPenType(ePensoftControlPenType type, byte size, byte blue, byte green, byte red)
        {
            // Layout is size in bits 24-31, blue 16-23, green 8-15 and red 0-7, with the type flag
            // ORed on top. Bit 31 is shared by the transparent flag and the size byte, so a size
            // of 128 or more also sets it. Normal pen, size 3, red 255 gives 0x030000FF.
            return (uint)type | ((uint)size << 24) | ((uint)blue << 16) | ((uint)green << 8) | (uint)red;
        }
        #endregion

        #region private memberに対するアクセサ
        // RequestHandlerの取得 
        private static RequestHandler _requestHandler = null;

        /// <summary>
        /// Plain field holder for one save-button registry slot. The default constructor leaves
        /// strings null and enums at their 0 members.
        /// </summary>
        public class CustomSaveButtonInfo
        {
            public CustomSaveButtonInfo()
            {
            }

            public CustomSaveButtonInfo(string commandId, PensoftAPI.ePensoftCustomSaveButtonSaveMode saveMode, string savePath, PensoftAPI.ePensoftCustomSaveButtonSaveFormat saveFormat, string commandLine, PensoftAPI.ePensoftCustomSaveButtonWaitCommand waitCommand, string title, string icon, string smallIcon, PensoftAPI.ePensoftCustomSaveButtonVisibledInSubMenu visibledInSubMenu, PensoftAPI.ePensoftCustomSaveButtonBoardType boardType)
            {
                this.CommandId = commandId;
                this.SaveMode = saveMode;
                this.SavePath = savePath;
                this.SaveFormat = saveFormat;
                this.CommandLine = commandLine;
                this.WaitCommand = waitCommand;
                this.Title = title;
                this.Icon = icon;
                this.SmallIcon = smallIcon;
                this.VisibledInSubMenu = visibledInSubMenu;
                this.BoardType = boardType;
            }

            public string CommandId;
            public ePensoftCustomSaveButtonSaveMode SaveMode;
            public string SavePath;
            public ePensoftCustomSaveButtonSaveFormat SaveFormat;
            public string CommandLine;
            public ePensoftCustomSaveButtonWaitCommand WaitCommand;
            public string Title;
            public string Icon;
            public string SmallIcon;
            public ePensoftCustomSaveButtonVisibledInSubMenu VisibledInSubMenu;
            public ePensoftCustomSaveButtonBoardType BoardType;
        }
        #endregion
    }
}
