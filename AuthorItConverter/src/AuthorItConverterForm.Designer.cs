using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AuthorItConverter {
	partial class AuthorItConverterForm {
		/// <summary>
		///  Required designer variable.
		/// </summary>
		private IContainer components = null;

		private TextBox mAuthorItFileText;
		private Label mAuthorItFileLabel;
		private Button mAuthorItFileButton;
		private Label mRootFolderLabel;
		private TextBox mRootFolderText;
		private Button mProjectButton;
		private Button mConvertButton;
		private ListBox mMessagesList;
		private GroupBox mMessagesGroup;
		private ProgressBar mProgressBar;
		private Button mCancelButton;
		private Button mPauseButton;
		private Panel mStatusDropdown;
		private Panel mControlPanel;
		private TableLayoutPanel mGlobalTablePanel;
		private ComboBox mPathOptionCombo;
		private Label mPathGenLabel;
		private ToolTip mContentPathOptionTip;
		private ComboBox mTargetOverrideCombo;
		private Label mTargetOverrideLabel;

		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code

		/// <summary>
		///  Required method for Designer support - do not modify
		///  the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthorItConverterForm));
			this.mAuthorItFileText = new System.Windows.Forms.TextBox();
			this.mAuthorItFileLabel = new System.Windows.Forms.Label();
			this.mAuthorItFileButton = new System.Windows.Forms.Button();
			this.mRootFolderLabel = new System.Windows.Forms.Label();
			this.mRootFolderText = new System.Windows.Forms.TextBox();
			this.mProjectButton = new System.Windows.Forms.Button();
			this.mConvertButton = new System.Windows.Forms.Button();
			this.mMessagesList = new System.Windows.Forms.ListBox();
			this.mMessagesGroup = new System.Windows.Forms.GroupBox();
			this.mProgressBar = new System.Windows.Forms.ProgressBar();
			this.mCancelButton = new System.Windows.Forms.Button();
			this.mPauseButton = new System.Windows.Forms.Button();
			this.mStatusDropdown = new System.Windows.Forms.Panel();
			this.mControlPanel = new System.Windows.Forms.Panel();
			this.mTargetOverrideCombo = new System.Windows.Forms.ComboBox();
			this.mTargetOverrideLabel = new System.Windows.Forms.Label();
			this.mPathOptionCombo = new System.Windows.Forms.ComboBox();
			this.mPathGenLabel = new System.Windows.Forms.Label();
			this.mGlobalTablePanel = new System.Windows.Forms.TableLayoutPanel();
			this.mContentPathOptionTip = new System.Windows.Forms.ToolTip(this.components);
			this.mMessagesGroup.SuspendLayout();
			this.mStatusDropdown.SuspendLayout();
			this.mControlPanel.SuspendLayout();
			this.mGlobalTablePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// mAuthorItFileText
			// 
			this.mAuthorItFileText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mAuthorItFileText.Location = new System.Drawing.Point(141, 10);
			this.mAuthorItFileText.Name = "mAuthorItFileText";
			this.mAuthorItFileText.Size = new System.Drawing.Size(403, 20);
			this.mAuthorItFileText.TabIndex = 0;
			this.mAuthorItFileText.TextChanged += new System.EventHandler(this.OnAuthorItFileTextChanged);
			// 
			// mAuthorItFileLabel
			// 
			this.mAuthorItFileLabel.AutoSize = true;
			this.mAuthorItFileLabel.Location = new System.Drawing.Point(13, 13);
			this.mAuthorItFileLabel.Name = "mAuthorItFileLabel";
			this.mAuthorItFileLabel.Size = new System.Drawing.Size(68, 13);
			this.mAuthorItFileLabel.TabIndex = 1;
			this.mAuthorItFileLabel.Text = "Author-it File:";
			// 
			// mAuthorItFileButton
			// 
			this.mAuthorItFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mAuthorItFileButton.Location = new System.Drawing.Point(550, 8);
			this.mAuthorItFileButton.Name = "mAuthorItFileButton";
			this.mAuthorItFileButton.Size = new System.Drawing.Size(75, 23);
			this.mAuthorItFileButton.TabIndex = 2;
			this.mAuthorItFileButton.Text = "...";
			this.mAuthorItFileButton.UseVisualStyleBackColor = true;
			this.mAuthorItFileButton.Click += new System.EventHandler(this.OnAuthorItProjectBrowseButtonClick);
			// 
			// mRootFolderLabel
			// 
			this.mRootFolderLabel.AutoSize = true;
			this.mRootFolderLabel.Location = new System.Drawing.Point(13, 39);
			this.mRootFolderLabel.Name = "mRootFolderLabel";
			this.mRootFolderLabel.Size = new System.Drawing.Size(75, 13);
			this.mRootFolderLabel.TabIndex = 3;
			this.mRootFolderLabel.Text = "Project Folder:";
			// 
			// mRootFolderText
			// 
			this.mRootFolderText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mRootFolderText.Location = new System.Drawing.Point(141, 36);
			this.mRootFolderText.Name = "mRootFolderText";
			this.mRootFolderText.Size = new System.Drawing.Size(403, 20);
			this.mRootFolderText.TabIndex = 4;
			// 
			// mProjectButton
			// 
			this.mProjectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mProjectButton.Location = new System.Drawing.Point(550, 34);
			this.mProjectButton.Name = "mProjectButton";
			this.mProjectButton.Size = new System.Drawing.Size(75, 23);
			this.mProjectButton.TabIndex = 5;
			this.mProjectButton.Text = "...";
			this.mProjectButton.UseVisualStyleBackColor = true;
			this.mProjectButton.Click += new System.EventHandler(this.OnProjectFolderBrowseButtonClick);
			// 
			// mConvertButton
			// 
			this.mConvertButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mConvertButton.Enabled = false;
			this.mConvertButton.Location = new System.Drawing.Point(469, 119);
			this.mConvertButton.Name = "mConvertButton";
			this.mConvertButton.Size = new System.Drawing.Size(75, 23);
			this.mConvertButton.TabIndex = 6;
			this.mConvertButton.Text = "Convert";
			this.mConvertButton.UseVisualStyleBackColor = true;
			this.mConvertButton.Click += new System.EventHandler(this.OnConvertClick);
			// 
			// mMessagesList
			// 
			this.mMessagesList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mMessagesList.FormattingEnabled = true;
			this.mMessagesList.Location = new System.Drawing.Point(6, 19);
			this.mMessagesList.Name = "mMessagesList";
			this.mMessagesList.Size = new System.Drawing.Size(617, 147);
			this.mMessagesList.TabIndex = 7;
			// 
			// mMessagesGroup
			// 
			this.mMessagesGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mMessagesGroup.Controls.Add(this.mMessagesList);
			this.mMessagesGroup.Location = new System.Drawing.Point(3, 32);
			this.mMessagesGroup.Name = "mMessagesGroup";
			this.mMessagesGroup.Size = new System.Drawing.Size(629, 179);
			this.mMessagesGroup.TabIndex = 8;
			this.mMessagesGroup.TabStop = false;
			this.mMessagesGroup.Text = "Messages:";
			// 
			// mProgressBar
			// 
			this.mProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mProgressBar.Location = new System.Drawing.Point(3, 3);
			this.mProgressBar.Name = "mProgressBar";
			this.mProgressBar.Size = new System.Drawing.Size(629, 23);
			this.mProgressBar.TabIndex = 9;
			// 
			// mCancelButton
			// 
			this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancelButton.Location = new System.Drawing.Point(550, 119);
			this.mCancelButton.Name = "mCancelButton";
			this.mCancelButton.Size = new System.Drawing.Size(75, 23);
			this.mCancelButton.TabIndex = 10;
			this.mCancelButton.Text = "Cancel";
			this.mCancelButton.UseVisualStyleBackColor = true;
			this.mCancelButton.Click += new System.EventHandler(this.OnCancelButtonClick);
			// 
			// mPauseButton
			// 
			this.mPauseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mPauseButton.Enabled = false;
			this.mPauseButton.Location = new System.Drawing.Point(469, 119);
			this.mPauseButton.Name = "mPauseButton";
			this.mPauseButton.Size = new System.Drawing.Size(75, 23);
			this.mPauseButton.TabIndex = 11;
			this.mPauseButton.Text = "Pause";
			this.mPauseButton.UseVisualStyleBackColor = true;
			this.mPauseButton.Visible = false;
			this.mPauseButton.Click += new System.EventHandler(this.OnPauseButtonClicked);
			// 
			// mStatusDropdown
			// 
			this.mStatusDropdown.Controls.Add(this.mProgressBar);
			this.mStatusDropdown.Controls.Add(this.mMessagesGroup);
			this.mStatusDropdown.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mStatusDropdown.Location = new System.Drawing.Point(3, 154);
			this.mStatusDropdown.Name = "mStatusDropdown";
			this.mStatusDropdown.Size = new System.Drawing.Size(635, 215);
			this.mStatusDropdown.TabIndex = 12;
			this.mStatusDropdown.Visible = false;
			// 
			// mControlPanel
			// 
			this.mControlPanel.Controls.Add(this.mTargetOverrideCombo);
			this.mControlPanel.Controls.Add(this.mTargetOverrideLabel);
			this.mControlPanel.Controls.Add(this.mPathOptionCombo);
			this.mControlPanel.Controls.Add(this.mPathGenLabel);
			this.mControlPanel.Controls.Add(this.mConvertButton);
			this.mControlPanel.Controls.Add(this.mAuthorItFileText);
			this.mControlPanel.Controls.Add(this.mPauseButton);
			this.mControlPanel.Controls.Add(this.mAuthorItFileLabel);
			this.mControlPanel.Controls.Add(this.mCancelButton);
			this.mControlPanel.Controls.Add(this.mAuthorItFileButton);
			this.mControlPanel.Controls.Add(this.mRootFolderLabel);
			this.mControlPanel.Controls.Add(this.mProjectButton);
			this.mControlPanel.Controls.Add(this.mRootFolderText);
			this.mControlPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mControlPanel.Location = new System.Drawing.Point(3, 3);
			this.mControlPanel.Name = "mControlPanel";
			this.mControlPanel.Size = new System.Drawing.Size(635, 145);
			this.mControlPanel.TabIndex = 13;
			// 
			// mTargetOverrideCombo
			// 
			this.mTargetOverrideCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mTargetOverrideCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mTargetOverrideCombo.FormattingEnabled = true;
			this.mTargetOverrideCombo.Location = new System.Drawing.Point(141, 86);
			this.mTargetOverrideCombo.Name = "mTargetOverrideCombo";
			this.mTargetOverrideCombo.Size = new System.Drawing.Size(403, 21);
			this.mTargetOverrideCombo.TabIndex = 15;
			// 
			// mTargetOverrideLabel
			// 
			this.mTargetOverrideLabel.AutoSize = true;
			this.mTargetOverrideLabel.Location = new System.Drawing.Point(13, 89);
			this.mTargetOverrideLabel.Name = "mTargetOverrideLabel";
			this.mTargetOverrideLabel.Size = new System.Drawing.Size(35, 13);
			this.mTargetOverrideLabel.TabIndex = 14;
			this.mTargetOverrideLabel.Text = "Book:";
			// 
			// mPathOptionCombo
			// 
			this.mPathOptionCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mPathOptionCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mPathOptionCombo.FormattingEnabled = true;
			this.mPathOptionCombo.Location = new System.Drawing.Point(141, 60);
			this.mPathOptionCombo.Name = "mPathOptionCombo";
			this.mPathOptionCombo.Size = new System.Drawing.Size(403, 21);
			this.mPathOptionCombo.TabIndex = 13;
			this.mPathOptionCombo.SelectedIndexChanged += new System.EventHandler(this.OnSelectedItemChanged);
			// 
			// mPathGenLabel
			// 
			this.mPathGenLabel.AutoSize = true;
			this.mPathGenLabel.Location = new System.Drawing.Point(13, 63);
			this.mPathGenLabel.Name = "mPathGenLabel";
			this.mPathGenLabel.Size = new System.Drawing.Size(106, 13);
			this.mPathGenLabel.TabIndex = 12;
			this.mPathGenLabel.Text = "Content Path Option:";
			// 
			// mGlobalTablePanel
			// 
			this.mGlobalTablePanel.ColumnCount = 1;
			this.mGlobalTablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.mGlobalTablePanel.Controls.Add(this.mControlPanel, 0, 0);
			this.mGlobalTablePanel.Controls.Add(this.mStatusDropdown, 0, 1);
			this.mGlobalTablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mGlobalTablePanel.Location = new System.Drawing.Point(0, 0);
			this.mGlobalTablePanel.Name = "mGlobalTablePanel";
			this.mGlobalTablePanel.RowCount = 2;
			this.mGlobalTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mGlobalTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mGlobalTablePanel.Size = new System.Drawing.Size(641, 171);
			this.mGlobalTablePanel.TabIndex = 14;
			// 
			// AuthorItConverterForm
			// 
			this.AcceptButton = this.mConvertButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.CancelButton = this.mCancelButton;
			this.ClientSize = new System.Drawing.Size(641, 171);
			this.Controls.Add(this.mGlobalTablePanel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(652, 194);
			this.Name = "AuthorItConverterForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "MadCap Author-it® to Flare Converter";
			this.VisibleChanged += new System.EventHandler(this.AuthorItConverterForm_VisibleChanged);
			this.mMessagesGroup.ResumeLayout(false);
			this.mStatusDropdown.ResumeLayout(false);
			this.mControlPanel.ResumeLayout(false);
			this.mControlPanel.PerformLayout();
			this.mGlobalTablePanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
	}
}
