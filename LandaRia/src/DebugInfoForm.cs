/*
 * Shows a small read-only window that, every half second while a player is active, prints the
 * playback duration and position as hh:mm:ss. When that player is a LiveTvPlayer, it also prints
 * the earliest second and the timeshift buffer details.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NUtility;
using LandaRia.Players;

namespace LandaRia
    {
    public class DebugInfoForm : System.Windows.Forms.Form
        {
        private System.ComponentModel.IContainer components;
        private TextBox textBox1;
        private Timer timer1;

        public DebugInfoForm()
            {
            InitializeComponent();
            }

        private void DebugInfoForm_Load(object sender, EventArgs e)
            {
            // Polling starts only after the form loads; the 500 ms interval is set in
            // InitializeComponent.
            timer1.Start();
            }

        private void timer1_Tick(object sender, EventArgs e)
            {
            BasePlayer player = ControllerForm.GetActivePlayer();
            if (player != null)
                {
                IPlaybackProxy proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                double duration = proxy.GetDuration();
                double position = proxy.GetPosition();

                // Splits seconds into hours, minutes and seconds, so 3725 gives 01:02:05; the
                // position line below truncates at different points but produces the same fields.
                String durationStr = String.Format("{0:d2}:{1:d2}:{2:d2}", (int)(duration / 60 / 60), (int)((duration / 60) % 60), (int)(duration % 60));
                String positionStr = String.Format("{0:d2}:{1:d2}:{2:d2}", (int)(position / 60) / 60, (int)(position / 60) % 60, (int)position % 60);
                // The text is replaced on each tick before the live TV lines are appended, so
                // those lines don't pile up.
                textBox1.Text =  "Duration: " + durationStr + "\r\n" + "Position: " + positionStr;
                if (player is LiveTvPlayer)
                    {
                    textBox1.Text += "\r\nEarliest" + ((LiveTvPlayer) player).GetEarliestSecond();
                    textBox1.Text += "\r\n" + ((LiveTvPlayer)player).GetTimeshiftBufferInfo();
                   }
                }
            }
        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                // The timer was created with this container, so it is disposed here along with it.
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        private void InitializeComponent()
            {
            components = new System.ComponentModel.Container();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(components);
            this.SuspendLayout();
            //
            // textBox1
            //
            textBox1.Location = new System.Drawing.Point(7, 7);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.Size = new System.Drawing.Size(404, 146);
            textBox1.TabIndex = 0;
            //
            // timer1
            //
            timer1.Interval = 500;
            timer1.Tick += new System.EventHandler(timer1_Tick);
            //
            // DebugInfoForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(418, 160);
            this.Controls.Add(this.textBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DebugInfoForm";
            this.Text = "Debug Info";
            this.Load += new System.EventHandler(this.DebugInfoForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

            }
        }
    }
