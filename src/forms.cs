/*
 * Implements the launcher's borderless window: a painted background, custom-drawn buttons, a
 * scrollable news list and two progress bars. Once shown, the form runs a background check that
 * verifies a catalog, finds differing files, and prepares and applies them through Updater. It
 * then polls the server status every ten seconds. A busy flag keeps checks from overlapping, keeps
 * Connect off while work runs and holds off closing until that work stops. Preview mode creates no
 * updater and shows fixed sample content instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClassicLauncher {
    static class Resource {
        /// <summary>
        /// Copies the decoded bitmap into a second Bitmap, so the returned image does not depend on
        /// the resource stream that is disposed on return.
        /// </summary>
        public static Image Image(string name){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(var image=new Bitmap(stream))return new Bitmap(image);}
    }
    sealed class SkinButton:Control {
        static readonly Font face=new Font("Segoe UI",10,FontStyle.Bold);
        public SkinButton(string text){Text=text;Size=new Size(126,36);Font=face;Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
        /// <summary>
        /// Invalidates so OnPaint redraws with the enabled or disabled colours.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e){Invalidate();base.OnEnabledChanged(e);}
        protected override void OnPaint(PaintEventArgs e){
            using(var fill=new SolidBrush(Enabled?Color.FromArgb(58,43,24):Color.FromArgb(40,37,34)))using(var border=new Pen(Enabled?Color.FromArgb(231,196,121):Color.FromArgb(90,84,76))){e.Graphics.FillRectangle(fill,ClientRectangle);e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);}
            TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Enabled?Color.FromArgb(234,202,139):Color.FromArgb(120,113,104),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        }
    }
    sealed class NewsPanel:ScrollableControl {
        public News[] News=new News[0];
        readonly Font heading=new Font("Segoe UI",12,FontStyle.Bold),body=new Font("Segoe UI",10);
        public NewsPanel(){AutoScroll=true;BackColor=Color.FromArgb(22,19,16);DoubleBuffered=true;}
        public void SetNews(News[] news){News=news??new News[0];Invalidate();}
        protected override void OnPaint(PaintEventArgs e){
            base.OnPaint(e);
            // AutoScrollPosition.Y is zero or negative once scrolled, so drawing starts above the
            // visible area by the scrolled amount.
            int y=8+AutoScrollPosition.Y;
            foreach(var item in News){
                var title=item.title??"";
                // Titles are cut to 200 characters and bodies to 8000, which bounds the measuring
                // work done on every paint.
                if(title.Length>200)title=title.Substring(0,200);
                var content=item.body??"";
                if(content.Length>8000)content=content.Substring(0,8000);
                Size t=TextRenderer.MeasureText(title,heading,new Size(Width-35,1000),TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics,title,heading,new Rectangle(10,y,Width-35,t.Height),Color.FromArgb(231,196,121),TextFormatFlags.WordBreak);
                y+=t.Height+9;
                Size b=TextRenderer.MeasureText(content,body,new Size(Width-35,10000),TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics,content,body,new Rectangle(10,y,Width-35,b.Height),Color.FromArgb(220,211,194),TextFormatFlags.WordBreak);
                y+=b.Height+25;
            }
            // Subtracting the scroll offset gives the full content height. For one item with a
            // 20-pixel title and a 100-pixel body, y ends at 8+20+9+100+25 = 162, so the scroll
            // height is 162.
            AutoScrollMinSize=new Size(0,y-AutoScrollPosition.Y);
        }
        protected override void Dispose(bool disposing){if(disposing){heading.Dispose();body.Dispose();}base.Dispose(disposing);}
    }
    sealed class LauncherForm:Form {
        readonly string root;readonly bool preview;readonly Image background;readonly SkinButton connect,check,news,exit;
        readonly NewsPanel articles;readonly Label statusLabel;readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// busy marks a running check, polling marks a running status poll, and closeRequested
        /// records a close that was refused while busy. filePercent and totalPercent feed the two
        /// bars in OnPaint.
        /// </summary>
        readonly CancellationTokenSource cancel=new CancellationTokenSource();readonly Updater updater;Catalog verified;bool busy,polling,closeRequested;int filePercent,totalPercent;
        [DllImport("user32.dll")]static extern bool ReleaseCapture();[DllImport("user32.dll")]static extern IntPtr SendMessage(IntPtr handle,int message,int wParam,int lParam);
        public LauncherForm(string directory,bool isPreview){
            root=directory;preview=isPreview;background=Resource.Image("background.bmp");
            AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(785,535);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;Text="4Story Classic";DoubleBuffered=true;
            using(var iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))Icon=new Icon(iconStream);
            articles=new NewsPanel{Location=new Point(238,99),Size=new Size(515,260)};Controls.Add(articles);
            statusLabel=new Label{Location=new Point(242,369),Size=new Size(510,30),ForeColor=Color.FromArgb(234,202,139),BackColor=Color.FromArgb(22,19,16),Font=new Font("Segoe UI",9),Text="Checking for updates..."};
            Controls.Add(statusLabel);
            news=Button("News",229);check=Button("Check files",367);connect=Button("Connect",505);exit=Button("Exit",643);
            connect.Enabled=false;exit.Click+=(s,e)=>Close();news.Click+=(s,e)=>{articles.AutoScrollPosition=Point.Empty;articles.Invalidate();};check.Click+=async(s,e)=>await Check();
            // Launches only once a catalog has been verified and no check is running. Any launch
            // error goes to Failure, and the form stays open.
            connect.Click+=(s,e)=>{if(busy||verified==null)return;try{updater.Launch(verified);Close();}catch(Exception ex){Failure(ex);}};
            // Reacts only to a left-button press within the top 85 pixels of the window.
            MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Left&&e.Y<85){ReleaseCapture();SendMessage(Handle,0xA1,2,0);}};
            timer=new System.Windows.Forms.Timer{Interval=10000};timer.Tick+=async(s,e)=>await Poll();
            // In preview mode updater stays null, and Check and Poll return at once, so nothing
            // touches the network or the disk.
            if(preview){
                articles.SetNews(new[]{new News{title="Welcome to 4Story Classic",body="Your classic adventure continues.\n\nGame updates download automatically before you connect. You only need to install the client once.\n\nMount tickets from the cash shop have been repaired.\n\nDuring maintenance, the launcher shows the server status and keeps Connect disabled."}});
                statusLabel.Text="Server online  |  Your client is up to date";connect.Enabled=true;filePercent=totalPercent=100;
            }else{
                var trust=Program.LoadTrust();updater=new Updater(root,trust,new SecureTransport(trust),null);
                // The first check waits until the window is shown, and polling starts only after
                // it finishes.
                Shown+=async(s,e)=>{await Check();timer.Start();};
            }
            // While busy, the close is refused and the token is cancelled. Check's finally block
            // calls Close again once the work has stopped.
            FormClosing+=(s,e)=>{if(busy){closeRequested=true;cancel.Cancel();e.Cancel=true;statusLabel.Text="Finishing safely...";}};
        }
        SkinButton Button(string text,int x){var b=new SkinButton(text){Location=new Point(x,476)};Controls.Add(b);return b;}
        protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.DrawImage(background,ClientRectangle);}
        protected override void OnPaint(PaintEventArgs e){
            base.OnPaint(e);
            // Each bar is 433 pixels at 100 percent, with the value clamped to 0–100. For 50
            // percent, 50*433/100 = 216 pixels under integer division.
            using(var fill=new SolidBrush(Color.FromArgb(30,163,137))){e.Graphics.FillRectangle(fill,327,431,Math.Max(0,Math.Min(100,filePercent))*433/100,7);e.Graphics.FillRectangle(fill,327,447,Math.Max(0,Math.Min(100,totalPercent))*433/100,7);}
        }
        async Task Check(){
            // Clearing verified here keeps Connect unusable until this check succeeds.
            if(busy||preview)return;busy=true;connect.Enabled=check.Enabled=false;verified=null;
            try{
                var result=await Task.Run(()=>{
                    // Runs on a thread-pool thread: recovery from a journal comes first, then a
                    // status call whose result is discarded, then a fresh envelope that is
                    // verified against the trust data.
                    updater.Recover();updater.Status();string envelope=updater.Envelope();
                    var next=Data.VerifyCatalog(envelope,updater.Trust);
                    var files=updater.Differences(next,Report,cancel.Token);
                    // Files are applied only when some differ. If SelfUpdate handles the journal,
                    // the check returns it as a restart and does not apply it here.
                    if(files.Count>0){var journal=updater.Prepare(envelope,next,files,Report,cancel.Token);if(updater.SelfUpdate(journal))return new CheckResult{restart=journal};updater.Apply(journal,Report);}
                    return new CheckResult{catalog=next,status=updater.Status()};
                });
                // busy is cleared first so that FormClosing does not refuse this Close while the
                // finisher takes over.
                if(result.restart!=null){updater.StartFinisher(result.restart);busy=false;Close();return;}
                // busy is cleared before ShowStatus because ShowStatus enables Connect only when
                // not busy.
                verified=result.catalog;busy=false;
                filePercent=totalPercent=100;ShowStatus(result.status);Invalidate();
            }catch(Exception ex){Failure(ex);}finally{busy=false;check.Enabled=true;if(closeRequested)Close();}
        }
        void Report(Progress progress){
            // Called from the worker thread. It posts to the UI thread and is skipped if there is
            // no window handle to post to.
            if(IsDisposed||!IsHandleCreated)return;
            BeginInvoke((Action)(()=>{statusLabel.Text=progress.message;filePercent=progress.filePercent;totalPercent=progress.totalPercent;Invalidate();}));
        }
        void ShowStatus(ServerStatus status){
            // Connect needs all four conditions at once: not busy, a verified catalog, the server
            // online, and the same release id as that catalog.
            articles.SetNews(status.news);connect.Enabled=!busy&&verified!=null&&status.online&&status.releaseId==verified.releaseId;
            statusLabel.Text=!status.online?status.message:(verified!=null?"Server online  |  Your client is up to date":"Server online  |  Click Check files to finish the update");
        }
        void Failure(Exception error){
            connect.Enabled=false;
            // Three kinds of message are shown word for word, matched by text. Cancellation gets
            // its own message, and every other error gets a generic retry hint.
            statusLabel.Text=error is OperationCanceledException?"Update stopped safely.":(error.Message.StartsWith("Close the game")||error.Message.StartsWith("Not enough free space")||error.Message=="The game is already running."?error.Message:"Could not update or connect. Check your connection, then click Check files.");
            // Appends a timestamped line to .launcher/launcher.log under the game folder. Any
            // logging error is swallowed so that reporting a failure cannot throw.
            try{Directory.CreateDirectory(Path.Combine(root,".launcher"));File.AppendAllText(Path.Combine(root,".launcher","launcher.log"),DateTime.UtcNow.ToString("o")+" "+error+Environment.NewLine);}catch{}
        }
        async Task Poll(){
            if(busy||polling||preview)return;polling=true;
            try{
                var status=await Task.Run(()=>updater.Status());
                if(IsDisposed)return;
                // A release id that has changed since verification means the client is out of
                // date, so Connect is turned off and a full check runs again.
                if(verified!=null&&status.releaseId!=verified.releaseId){connect.Enabled=false;await Check();}else ShowStatus(status);
            }catch{connect.Enabled=false;statusLabel.Text="Cannot reach the server. Retrying shortly...";}finally{polling=false;}
        }
        /// <summary>
        /// restart is set only when a self-update must finish in a separate process. Otherwise
        /// catalog and status hold the result.
        /// </summary>
        sealed class CheckResult{public Catalog catalog;public ServerStatus status;public Journal restart;}
        /// <summary>
        /// updater is null in preview mode, hence the check.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing){timer.Stop();timer.Dispose();cancel.Dispose();if(updater!=null)updater.Dispose();background.Dispose();}base.Dispose(disposing);}
    }
}
