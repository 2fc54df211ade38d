/*
 * A fixed-size status dialog, built in code and published to Samples.Setup.waitWindow during
 * construction so other code can drive it. The public Change methods set label text, cursor,
 * progress and control visibility, and the nested delegate types match their signatures. Some
 * controls share a position, so callers switch between them by toggling visibility: the progress
 * bar with the log link and the Launch and Done buttons, and the status label with the URL box.
 * Launch and Done both hide and dispose the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Samples
{
	/// <summary>
	/// Summary description for WaitWindow.
	/// </summary>
	public class WaitWindow : System.Windows.Forms.Form
	{
		public delegate void ChangeLabelText(string text);
		public delegate void ChangeCursor(System.Windows.Forms.Cursor cursor);
		public delegate void ChangeProgressMeter(int progress);
		public delegate void ChangeVisibility(bool visible);

		private System.Windows.Forms.ProgressBar ProgressMeter;
		private System.Windows.Forms.Button LaunchButton;
		private System.Windows.Forms.LinkLabel LogLabel;
		private System.Windows.Forms.Label TopLabel;
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Label TitleLabel;
		private System.Windows.Forms.TextBox URLBox;
		private System.Windows.Forms.Button DoneButton;

		public WaitWindow()
		{
			InitializeComponent();
		}
		~WaitWindow()
		{
			Dispose(false);
		}

		public void ChangeStatusLabelText(string text)
		{
			this.StatusLabel.Text = text;
			// Update repaints at once, so the new text shows even while the UI thread is busy with
			// the work being reported.
			this.StatusLabel.Update();
		}
		public void ChangeTopLabelText(string text)
		{
			this.TopLabel.Text = text;
			this.TopLabel.Update();
		}
		public void ChangeURLBoxText(string text)
		{
			this.URLBox.Text = text;
		}
		public void ChangeProgressMeterStatus(int progress)
		{
			// ProgressBar rejects values outside Minimum to Maximum, which default to 0 and 100,
			// so a value of 101 would throw.
			this.ProgressMeter.Value = progress;
		}
		public void ChangeWindowCursor(System.Windows.Forms.Cursor cursor)
		{
			this.Cursor = cursor;
		}
		public void ChangeProgressMeterVisibility(bool visible)
		{
			this.ProgressMeter.Visible = visible;
		}
		public void ChangeLaunchButtonVisibility(bool visible)
		{
			this.LaunchButton.Visible = visible;
		}
		public void ChangeLogLabelVisibility(bool visible)
		{
			this.LogLabel.Visible = visible;
		}
		public void ChangeTopLabelVisibility(bool visible)
		{
			this.TopLabel.Visible = visible;
		}
		public void ChangeStatusLabelVisibility(bool visible)
		{
			this.StatusLabel.Visible = visible;
		}
		public void ChangeURLBoxVisibility(bool visible)
		{
			this.URLBox.Visible = visible;
		}
		public void ChangeDoneButtonVisibility(bool visible)
		{
			this.DoneButton.Visible = visible;
		}

		private void InitializeComponent()
		{
			Samples.Setup.waitWindow = this;

			this.Text = Samples.Tools.ReadResource("Dialog_Title");
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

			// Create progress bar.
			ProgressMeter = new System.Windows.Forms.ProgressBar();
			ProgressMeter.Location = new System.Drawing.Point(8,96);
			ProgressMeter.Size = new System.Drawing.Size(448,23);
			ProgressMeter.TabIndex = 0;

			// Create launch button.
			LaunchButton = new System.Windows.Forms.Button();
			LaunchButton.Location = new System.Drawing.Point(304,96);
			LaunchButton.Name = "LaunchButton";
			LaunchButton.TabIndex = 1;
			LaunchButton.Text = Samples.Tools.ReadResource("Launch_Button");
			LaunchButton.Visible = false;
			LaunchButton.Click += new System.EventHandler(LaunchButton_Click);

			// Create View log link.
			LogLabel = new System.Windows.Forms.LinkLabel();
			LogLabel.Font = new System.Drawing.Font("Tahoma", 8.25F);
			LogLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
			LogLabel.Location = new System.Drawing.Point(8,96);
			LogLabel.Name = "LogLabel";
			LogLabel.TabIndex = 3;
			LogLabel.TabStop = true;
			LogLabel.Text = Samples.Tools.ReadResource("Log_Label");
			LogLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			LogLabel.Visible = false;
			LogLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LogLabel_LinkClicked);

			// Create top label.
			TopLabel = new System.Windows.Forms.Label();
			TopLabel.Font = new System.Drawing.Font("Tahoma", 8.25F);
			TopLabel.Location = new System.Drawing.Point(8,32);
			TopLabel.Name = "TopLabel";
			TopLabel.Size = new System.Drawing.Size(464, 23);
			TopLabel.TabIndex = 4;
			TopLabel.Text = Samples.Tools.ReadResource("Top_Label");
			TopLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			// Create status label.
			StatusLabel = new System.Windows.Forms.Label();
			StatusLabel.Font = new System.Drawing.Font("Tahoma", 8.25F);
			StatusLabel.Location = new System.Drawing.Point(8,56);
			StatusLabel.Name = "StatusLabel";
			StatusLabel.Size = new System.Drawing.Size(464, 23);
			StatusLabel.TabIndex = 5;
			StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			StatusLabel.Text = "";

			// Create URL box.
			URLBox = new System.Windows.Forms.TextBox();
			URLBox.Location = new System.Drawing.Point(8,56);
			URLBox.Size = new System.Drawing.Size(448, 20);
			URLBox.TabIndex = 6;
			URLBox.Text = "textBox1";
			URLBox.Visible = false;

			// Create done button.
			DoneButton = new System.Windows.Forms.Button();
			DoneButton.Location = new System.Drawing.Point(384,96);
			DoneButton.Name = "DoneButton";
			DoneButton.TabIndex = 2;
			DoneButton.Text = Samples.Tools.ReadResource("Cancel_Button");
			DoneButton.Visible = false;
			DoneButton.Click += new System.EventHandler(DoneButton_Click);

			// Create title label.
			TitleLabel = new System.Windows.Forms.Label();
			TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
			TitleLabel.Location = new System.Drawing.Point(8,8);
			TitleLabel.Name = "TitleLabel";
			TitleLabel.Size = new System.Drawing.Size(376, 23);
			TitleLabel.TabIndex = 7;
			TitleLabel.Text = Samples.Tools.ReadResource("Title_Label");
			TitleLabel.Visible = true;
		
			// Set form dimensions.
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(474, 135);

			this.AcceptButton = this.LaunchButton;

			// Add all controls to the list.
			this.Controls.AddRange(
				new System.Windows.Forms.Control[]
				{
					this.URLBox,
					this.StatusLabel,
					this.TopLabel,
					this.TitleLabel,
					this.LogLabel,
					this.DoneButton,
					this.LaunchButton,
					this.ProgressMeter});
		}

		private void LogLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
				// The log sits in the setup directory, and any failure to open it is swallowed.
				startInfo.FileName = Samples.QuickStart.ShortSetupDirectory + "\\log.txt";
				System.Diagnostics.Process.Start(startInfo);
			}
			catch
			{
			}
		}

		private void DoneButton_Click(object sender, System.EventArgs e)
		{
			this.Visible = false;
			// Disposing destroys the form, which ends the message loop started by Start.
			this.Dispose();
		}

		/// <summary>
		/// Opens the URL box text through the shell's default handler. Errors are ignored, and the
		/// window is hidden and disposed, as Done does.
		/// </summary>
		private void LaunchButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
				startInfo.FileName = this.URLBox.Text;
				System.Diagnostics.Process.Start(startInfo);
			}
			catch
			{
			}
			// This runs whether or not the launch succeeded.
			this.Visible = false;
			this.Dispose();
		}

		public static void Start() 
		{
			// Blocks until the window is disposed.
			Application.Run(new WaitWindow());
		}
	}
}
