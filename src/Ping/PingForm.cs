/*
 * A Windows Forms ping tool. The start menu item checks or opens a network connection, then runs a
 * worker thread that sends up to six pings to the host typed in the text box and lists each reply
 * and a summary. The worker never touches controls directly; it marshals every line through Invoke
 * onto the UI thread. Two shared flags coordinate the threads: isCont asks the worker to keep
 * going, and isRunning stays true until the worker has finished, which blocks a second start and
 * lets exit wait for it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using OpenNETCF.Net.NetworkInformation;
using OpenNETCF.Net;
using zaTelnet;

namespace Ping
{
    public class PingForm : Form
    {
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Threading.Thread tr;
        public System.Windows.Forms.TextBox tbIP;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem menuItem3;
        private ThreadStart StartPing;
        /// <summary>
        /// Cleared by stop and exit. The worker checks it before each ping, so a stop takes effect
        /// only after the current ping and its pause finish.
        /// </summary>
        private bool isCont;
        /// <summary>
        /// Set true on the UI thread before the worker starts, and set false by the worker as its
        /// last step.
        /// </summary>
        private bool isRunning;
        private string sHost;

        public PingForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must exist before any worker starts, because ToListBox invokes this delegate.
            OnAddToList =
                new AddToListDelegate(AddToList);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.tbIP = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.mainMenu1.MenuItems.Add(this.menuItem3);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "start";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "stop";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "exit";
            this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
            // 
            // listBox1
            // 
            this.listBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);

            this.listBox1.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular);
            this.listBox1.Items.Add("ActiveSync don’t support ping.");
            this.listBox1.Location = new System.Drawing.Point(3, 26);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(234, 242);
            this.listBox1.TabIndex = 1;
            // 
            // tbIP
            // 
            this.tbIP.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);

            this.tbIP.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.tbIP.Location = new System.Drawing.Point(3, 3);
            this.tbIP.Name = "tbIP";
            this.tbIP.Size = new System.Drawing.Size(234, 19);
            this.tbIP.TabIndex = 0;
            // 
            // PingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tbIP);
            this.Controls.Add(this.listBox1);
            this.Menu = this.mainMenu1;
            this.Name = "PingForm";
            this.Text = "Ping";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs on the worker thread. min starts at 100000 as a value larger than any expected
        /// round trip, and it is reported as 0 if no reply succeeded. For example, replies of 40,
        /// 55 and 30 ms give max 55, min 30 and avg 125 / 3 = 41 ms by integer division.
        /// </summary>
        private void OnStart()
        {
            Int32 sent = 0;
            Int32 rcvd = 0;
            long max = 0;
            long min = 100000;
            long avg = 0;
            OpenNETCF.Net.NetworkInformation.Ping p = new OpenNETCF.Net.NetworkInformation.Ping();
            for (int i = 0; i < 6 && isCont; i++)
            {
                PingReply reply;
                try
                {
                    sent++;
                    // Each ping waits up to 2000 ms. A ping that throws is uncounted by the catch
                    // below, so Loss counts only replies that came back with a non-success status.
                    reply = p.Send(sHost, 2000);
                    if (reply.Status != IPStatus.Success)
                    {
                        ToListBox(reply.Address.ToString() + "  " + reply.Status.ToString());
                    }
                    else
                    {
                        rcvd++;
                        max = (max > reply.RoundTripTime) ? max : reply.RoundTripTime;
                        min = (min < reply.RoundTripTime) ? min : reply.RoundTripTime;
                        avg += reply.RoundTripTime;
                        ToListBox(reply.Address.ToString() + "  " + reply.RoundTripTime.ToString() + " ms");
                    }
                    Thread.Sleep(300);
                }
                catch (Exception e)
                {
                    sent--;
                    ToListBox(e.Message);
                }
            }
            if (!isCont)
            {
                ToListBox("Canceled by user");
            }
            ToListBox("Sent " + sent.ToString() + ", Rcvd " + rcvd.ToString() + ", Loss " + (sent-rcvd).ToString());
            if(min >= 100000)min=0;
            ToListBox("Max " + max.ToString() + " ms, Min " + min.ToString() + " ms");
            if (rcvd > 0) ToListBox("Avg " + (avg / rcvd).ToString() + " ms");
            isRunning = false;
        }

        private delegate void AddToListDelegate(string s);
        AddToListDelegate OnAddToList;

        /// <summary>
        /// Invoke blocks the worker until the UI thread has added the line.
        /// </summary>
        private void ToListBox(string s)
        {
            this.Invoke(OnAddToList, s);
        }

        private void AddToList(string s)
        {
            listBox1.Items.Add(s);
        }

        private void menuItem1_Click(object sender, System.EventArgs e)
        {
            // A result of 0 aborts. A result of 1 first opens a connection synchronously through
            // ConnectionManager. Any other value goes straight to the host check.
            int i = CheckNetwork.Check();
            if (i == 0) return;
            if (i == 1)
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    ConnectionManager cm = new ConnectionManager();
                    cm.Connect(true, ConnectionMode.Synchronous);
                }
                catch
                {
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show("Can not connect to network !", "Connection error");
                    return;
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
            if (tbIP.Text.Trim() == "")
            {
                MessageBox.Show("Host name is empty !");
                return;
            }
            // A start while the worker runs is ignored. isRunning is set before the thread starts,
            // so a quick repeat click cannot launch a second worker.
            if (isRunning) return;
            sHost = tbIP.Text;
            listBox1.Items.Clear();
            StartPing = new ThreadStart(OnStart);
            tr = new Thread(StartPing);
            isRunning = true;
            isCont = true;
            tr.Start();
        }

        private void menuItem2_Click(object sender, System.EventArgs e)
        {
            isCont = false;
        }

        /// <summary>
        /// Asks the worker to stop and waits until it has finished before the form closes, pumping
        /// messages meanwhile, because the worker's Invoke calls need the form.
        /// </summary>
        private void menuItem3_Click(object sender, System.EventArgs e)
        {
            if (isRunning)
            {
                isCont = false;
                while (isRunning)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
