/*
 * Shows a borderless topmost window that counts down once a second from load and then exits the
 * application. Its background and digit label use the transparency key colour, so only the white
 * message box and the digits appear.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Licensing;

namespace Teltazo.LicenseInterface;

public class LicenseInvalidCountdownForm : Form
{
    private int secondsRemaining;

    private delegate void SetTextCallback(string text);

    private IContainer components;

    private Label countdownLabel;

    private Timer countdownTimer;

    private Label messageLabel;

    public LicenseInvalidCountdownForm(int timeTillExit) {
        InitializeComponent();
        secondsRemaining = timeTillExit;
        countdownLabel.Text = secondsRemaining.ToString();
    }

    private void OnFormLoad(object sender, EventArgs e) {
        countdownTimer.Start();
    }

    private void OnTimerTick(object sender, EventArgs e) {
        // For a timeTillExit of 3, the ticks show 2 and then 1, and the third tick exits; values
        // of 1 or less exit on the first tick.
        if (secondsRemaining > 1) {
            secondsRemaining--;
            SetCountdownText(secondsRemaining.ToString());
        } else {
            Application.Exit();
        }
    }

    private void SetCountdownText(string text) {
        if (InvokeRequired) {
            Invoke(new SetTextCallback(SetCountdownText), text);
        } else {
            countdownLabel.Text = text;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        components = new Container();
        countdownLabel = new Label();
        countdownTimer = new Timer(components);
        messageLabel = new Label();
        SuspendLayout();
        countdownLabel.AutoSize = true;
        countdownLabel.BackColor = Color.FromArgb(192, 192, 255);
        countdownLabel.Font = new Font(StringResources.gp(5742), 72f, FontStyle.Bold, GraphicsUnit.Point, 0);
        countdownLabel.Location = new Point(112, 64);
        countdownLabel.Name = StringResources.gp(5783);
        countdownLabel.Size = new Size(153, 108);
        countdownLabel.TabIndex = 0;
        countdownLabel.Text = StringResources.gp(5810);
        countdownLabel.TextAlign = ContentAlignment.MiddleCenter;
        countdownTimer.Interval = 1000;
        countdownTimer.Tick += OnTimerTick;
        messageLabel.AutoSize = true;
        messageLabel.BackColor = Color.White;
        messageLabel.BorderStyle = BorderStyle.FixedSingle;
        messageLabel.Font = new Font(StringResources.gp(5742), 12f, FontStyle.Bold, GraphicsUnit.Point, 0);
        messageLabel.Location = new Point(8, 33);
        messageLabel.Name = StringResources.gp(5815);
        messageLabel.Size = new Size(327, 42);
        messageLabel.TabIndex = 1;
        messageLabel.Text = StringResources.gp(5842);
        messageLabel.TextAlign = ContentAlignment.MiddleCenter;
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(192, 192, 255);
        ClientSize = new Size(341, 176);
        Controls.Add(messageLabel);
        Controls.Add(countdownLabel);
        FormBorderStyle = FormBorderStyle.None;
        Name = StringResources.gp(5982);
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = StringResources.gp(6035);
        TopMost = true;
        TransparencyKey = Color.FromArgb(192, 192, 255);
        Load += OnFormLoad;
        ResumeLayout(false);
        PerformLayout();
    }
}
