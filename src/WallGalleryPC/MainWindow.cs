/*
 * Builds the companion's main window, where the user picks a folder, starts or stops the share
 * server, reads the pairing code and security code, sets image upscaling, and installs optional
 * video or AI features. Settings are loaded from a JSON file when the window is built and written
 * back whenever the folder, language or upscale mode changes. Each piece of language-dependent
 * text registers an update action in languageBindings, and ApplyLanguage replays all of them
 * before UpdateState. A one-second timer calls UpdateState, so the code, request count and
 * addresses stay current while the server runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WallGalleryPC {
    public sealed class MainWindow : Form {
        private bool installingFeature;
        private Button videoInstall, aiInstall;
        /// <summary>
        /// Registers RefreshFeatureButtons as a language binding, so switching language relabels
        /// both buttons without extra code.
        /// </summary>
        private void FeatureButtons() {
            videoInstall = new Button(); videoInstall.SetBounds(470,578,220,32); Controls.Add(videoInstall);
            aiInstall = new Button(); aiInstall.SetBounds(470,714,220,32); Controls.Add(aiInstall);
            videoInstall.Click += delegate { InstallFeature(false); };
            aiInstall.Click += delegate { InstallFeature(true); };
            languageBindings.Add(RefreshFeatureButtons);
            RefreshFeatureButtons();
        }
        /// <summary>
        /// Returns early until FeatureButtons has created the buttons.
        /// </summary>
        private void RefreshFeatureButtons() {
            if (videoInstall == null) return;
            videoInstall.Text = VideoTranscoder.Available ? PcLanguage.Text("動画変換：追加済み","Video conversion ready") : PcLanguage.Text("動画変換を追加","Add video conversion");
            aiInstall.Text = ImageUpscaler.Available ? PcLanguage.Text("AI超解像：追加済み","AI upscaling ready") : PcLanguage.Text("AI超解像を追加","Add AI upscaling");
            // Each button is disabled while any install runs or once its feature is available, so
            // a finished feature cannot be installed twice.
            videoInstall.Enabled = !installingFeature && !VideoTranscoder.Available; aiInstall.Enabled = !installingFeature && !ImageUpscaler.Available;
        }
        /// <summary>
        /// Sharing is paused during the install and resumed afterwards. The installingFeature flag
        /// blocks a second install from starting while one is running.
        /// </summary>
        private async void InstallFeature(bool aiFeature) {
            if (installingFeature) return;
            string name = aiFeature ? PcLanguage.Text("AI超解像","AI upscaling") : PcLanguage.Text("動画変換","Video conversion");
            if (MessageBox.Show(this, PcLanguage.Text("このPCに必要な追加ファイルをダウンロードします。無料で、最初の1回だけ必要です。\n\nインターネット接続と空き容量が必要です。数分以上かかる場合があります。画像・動画は送信しません。共有中の場合は一時停止します。\n\n提供元：" + (aiFeature ? "Python / PyPI / Real-ESRGAN" : "BtbN FFmpeg Builds") + "\n追加しますか？", "Download the required files to this PC. Free, one-time setup.\n\nInternet access and free disk space are required. This may take several minutes. Your media is not uploaded. Active sharing will pause.\n\nProvider: " + (aiFeature ? "Python / PyPI / Real-ESRGAN" : "BtbN FFmpeg Builds") + "\nContinue?"), name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // Records whether sharing was on before StopShare clears server, so the share can be
            // restarted at the end.
            bool wasSharing = server != null; StopShare();
            installingFeature = true; RefreshFeatureButtons(); start.Enabled = false; choose.Enabled = false;
            using (var cancel = new CancellationTokenSource()) using (var dialog = new Form()) {
                dialog.Text = name; dialog.ClientSize = new Size(530,220); dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.StartPosition = FormStartPosition.CenterParent; dialog.MinimizeBox = false; dialog.MaximizeBox = false;
                var text = new Label { Left=22, Top=24, Width=486, Height=78, Font=new Font("Yu Gothic UI",11), Text=PcLanguage.Text("準備しています…","Preparing…") }; dialog.Controls.Add(text);
                var bar = new ProgressBar { Left=22, Top=110, Width=486, Height=22, Style=ProgressBarStyle.Marquee }; dialog.Controls.Add(bar);
                var stop = new Button { Left=320, Top=155, Width=188, Height=38, Text=PcLanguage.Text("キャンセル","Cancel") }; dialog.Controls.Add(stop);
                // Disabling the Cancel button makes repeat presses do nothing, and the new text
                // tells the user that cleanup is still running.
                bool done=false; Action requestCancel=delegate { cancel.Cancel(); stop.Enabled=false; text.Text=PcLanguage.Text("中止して片付けています…","Cancelling and cleaning up…"); };
                stop.Click += delegate { requestCancel(); };
                // Closing the dialog with the title-bar X before the install finishes counts as a
                // cancel request instead of a close. Only the finally block below, after setting
                // done, can really close it.
                dialog.FormClosing += delegate(object sender,FormClosingEventArgs e){ if(!done){ e.Cancel=true; requestCancel(); } };
                Exception failure=null;
                dialog.Shown += async delegate {
                    try {
                        // The Progress object is created inside the Shown handler on the UI
                        // thread, so its callback runs there. The callback stops updating once
                        // cancel is requested so the cleanup message stays. Steps "download",
                        // "verify" and "expand" get their own text, and any other step shows the
                        // finishing message.
                        var progress=new Progress<string>(step=>{ if(!cancel.IsCancellationRequested) text.Text=step=="download"?PcLanguage.Text("ダウンロード中…\n回線によって数分以上かかります。","Downloading…\nThis may take several minutes."):step=="verify"?PcLanguage.Text("ダウンロード内容を確認中…","Verifying downloaded files…"):step=="expand"?PcLanguage.Text("追加ファイルを展開中…","Extracting files…"):PcLanguage.Text("最後の準備をしています…","Finishing setup…");});
                        // The installer runs on a thread pool thread so the modal dialog keeps
                        // responding. Report is reached through IProgress because Progress<T>
                        // implements it explicitly.
                        await System.Threading.Tasks.Task.Run(()=>FeatureInstaller.Run(AppDomain.CurrentDomain.BaseDirectory,aiFeature,step=>((IProgress<string>)progress).Report(step),cancel.Token));
                    } catch(Exception e) { failure=e; }
                    finally { done=true; dialog.Close(); }
                };
                // Blocks until the Shown handler's finally closes the dialog, so failure is set by
                // the time the code after it runs.
                dialog.ShowDialog(this);
                // ApplyLanguage also refreshes the video label and the AI combo box, which depend
                // on the newly installed features, and through UpdateState it re-enables the
                // folder button.
                installingFeature=false; start.Enabled=true; RefreshFeatureButtons(); ApplyLanguage();
                if (failure == null) MessageBox.Show(this, PcLanguage.Text("追加できました。このまま利用できます。","Ready to use. No restart needed."), name);
                else if (!(failure is OperationCanceledException)) MessageBox.Show(this, PcLanguage.Text("追加できませんでした。通常の画像閲覧は引き続き使えます。\n\n・インターネット接続と空き容量を確認してください。\n・ZIPを完全に展開し、書き込めるフォルダから起動してください。\n・もう一度「追加」を押すとやり直せます。\n\n繰り返し失敗する場合は、最新のPCアプリをお試しください。追加機能なしでも鑑賞できます。","Setup did not complete. Basic image viewing still works.\n\nCheck your Internet connection and free disk space. Extract the ZIP into a writable folder. Press Add to retry.\n\nIf it keeps failing, try the latest companion. You can keep viewing without this optional feature."), name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // When sharing was not on, StartShare is not called, so UpdateState refreshes the
                // window instead.
                if (wasSharing) StartShare(); else UpdateState();
            }
        }
        private readonly string settingsPath;
        private Settings settings; private ShareServer server; private readonly Label fingerprintLabel = new Label(), pathLabel = new Label(), codeLabel = new Label(), status = new Label(), address = new Label(); private readonly Button choose = new Button(), start = new Button(), renew = new Button();
        private readonly List<Action> languageBindings = new List<Action>(); private bool applyingLanguage;
        /// <summary>
        /// When isolatedSettingsPath is null, settings are read from settings.json beside the
        /// executable. With resume set, sharing starts from the saved folder once the window is
        /// shown. A non-empty initial folder replaces the saved one and then starts sharing.
        /// </summary>
        public MainWindow(string initial, bool resume=false, string isolatedSettingsPath = null) {
            settingsPath = isolatedSettingsPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            Text = PcLanguage.Text("Wall Gallery — PCのフォルダを共有", "Wall Gallery — Share PC folders"); ClientSize = new Size(720,760); MinimumSize=new Size(736,799); MaximumSize=new Size(1000,900); Font=new Font("Yu Gothic UI",11); BackColor=Color.FromArgb(245,248,250); StartPosition=FormStartPosition.CenterScreen;
            // A missing or unreadable file falls back to default settings. A file whose JSON is
            // null deserializes to null, which the next line replaces.
            try { settings=new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(settingsPath)); } catch { settings=new Settings(); }
            if (settings == null) settings = new Settings();
            PcLanguage.English = PcLanguage.Initial(settings.language, System.Globalization.CultureInfo.CurrentUICulture.Name);
            languageBindings.Add(delegate { Text = PcLanguage.Text("Wall Gallery — PCのフォルダを共有", "Wall Gallery — Share PC folders"); });
            var language = new Button { Text = "日本語 / English" }; language.SetBounds(510,24,180,34); language.Click += delegate { ToggleLanguage(); }; Controls.Add(language);
            AddLabel(delegate { return PcLanguage.Text("PCのフォルダを、美術館に。", "Your folders. Your museum."); }, 24,20,480,46,21); AddLabel(delegate { return PcLanguage.Text("写真・動画はこのPCに置いたまま、Questで鑑賞できます。", "Enjoy photos and videos on Quest, with originals kept on this PC."); }, 26,74,670,34,11);
            Bind(choose, delegate { return PcLanguage.Text("1　画像フォルダを選ぶ", "1  Choose a folder"); }); choose.SetBounds(26,124,300,44); choose.Click += delegate {
                using(var d=new FolderBrowserDialog{Description=PcLanguage.Text("Questに表示するフォルダを選んでください（子フォルダも閲覧できます）","Choose a folder to share with Quest (including its subfolders)"),SelectedPath=settings.folder})
                    if(d.ShowDialog(this)==DialogResult.OK) SetFolder(d.SelectedPath); }; Controls.Add(choose);
            pathLabel.SetBounds(26,178,664,50); Controls.Add(pathLabel);
            start.Text=PcLanguage.Text("2　共有を開始","2  Start sharing"); start.SetBounds(26,238,300,46); start.BackColor=Color.FromArgb(15,105,92); start.ForeColor=Color.White; start.FlatStyle=FlatStyle.Flat; start.Click+=delegate{ if(server==null) StartShare(); else StopShare(); }; Controls.Add(start);
            fingerprintLabel.SetBounds(26,390,670,55); fingerprintLabel.Font=new Font("Yu Gothic UI",13,FontStyle.Bold); Controls.Add(fingerprintLabel);
            codeLabel.SetBounds(365,237,330,50); codeLabel.Font=new Font("Segoe UI",25,FontStyle.Bold); Controls.Add(codeLabel);
            Bind(renew, delegate { return PcLanguage.Text("接続コードを更新", "New connection code"); }); renew.SetBounds(365,294,270,36); renew.Click+=delegate{ if(server!=null) server.RenewCode(); }; Controls.Add(renew);
            AddLabel(delegate { return PcLanguage.Text("3　QuestでPC確認番号を照合し、6桁コードを入力", "3  Verify the PC security code, then enter the six-digit code"); },26,346,670,40,12); address.SetBounds(26,460,664,42); address.ForeColor=Color.DimGray; Controls.Add(address); status.SetBounds(26,510,664,65); Controls.Add(status);
            var video = new Label { Text = PcLanguage.Text("古い動画：", "Older videos: ") + (VideoTranscoder.Available ? PcLanguage.Text("再生しながら変換できます（最大720p）", "convert while playing (up to 720p)") : PcLanguage.Text("必要な場合は右のボタンで追加", "optional — add with the button")) };
            video.SetBounds(26,583,435,25); Controls.Add(video); Bind(video, delegate { return PcLanguage.Text("古い動画：", "Older videos: ") + (VideoTranscoder.Available ? PcLanguage.Text("再生しながら変換できます（最大720p）", "convert while playing (up to 720p)") : PcLanguage.Text("必要な場合は右のボタンで追加", "optional — add with the button")); });
            AddLabel(delegate { return PcLanguage.Text("静止画のAI超解像（PCフォルダ美術館）", "AI image upscaling (PC Folder Gallery)"); },26,614,420,26,11);
            var ai = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            ai.Items.AddRange(new object[] { PcLanguage.Text("オフ（元画像）","Off (original image)"), PcLanguage.Text("写真向け・2倍","Photos — 2x"), PcLanguage.Text("イラスト向け・2倍","Illustrations — 2x") });
            // A saved upscale value outside 0–2 is clamped. For example, 5 selects index 2 and -1
            // selects index 0.
            ai.SelectedIndex = Math.Max(0, Math.Min(2, settings.upscale)); ai.SetBounds(460,611,230,30);
            // The language binding below clears and refills the items, which changes SelectedIndex
            // in the middle of the update. Skipping those events keeps a temporary index out of
            // settings.
            ai.SelectedIndexChanged += delegate { if (applyingLanguage) return; settings.upscale = ai.SelectedIndex; if (server != null) server.ResetUpscale(); Save(); };
            ai.Enabled = ImageUpscaler.Available; Controls.Add(ai);
            languageBindings.Add(delegate {
                ai.Enabled = ImageUpscaler.Available;
                // The selection is taken from settings before Clear, because clearing the items
                // resets the combo box's own index.
                int selected = Math.Max(0, Math.Min(2, settings.upscale));
                ai.Items.Clear(); ai.Items.AddRange(new object[] { PcLanguage.Text("オフ（元画像）","Off (original image)"), PcLanguage.Text("写真向け・2倍","Photos — 2x"), PcLanguage.Text("イラスト向け・2倍","Illustrations — 2x") });
                ai.SelectedIndex = selected;
            });
            AddLabel(delegate { return PcLanguage.Text("現在の部屋を順に処理・長辺2048pxまで。原本変更・処理画像の保存なし。", "Current room, up to 2048px. Originals unchanged; results stay in memory."); }, 26,650,664,28,10);
            // Polls the server's upscale status once a second. The timer is disposed when the form
            // closes.
            var aiStatus = new Label(); aiStatus.SetBounds(26,680,664,26); Controls.Add(aiStatus); var aiTimer=new System.Windows.Forms.Timer{ Interval=1000 }; aiTimer.Tick+=delegate{ aiStatus.Text=server==null?PcLanguage.Text("共有を開始すると利用できます。","Start sharing to use this feature."):server.UpscaleStatus; }; aiTimer.Start(); FormClosed+=delegate{aiTimer.Dispose();};
            var licenses = new LinkLabel { Text = PcLanguage.Text("追加機能のライセンス", "Optional feature licenses") }; licenses.SetBounds(26,720,430,25); licenses.LinkClicked += delegate { Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"THIRD-PARTY-NOTICES.txt")){UseShellExecute=true}); }; Controls.Add(licenses); Bind(licenses, delegate { return PcLanguage.Text("追加機能のライセンス", "Optional feature licenses"); });
            FeatureButtons();
            // On close, sharing stops before the timer is disposed.
            System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=1000}; timer.Tick+=delegate{UpdateState();}; timer.Start(); FormClosed+=delegate{StopShare();timer.Dispose();};
            ApplyLanguage();
            // Both handlers run after the form is first shown, so any message box they raise has
            // the window as its owner. A folder given at startup replaces the saved one before
            // sharing starts, so resume then adds no second start.
            if(resume && String.IsNullOrEmpty(initial)) Shown+=delegate{StartShare();}; if(!String.IsNullOrEmpty(initial)) Shown+=delegate{SetFolder(initial);StartShare();};
        }
        /// <summary>
        /// Applies the text immediately and also stores the same function, so each later language
        /// switch recomputes it.
        /// </summary>
        private void Bind(Control control, Func<string> value) { languageBindings.Add(delegate{ control.Text=value(); }); control.Text=value(); }
        private void AddLabel(Func<string> text,int x,int y,int w,int h,int size){ var label=new Label{Font=new Font("Yu Gothic UI",size)}; label.SetBounds(x,y,w,h); Bind(label,text); Controls.Add(label); }
        /// <summary>
        /// Language 1 means English and 0 means Japanese. The new choice is saved before the window
        /// is relabeled.
        /// </summary>
        public void ToggleLanguage() { settings.language = PcLanguage.English ? 0 : 1; PcLanguage.English = settings.language == 1; Save(); ApplyLanguage(); }
        /// <summary>
        /// The try/finally clears applyingLanguage even if a binding throws, so the combo box
        /// handler is not left muted.
        /// </summary>
        private void ApplyLanguage() { applyingLanguage=true; try { foreach(var update in languageBindings) update(); } finally { applyingLanguage=false; } UpdateState(); }
        /// <summary>
        /// The path is made absolute and compared ignoring case. Choosing a different folder starts
        /// from fresh Settings but keeps the upscale mode, language and TLS identity. Choosing the
        /// same folder keeps everything. Settings are saved in both cases.
        /// </summary>
        private void SetFolder(string folder) { folder=Path.GetFullPath(folder); if(!String.Equals(settings.folder,folder,StringComparison.OrdinalIgnoreCase)) settings=new Settings{folder=folder,upscale=settings.upscale,language=settings.language,tlsIdentity=settings.tlsIdentity}; Save(); UpdateState(); }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark. Write errors reach the caller.
        /// </summary>
        private void Save(){File.WriteAllText(settingsPath,ShareServer.Json(settings),new UTF8Encoding(false));}
        private void StartShare() {
            // The server listens on port 47831. Settings are saved only after Start succeeds.
            try { if(!Directory.Exists(settings.folder)){ MessageBox.Show(this,PcLanguage.Text("先に画像フォルダを選んでください。","Choose a folder first.")); return; } server=new ShareServer(settings, false, 47831); server.Start(); Save(); UpdateState(); }
            catch(Exception e) { if(server!=null) server.Dispose(); server=null; MessageBox.Show(this, PcLanguage.Text("共有を開始できません。フォルダが通常のローカルフォルダか、別の共有アプリが起動していないか確認してください。\n\n","Cannot start sharing. Choose a local folder and check that another sharing instance is not running.\n\n")+e.Message, "Wall Gallery"); }
        }
        /// <summary>
        /// When nothing is shared, this only refreshes the window.
        /// </summary>
        private void StopShare() { if(server!=null) server.Dispose(); server=null; UpdateState(); }
        private void UpdateState() {
            // The security code appears only while a server is running, formatted from its
            // certificate fingerprint for comparison on Quest.
            fingerprintLabel.Text = server == null ? "" : PcLanguage.Text("暗号化・PC確認番号（Questと照合）\n", "Encrypted · Verify this code on Quest\n") + WallGallery.PcTlsTrust.Display(server.Fingerprint);
            choose.Enabled=server==null; start.Text=server==null?PcLanguage.Text("2　共有を開始","2  Start sharing"):PcLanguage.Text("共有を停止","Stop sharing"); renew.Enabled=(server!=null); pathLabel.Text=String.IsNullOrEmpty(settings.folder)?PcLanguage.Text("フォルダはまだ選ばれていません。","No folder selected."):settings.folder;
            // The dashes stand in for the six-digit code while sharing is stopped.
            codeLabel.Text=server==null?"—— ——":server.Code;
            address.Text=PcLanguage.Text("PCアドレス：","PC address: ")+String.Join(" / ",ShareServer.Addresses());
            // Served is the running request count shown while sharing.
            status.Text=server==null?PcLanguage.Text("停止中。共有中はこのアプリを開いたままにしてください。","Stopped. Keep this app open while sharing."):PcLanguage.Text("共有中（読み取り専用）・読込リクエスト ","Sharing (read-only) · Requests: ")+server.Served+PcLanguage.Text(" 件\n同じ家庭内ネットワークに接続。接続コードは10分間有効です。","\nUse the same home network. Codes are valid for 10 minutes.");
        }
    }
}
