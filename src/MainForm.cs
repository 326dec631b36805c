/*
 * Settings window for a proxy server. A tree on the left picks which of four stacked panels is
 * visible. Address, port, retire period and the device grid are edited only in the controls, and
 * boChanged tracks unapplied edits. Fill loads a configuration into the controls and calls Accept.
 * Every edit calls Changed, and the apply button validates through CheckEditedConfig before
 * pushing to Program.SRV. The log panel mirrors Program.LOG records, updated incrementally by
 * events marshalled onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace ZalraTor.AtouchProxy
{
	public class MainForm : System.Windows.Forms.Form
	{
		#region Component Designer generated code

		/// <summary>
		/// Cell indices into devtable rows; they must match the colName, colPort order passed to
		/// Columns.AddRange.
		/// </summary>
		private const int cidxName = 0;
		private const int cidxPort = 1;

		/// <summary>
		/// Cell indices into tableLog rows, matching the colLogDate, colLogCategory, colLogText
		/// column order.
		/// </summary>
		private const int lidxDate = 0;
		private const int lidxCategory = 1;
		private const int lidxText = 2;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TreeView tree;
		private System.Windows.Forms.Panel panelProxy;
		private System.Windows.Forms.Label lblgroupProxy;
		private System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.TextBox inpAddress;
		private System.Windows.Forms.Label lblAddress;
		private Zalrator.ExtendedCSharpItems.Controls.NumberBox inpPort;

		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Button btnCancel1;
		private System.Windows.Forms.Button btnOK1;
		private System.Windows.Forms.Panel panelDevices;
		private System.Windows.Forms.Button btnCancel2;
		private System.Windows.Forms.Button btnOK2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ToolStrip toolDevTable;
		private System.Windows.Forms.ToolStripButton btnDevEdit;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton btnDevInsert;
		private System.Windows.Forms.ToolStripButton btnDevDelete;
		private Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid devtable;
		private System.Windows.Forms.GroupBox groupBox1;
		private Zalrator.ExtendedCSharpItems.Controls.NumberBox inpRetire;
		private System.Windows.Forms.Label lblRetire;
		private System.Windows.Forms.Panel panelLog;
		private Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid tableLog;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Panel panelConfig;
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.SaveFileDialog dlgSave;
		private System.Windows.Forms.OpenFileDialog dlgOpen;
		private System.Windows.Forms.DataGridViewTextBoxColumn colName;
		private System.Windows.Forms.DataGridViewTextBoxColumn colPort;
		private System.Windows.Forms.DataGridViewTextBoxColumn colLogDate;
		private System.Windows.Forms.DataGridViewTextBoxColumn colLogCategory;
		private System.Windows.Forms.DataGridViewTextBoxColumn colLogText;
		// pokud je neco zmeneno
		protected bool boChanged;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components owns the timer, so it is disposed here together with the form.
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("Proxy server");
			System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode("Zařízení");
			System.Windows.Forms.TreeNode treeNode3 = new System.Windows.Forms.TreeNode("Konfigurace");
			System.Windows.Forms.TreeNode treeNode4 = new System.Windows.Forms.TreeNode("Log");
			this.tree = new System.Windows.Forms.TreeView();
			this.panelProxy = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.inpRetire = new Zalrator.ExtendedCSharpItems.Controls.NumberBox();
			this.lblRetire = new System.Windows.Forms.Label();
			this.btnCancel1 = new System.Windows.Forms.Button();
			this.btnOK1 = new System.Windows.Forms.Button();
			this.inpPort = new Zalrator.ExtendedCSharpItems.Controls.NumberBox();
			this.lblPort = new System.Windows.Forms.Label();
			this.inpAddress = new System.Windows.Forms.TextBox();
			this.lblAddress = new System.Windows.Forms.Label();
			this.lblgroupProxy = new System.Windows.Forms.Label();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.panelDevices = new System.Windows.Forms.Panel();
			this.devtable = new Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid();
			this.toolDevTable = new System.Windows.Forms.ToolStrip();
			this.btnDevEdit = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.btnDevInsert = new System.Windows.Forms.ToolStripButton();
			this.btnDevDelete = new System.Windows.Forms.ToolStripButton();
			this.btnCancel2 = new System.Windows.Forms.Button();
			this.btnOK2 = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.panelLog = new System.Windows.Forms.Panel();
			this.label5 = new System.Windows.Forms.Label();
			this.tableLog = new Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid();
			this.panelConfig = new System.Windows.Forms.Panel();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnImport = new System.Windows.Forms.Button();
			this.label6 = new System.Windows.Forms.Label();
			this.dlgSave = new System.Windows.Forms.SaveFileDialog();
			this.dlgOpen = new System.Windows.Forms.OpenFileDialog();
			this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colLogDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colLogCategory = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colLogText = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.panelProxy.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.panelDevices.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.devtable)).BeginInit();
			this.toolDevTable.SuspendLayout();
			this.panelLog.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.tableLog)).BeginInit();
			this.panelConfig.SuspendLayout();
			this.SuspendLayout();
			// tree
			this.tree.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
			this.tree.Location = new System.Drawing.Point(6, 6);
			this.tree.Name = "tree";
			treeNode1.Name = "nodeProxy";
			treeNode1.Text = "Proxy server";
			treeNode2.Name = "nodeDevices";
			treeNode2.Text = "Zařízení";
			treeNode3.Name = "nodeConfig";
			treeNode3.Text = "Konfigurace";
			treeNode4.Name = "nodeLog";
			treeNode4.Text = "Log";
			this.tree.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode1,
            treeNode2,
            treeNode3,
            treeNode4});
			this.tree.Size = new System.Drawing.Size(113, 214);
			this.tree.TabIndex = 1;
			this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterSelect);
			// panelProxy
			this.panelProxy.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelProxy.Controls.Add(this.groupBox1);
			this.panelProxy.Controls.Add(this.btnCancel1);
			this.panelProxy.Controls.Add(this.btnOK1);
			this.panelProxy.Controls.Add(this.inpPort);
			this.panelProxy.Controls.Add(this.lblPort);
			this.panelProxy.Controls.Add(this.inpAddress);
			this.panelProxy.Controls.Add(this.lblAddress);
			this.panelProxy.Controls.Add(this.lblgroupProxy);
			this.panelProxy.Location = new System.Drawing.Point(280, 92);
			this.panelProxy.Name = "panelProxy";
			this.panelProxy.Size = new System.Drawing.Size(386, 214);
			this.panelProxy.TabIndex = 2;
			// groupBox1
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.inpRetire);
			this.groupBox1.Controls.Add(this.lblRetire);
			this.groupBox1.Location = new System.Drawing.Point(6, 101);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(373, 48);
			this.groupBox1.TabIndex = 7;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Pro experty";
			// inpRetire
			this.inpRetire.Default = ((uint)(0u));
			this.inpRetire.Location = new System.Drawing.Point(182, 19);
			this.inpRetire.Max = ((uint)(3600u));
			this.inpRetire.Min = ((uint)(1u));
			this.inpRetire.Name = "inpRetire";
			this.inpRetire.Size = new System.Drawing.Size(49, 20);
			this.inpRetire.TabIndex = 5;
			this.inpRetire.Value = ((uint)(120u));
			this.inpRetire.ValueChanged += new System.EventHandler(this._Changed);
			// lblRetire
			this.lblRetire.AutoSize = true;
			this.lblRetire.Location = new System.Drawing.Point(6, 22);
			this.lblRetire.Name = "lblRetire";
			this.lblRetire.Size = new System.Drawing.Size(148, 13);
			this.lblRetire.TabIndex = 4;
			this.lblRetire.Text = "Doba pro &deaktivace spojení:";
			// btnCancel1
			this.btnCancel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel1.Location = new System.Drawing.Point(240, 186);
			this.btnCancel1.Name = "btnCancel1";
			this.btnCancel1.Size = new System.Drawing.Size(70, 28);
			this.btnCancel1.TabIndex = 6;
			this.btnCancel1.Text = "Storno";
			this.btnCancel1.UseVisualStyleBackColor = true;
			this.btnCancel1.Click += new System.EventHandler(this.btnSTORNO_Click);
			// btnOK1
			this.btnOK1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK1.Location = new System.Drawing.Point(316, 186);
			this.btnOK1.Name = "btnOK1";
			this.btnOK1.Size = new System.Drawing.Size(70, 28);
			this.btnOK1.TabIndex = 5;
			this.btnOK1.Text = "&Použít";
			this.btnOK1.UseVisualStyleBackColor = true;
			this.btnOK1.Click += new System.EventHandler(this.btnOK_Click);
			// inpPort
			this.inpPort.Default = ((uint)(0u));
			this.inpPort.Location = new System.Drawing.Point(64, 59);
			this.inpPort.Max = ((uint)(65535u));
			this.inpPort.Min = ((uint)(1u));
			this.inpPort.Name = "inpPort";
			this.inpPort.Size = new System.Drawing.Size(99, 20);
			this.inpPort.TabIndex = 4;
			this.inpPort.Value = ((uint)(59u));
			this.inpPort.ValueChanged += new System.EventHandler(this._Changed);
			// lblPort
			this.lblPort.AutoSize = true;
			this.lblPort.Location = new System.Drawing.Point(3, 62);
			this.lblPort.Name = "lblPort";
			this.lblPort.Size = new System.Drawing.Size(29, 13);
			this.lblPort.TabIndex = 3;
			this.lblPort.Text = "&Port:";
			// inpAddress
			this.inpAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.inpAddress.Location = new System.Drawing.Point(64, 33);
			this.inpAddress.Name = "inpAddress";
			this.inpAddress.Size = new System.Drawing.Size(315, 20);
			this.inpAddress.TabIndex = 2;
			this.inpAddress.TextChanged += new System.EventHandler(this._Changed);
			// lblAddress
			this.lblAddress.AutoSize = true;
			this.lblAddress.Location = new System.Drawing.Point(3, 36);
			this.lblAddress.Name = "lblAddress";
			this.lblAddress.Size = new System.Drawing.Size(55, 13);
			this.lblAddress.TabIndex = 1;
			this.lblAddress.Text = "IP &adresa:";
			// lblgroupProxy
			this.lblgroupProxy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lblgroupProxy.BackColor = System.Drawing.SystemColors.Highlight;
			this.lblgroupProxy.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lblgroupProxy.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.lblgroupProxy.Location = new System.Drawing.Point(0, 0);
			this.lblgroupProxy.Name = "lblgroupProxy";
			this.lblgroupProxy.Size = new System.Drawing.Size(387, 27);
			this.lblgroupProxy.TabIndex = 0;
			this.lblgroupProxy.Text = "Proxy Server";
			this.lblgroupProxy.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// panelDevices
			this.panelDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelDevices.Controls.Add(this.devtable);
			this.panelDevices.Controls.Add(this.toolDevTable);
			this.panelDevices.Controls.Add(this.btnCancel2);
			this.panelDevices.Controls.Add(this.btnOK2);
			this.panelDevices.Controls.Add(this.label3);
			this.panelDevices.Location = new System.Drawing.Point(356, 6);
			this.panelDevices.Name = "panelDevices";
			this.panelDevices.Size = new System.Drawing.Size(386, 214);
			this.panelDevices.TabIndex = 3;
			// devtable
			this.devtable.AdjustGridWidthCorrection = 0;
			this.devtable.AdjustGridWidthToColumns = false;
			this.devtable.AllowUserToAddRows = false;
			this.devtable.AllowUserToDeleteRows = false;
			this.devtable.AllowUserToResizeColumns = false;
			this.devtable.AllowUserToResizeRows = false;
			this.devtable.AltResizableRowHeaders = false;
			this.devtable.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.devtable.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.devtable.BackgroundColor = System.Drawing.SystemColors.Control;
			this.devtable.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.devtable.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.devtable.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colName,
            this.colPort});
			this.devtable.EditExternalKey = System.Windows.Forms.Keys.None;
			this.devtable.EditMode = Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid.ExtGridEditMode.xeNone;
			this.devtable.HideFocusMode = Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid.ExtGridHideFocusMode.xhfIfNotSelected;
			this.devtable.KeyColumnWidth = false;
			this.devtable.KeyLookup = false;
			this.devtable.Location = new System.Drawing.Point(0, 51);
			this.devtable.MultiSelect = false;
			this.devtable.Name = "devtable";
			this.devtable.RowHeadersVisible = false;
			this.devtable.RowHeadersWithoutIcon = false;
			this.devtable.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.devtable.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.devtable.Size = new System.Drawing.Size(385, 129);
			this.devtable.TabIndex = 8;
			this.devtable.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.devtable_CellDoubleClick);
			this.devtable.KeyDown += new System.Windows.Forms.KeyEventHandler(this.devtable_KeyDown);
			// toolDevTable
			this.toolDevTable.Dock = System.Windows.Forms.DockStyle.None;
			this.toolDevTable.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolDevTable.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnDevEdit,
            this.toolStripSeparator1,
            this.btnDevInsert,
            this.btnDevDelete});
			this.toolDevTable.Location = new System.Drawing.Point(0, 28);
			this.toolDevTable.Name = "toolDevTable";
			this.toolDevTable.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.toolDevTable.Size = new System.Drawing.Size(78, 25);
			this.toolDevTable.TabIndex = 7;
			this.toolDevTable.Text = "toolStrip1";
			// btnDevEdit
			this.btnDevEdit.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnDevEdit.Image = global::ZalraTor.AtouchProxy.Properties.Resources.Edit;
			this.btnDevEdit.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnDevEdit.Name = "btnDevEdit";
			this.btnDevEdit.Size = new System.Drawing.Size(23, 22);
			this.btnDevEdit.ToolTipText = "Opravit zařízení";
			this.btnDevEdit.Click += new System.EventHandler(this.btnDevEdit_Click);
			// toolStripSeparator1
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// btnDevInsert
			this.btnDevInsert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnDevInsert.Image = global::ZalraTor.AtouchProxy.Properties.Resources.New;
			this.btnDevInsert.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnDevInsert.Name = "btnDevInsert";
			this.btnDevInsert.Size = new System.Drawing.Size(23, 22);
			this.btnDevInsert.ToolTipText = "Přidat zařízení";
			this.btnDevInsert.Click += new System.EventHandler(this.btnDevInsert_Click);
			// btnDevDelete
			this.btnDevDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnDevDelete.Image = global::ZalraTor.AtouchProxy.Properties.Resources.Delete;
			this.btnDevDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnDevDelete.Name = "btnDevDelete";
			this.btnDevDelete.Size = new System.Drawing.Size(23, 22);
			this.btnDevDelete.ToolTipText = "Smazat zařízení";
			this.btnDevDelete.Click += new System.EventHandler(this.btnDevDelete_Click);
			// btnCancel2
			this.btnCancel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel2.Location = new System.Drawing.Point(240, 186);
			this.btnCancel2.Name = "btnCancel2";
			this.btnCancel2.Size = new System.Drawing.Size(70, 28);
			this.btnCancel2.TabIndex = 6;
			this.btnCancel2.Text = "Storno";
			this.btnCancel2.UseVisualStyleBackColor = true;
			this.btnCancel2.Click += new System.EventHandler(this.btnSTORNO_Click);
			// btnOK2
			this.btnOK2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK2.Location = new System.Drawing.Point(316, 186);
			this.btnOK2.Name = "btnOK2";
			this.btnOK2.Size = new System.Drawing.Size(70, 28);
			this.btnOK2.TabIndex = 5;
			this.btnOK2.Text = "&Použít";
			this.btnOK2.UseVisualStyleBackColor = true;
			this.btnOK2.Click += new System.EventHandler(this.btnOK_Click);
			// label3
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.BackColor = System.Drawing.SystemColors.Highlight;
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.label3.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.label3.Location = new System.Drawing.Point(0, 0);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(387, 27);
			this.label3.TabIndex = 0;
			this.label3.Text = "Zařízení";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// panelLog
			this.panelLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelLog.Controls.Add(this.label5);
			this.panelLog.Controls.Add(this.tableLog);
			this.panelLog.Location = new System.Drawing.Point(152, 145);
			this.panelLog.Name = "panelLog";
			this.panelLog.Size = new System.Drawing.Size(386, 214);
			this.panelLog.TabIndex = 4;
			// label5
			this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label5.BackColor = System.Drawing.SystemColors.Highlight;
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.label5.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.label5.Location = new System.Drawing.Point(0, 0);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(387, 27);
			this.label5.TabIndex = 0;
			this.label5.Text = "Log";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// tableLog
			this.tableLog.AdjustGridWidthCorrection = 0;
			this.tableLog.AdjustGridWidthToColumns = false;
			this.tableLog.AllowUserToAddRows = false;
			this.tableLog.AllowUserToDeleteRows = false;
			this.tableLog.AllowUserToResizeColumns = false;
			this.tableLog.AllowUserToResizeRows = false;
			this.tableLog.AltResizableRowHeaders = false;
			this.tableLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tableLog.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.tableLog.BackgroundColor = System.Drawing.SystemColors.Control;
			this.tableLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tableLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.tableLog.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colLogDate,
            this.colLogCategory,
            this.colLogText});
			this.tableLog.EditExternalKey = System.Windows.Forms.Keys.None;
			this.tableLog.EditMode = Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid.ExtGridEditMode.xeNone;
			this.tableLog.HideFocusMode = Zalrator.ExtendedCSharpItems.ExtGrid.ExtGrid.ExtGridHideFocusMode.xhfIfNotSelectable;
			this.tableLog.KeyColumnWidth = false;
			this.tableLog.KeyLookup = false;
			this.tableLog.Location = new System.Drawing.Point(0, 30);
			this.tableLog.MultiSelect = false;
			this.tableLog.Name = "tableLog";
			this.tableLog.ReadOnly = true;
			this.tableLog.RowHeadersVisible = false;
			this.tableLog.RowHeadersWithoutIcon = false;
			this.tableLog.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.tableLog.Size = new System.Drawing.Size(386, 184);
			this.tableLog.TabIndex = 9;
			// panelConfig
			this.panelConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelConfig.Controls.Add(this.btnExport);
			this.panelConfig.Controls.Add(this.btnImport);
			this.panelConfig.Controls.Add(this.label6);
			this.panelConfig.Location = new System.Drawing.Point(125, 6);
			this.panelConfig.Name = "panelConfig";
			this.panelConfig.Size = new System.Drawing.Size(386, 214);
			this.panelConfig.TabIndex = 5;
			// btnExport
			this.btnExport.Location = new System.Drawing.Point(15, 42);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(134, 28);
			this.btnExport.TabIndex = 6;
			this.btnExport.Text = "&Export konfigurace";
			this.btnExport.UseVisualStyleBackColor = true;
			this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
			// btnImport
			this.btnImport.Location = new System.Drawing.Point(15, 76);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(134, 28);
			this.btnImport.TabIndex = 5;
			this.btnImport.Text = "&Import konfigurace";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
			// label6
			this.label6.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label6.BackColor = System.Drawing.SystemColors.Highlight;
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.label6.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.label6.Location = new System.Drawing.Point(0, 0);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(387, 27);
			this.label6.TabIndex = 0;
			this.label6.Text = "Konfigurace";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// dlgSave
			this.dlgSave.DefaultExt = "xml";
			this.dlgSave.Filter = "Soubor XML (*.xml)|*.xml|Všechny soubory (*.*)|*.*";
			this.dlgSave.Title = "Export konfigurace";
			// dlgOpen
			this.dlgOpen.DefaultExt = "xml";
			this.dlgOpen.Filter = "Soubor XML (*.xml)|*.xml|Všechny soubory (*.*)|*.*";
			this.dlgOpen.Title = "Import konfigurace";
			// colName
			this.colName.HeaderText = "Identifikátor";
			this.colName.Name = "colName";
			this.colName.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			// colPort
			this.colPort.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.colPort.HeaderText = "Port";
			this.colPort.Name = "colPort";
			this.colPort.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.colPort.Width = 50;
			// colLogDate
			this.colLogDate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.colLogDate.HeaderText = "Datum/Čas";
			this.colLogDate.Name = "colLogDate";
			this.colLogDate.ReadOnly = true;
			this.colLogDate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.colLogDate.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colLogDate.Width = 110;
			// colLogCategory
			this.colLogCategory.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.colLogCategory.HeaderText = "Kat";
			this.colLogCategory.Name = "colLogCategory";
			this.colLogCategory.ReadOnly = true;
			this.colLogCategory.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.colLogCategory.Width = 25;
			// colLogText
			this.colLogText.HeaderText = "Text";
			this.colLogText.Name = "colLogText";
			this.colLogText.ReadOnly = true;
			// MainForm
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(516, 227);
			this.Controls.Add(this.panelConfig);
			this.Controls.Add(this.tree);
			this.Controls.Add(this.panelDevices);
			this.Controls.Add(this.panelLog);
			this.Controls.Add(this.panelProxy);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(524, 254);
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AtouchProxy";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.panelProxy.ResumeLayout(false);
			this.panelProxy.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.panelDevices.ResumeLayout(false);
			this.panelDevices.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.devtable)).EndInit();
			this.toolDevTable.ResumeLayout(false);
			this.toolDevTable.PerformLayout();
			this.panelLog.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.tableLog)).EndInit();
			this.panelConfig.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		// konstruktor
		public MainForm()
		{
			// Required for Windows Form Designer support
			InitializeComponent();

			Icon = Properties.Resources.SysTrayIcon;
			// Subscribes to new log records; FormClosing passes null to detach, so the log stops
			// calling into a closed form.
			Program.LOG.SetEvent(new EventHandler(log_NewEvent));

			// Each node's Tag links it to its panel; tree_AfterSelect uses these Tags to decide
			// visibility, and the indices follow the AddRange order of the nodes.
			tree.Nodes[0].Tag = panelProxy;
			tree.Nodes[1].Tag = panelDevices;
			tree.Nodes[2].Tag = panelConfig;
			tree.Nodes[3].Tag = panelLog;

			// InitializeComponent gives the panels different locations, so all four are moved onto
			// the same spot and only visibility tells them apart.
			Point l = new Point(125, 6);
			panelDevices.Location = l;
			panelLog.Location = l;
			panelConfig.Location = l;
			panelProxy.Location = l;
			boChanged = false;
			this.Size = Program.AppSettings.MainFormSize;
			// Loads the running server's configuration, sorts the grid by name ascending and
			// leaves the apply and cancel buttons disabled.
			Fill(true, null);
		}
		// formular se zobrazuje poprve
		protected override void OnLoad(EventArgs e)
		{
			ShowInTaskbar = false;
			base.OnLoad(e);

			// Full load of the log grid; later records arrive through log_NewEvent.
			FillLog();
		}
		// zavirani formulare - kontrola zmeny konfigurace
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Unapplied edits block closing only when the user or the owner closes the form; other
			// close reasons fall through and the edits are lost.
			switch (e.CloseReason) {
				case CloseReason.UserClosing:
				case CloseReason.FormOwnerClosing:
					if (boChanged) {
						MessageBox.Show(Properties.Resources.infoChanged, Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						e.Cancel = true;
					}
					break;
			}
			if (e.Cancel)
				return;
			Program.LOG.SetEvent(null);
			// Form size is persisted only when closing actually proceeds.
			Program.AppSettings.MainFormSize = this.Size;
			Program.AppSettings.Write();
		}

		// spolecny event uspesne zmeny
		private void _Changed(object sender, EventArgs e)
		{
			Changed();
		}

		private void tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// Shows the panel tagged on the selected node and hides the rest; nodes without a
			// Panel tag are skipped, and a selected node with no tag hides every panel.
			foreach (TreeNode n in tree.Nodes) {
				Panel p = n.Tag as Panel;
				if (p != null) {
					p.Visible = p.Equals(e.Node.Tag);
				}
			}
		}
		// kliknuti na OK
		private void btnOK_Click(object sender, EventArgs e)
		{
			// zkontor roluj konfiguraci
			Configuration cfg;
			// On any conflict a message is shown and nothing is applied, so the edits and
			// boChanged stay as they were.
			switch (CheckEditedConfig(out cfg)) {
				case ConfigConflict.ccDevID: MessageBox.Show(Properties.Resources.errDeviceDuplID, Properties.Resources.txtAppName,
															MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				case ConfigConflict.ccDevPort: MessageBox.Show(Properties.Resources.errDeviceDuplPort, Properties.Resources.txtAppName,
															MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				case ConfigConflict.ccEmpty: MessageBox.Show(Properties.Resources.errDeviceNoOne, Properties.Resources.txtAppName,
															MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
			}
			// progset konfiguraci 
			Program.SRV.SetNewConfiguration(cfg);
			// Saves the newly applied configuration to the application's config file; an exception
			// here is not caught, and in that case Accept is not reached.
			Program.SRV.WriteToFile(Program.AppConfig); // zaloha 
			Accept();
			Program.UpdateSysTray();
		}
		// kliknuti na storno
		private void btnSTORNO_Click(object sender, EventArgs e)
		{
			// Storno reloads from the running server (cfg is null) and keeps the user's current
			// sort through Resort instead of re-sorting by name.
			Fill(false, null);
		}

		// kliknuti na opravit informace o zarizeni
		private void btnDevEdit_Click(object sender, EventArgs e)
		{
			DataGridViewRow r = devtable.CurrentRow;
			// Only rows carrying a DeviceConfiguration can be edited.
			if (r == null || !(r.Tag is DeviceConfiguration))
				return;
			DeviceEdit frm = new DeviceEdit();
			try {
				frm.Text = Properties.Resources.txtDeviceEditHeader;
				DeviceConfiguration orig = r.Tag as DeviceConfiguration;
				frm.Value = orig;
				if (frm.ShowDialog(this) != DialogResult.OK) { return; }
				// rovnou kontrola na delku
				DeviceConfiguration neu = frm.Value;
				// The limit counts UTF-8 bytes, not characters: "Zařízení" has 8 characters but 11
				// bytes, because ř and both í take 2 bytes each. A rejected name leaves the row
				// untouched.
				if (Encoding.UTF8.GetByteCount(neu.Name) > Server.MAX_NAME_LEN) {
					MessageBox.Show(String.Format(Properties.Resources.errNameToLenght, neu.Name), Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				// If Equals reports no difference, the method returns without marking the
				// configuration changed.
				if (orig.Equals(neu))
					return;
				r.Tag = frm.Value;
			} finally {
				// The finally block disposes the dialog on every path, including the early returns
				// above, so the lines after it run only for an accepted, different value.
				frm.Dispose();
				frm = null;
			}
			FillRow(r);
			Resort();
			Changed();
		}
		// pridany novy zarizeni
		private void btnDevInsert_Click(object sender, EventArgs e)
		{
			DataGridViewRow r;
			DeviceConfiguration dc;

			DeviceEdit frm = new DeviceEdit();
			try {
				frm.Text = Properties.Resources.txtDeviceNewHeader;
				if (frm.ShowDialog(this) != DialogResult.OK)
					return;
				dc = frm.Value;
			} finally {
				frm.Dispose();
				frm = null;
			}
			// The new row is appended at the end; Resort then moves it into the current sort
			// order.
			r = devtable.Rows[devtable.Rows.Add()];
			r.Tag = dc;
			FillRow(r);
			Resort();
			Changed();
			UpdateTableButtons();
		}
		// smazani zarizeni
		private void btnDevDelete_Click(object sender, EventArgs e)
		{
			// MultiSelect is off, so at most the single focused row is removed.
			if (devtable.CurrentRow != null)
				devtable.Rows.Remove(devtable.CurrentRow);
			UpdateTableButtons();
			Changed();
		}

		// klavesay v tabulce
		private void devtable_KeyDown(object sender, KeyEventArgs e)
		{
			// Shortcuts go through PerformClick, so they use the same handlers, and a disabled
			// toolbar button does nothing.
			switch (e.KeyCode) {
				case Keys.Delete: btnDevDelete.PerformClick(); break;
				case Keys.F2: btnDevEdit.PerformClick(); break;
				case Keys.Insert: btnDevInsert.PerformClick(); break;
			}
		}
		// double click na radce 
		private void devtable_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			// Header double-clicks arrive with RowIndex -1 and are ignored.
			if (e.RowIndex < 0 || e.RowIndex >= devtable.Rows.Count)
				return;
			if (devtable.CurrentRow == null)
				return;
			btnDevEdit.PerformClick();
		}

		// export konfigurace
		private void btnExport_Click(object sender, EventArgs e)
		{
			// Exports the configuration currently applied in the server, not any unapplied edits
			// in the grid.
			if (dlgSave.ShowDialog(this) != DialogResult.OK) {
				return;
			}
			try {
				Program.SRV.WriteToFile(dlgSave.FileName);
			} catch (Exception ex) {
				MessageBox.Show(String.Format(Properties.Resources.errConfigWriteFile, ex.Message), Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
		}
		// import konfigurace
		private void btnImport_Click(object sender, EventArgs e)
		{
			if (dlgOpen.ShowDialog(this) != DialogResult.OK) {
				return;
			}
			try {
				// The file is read into a separate Server instance, so the running server is
				// untouched. The result only fills the controls and is marked Changed, so the user
				// still has to apply it.
				Server ser = new Server(false);
				ser.ReadFromFile(dlgOpen.FileName, false);
				switch (ser.State) {
					case Server.ServerState.ssFileIO:
						MessageBox.Show(Properties.Resources.errImportFile, Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Hand);
						break;
					case Server.ServerState.ssFileStructure:
						MessageBox.Show(Properties.Resources.errImportStruct, Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Hand);
						break;
					default:
						Configuration cfg = new Configuration();
						ser.GetConfiguration(ref cfg);
						ser = null;
						Fill(true, cfg);
						Changed();
						break;
				}
			} catch (Exception ex) {
				MessageBox.Show(String.Format(Properties.Resources.errImport, ex.Message), Properties.Resources.txtAppName,
														MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
		}

		// konfigurace byla zmenena
		protected void Changed()
		{
			boChanged = true;
			btnOK1.Enabled = true;
			btnCancel1.Enabled = true;
			btnOK2.Enabled = true;
			btnCancel2.Enabled = true;
		}
		// UI se vratilo k originalu
		protected void Accept()
		{
			boChanged = false;
			btnOK1.Enabled = false;
			btnCancel1.Enabled = false;
			btnOK2.Enabled = false;
			btnCancel2.Enabled = false;
		}
		// plnei radku z tabulky
		protected void FillRow(DataGridViewRow row)
		{
			// Assumes the Tag is a DeviceConfiguration; a row without one would throw on dc.Name.
			DeviceConfiguration dc = row.Tag as DeviceConfiguration;
			row.Cells[cidxName].Value = dc.Name;
			row.Cells[cidxPort].Value = dc.Port;
		}

		// kontrola konfigurace
		protected enum ConfigConflict
		{
			ccOK,
			ccDevID,
			ccDevPort,
			ccEmpty,
		}
		/// <summary>
		/// Rebuilds a Configuration from the controls and checks each device against those already
		/// added. The first clash wins, and names compare case-sensitively. For example, rows A:100
		/// then B:100 give ccDevPort. On a conflict cfg is returned only partly filled. The ushort
		/// casts fit because inpPort is capped at 65535 and inpRetire at 3600.
		/// </summary>
		private ConfigConflict CheckEditedConfig(out Configuration cfg)
		{
			cfg = new Configuration();
			cfg.Address = inpAddress.Text.Trim();
			cfg.Port = (ushort)inpPort.Value;
			cfg.RetirePeriod = (ushort)inpRetire.Value;
			foreach (DataGridViewRow r in devtable.Rows) {
				DeviceConfiguration src = r.Tag as DeviceConfiguration;
				if (src == null)
					continue;

				foreach (DeviceConfiguration dc in cfg.Devices)
				{
					if (String.Compare(dc.Name, src.Name, false) == 0) {
						return ConfigConflict.ccDevID;
					}
					if (dc.Port == src.Port) {
						return ConfigConflict.ccDevPort;
					}
				}
				cfg.Devices.Add(src);
			}
			if (cfg.Devices.Count < 1)
				return ConfigConflict.ccEmpty;
			return ConfigConflict.ccOK;
		}
		// plneni obsahu
		internal void Fill(bool firstsort, Configuration cfg)
		{
			// A null cfg means: read the running server's configuration.
			if (cfg == null) {
				cfg = new Configuration();
				Program.SRV.GetConfiguration(ref cfg);
			}
			inpAddress.Text = cfg.Address;
			inpAddress.SelectAll();
			inpPort.Value = cfg.Port;
			inpPort.SelectAll();
			inpRetire.Value = cfg.RetirePeriod;
			inpRetire.SelectAll();
			devtable.Rows.Clear();
			foreach (DeviceConfiguration dc in cfg.Devices)
			{
				DataGridViewRow row = devtable.Rows[devtable.Rows.Add()];
				row.Tag = dc;
				FillRow(row);
			}
			UpdateTableButtons();
			// firstsort forces name ascending; otherwise the grid's existing sort is reapplied,
			// because rows were just appended in configuration order.
			if (firstsort)
				devtable.Sort(devtable.Columns[0], System.ComponentModel.ListSortDirection.Ascending);
			else
				Resort();
			// Fill always ends with the controls matching cfg, so the changed flag is cleared; the
			// import handler calls Changed afterwards to mark it again.
			Accept();
		}
		// aktualizace tlacitek
		protected void UpdateTableButtons()
		{
			// Edit and delete are enabled only while the grid has rows.
			bool isrows = devtable.Rows.Count > 0;
			btnDevDelete.Enabled = isrows;
			btnDevEdit.Enabled = isrows;
		}
		// srovnat
		protected void Resort()
		{
			DataGridViewColumn c = devtable.SortedColumn;
			SortOrder so = devtable.SortOrder;
			// Nothing to do when the grid has never been sorted.
			if (c == null || so == SortOrder.None)
				return;
			devtable.Sort(c, (so == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending));
		}

		// do logu 
		protected void FillLogRow(DataGridViewRow row)
		{
			Log.Record r = row.Tag as Log.Record;
			// Rows without a Log.Record tag are left blank.
			if (r == null)
				return;
			row.Cells[lidxDate].Value = r.Date;
			row.Cells[lidxCategory].Value = Log.Record.Cat2Str(r.Category);
			row.Cells[lidxText].Value = r.Text;
		}

		protected void FillLog()
		{
			tableLog.Rows.Clear();
			// The lock keeps Msgs from changing while it is copied; every synclock here is paired
			// with syncunlock.
			Program.LOG.synclock();
			foreach (Log.Record r in Program.LOG.Msgs) {
				DataGridViewRow row = tableLog.Rows[tableLog.Rows.Add()];
				row.Tag = r;
				FillLogRow(row);
			}
			Program.LOG.syncunlock();
		}

		// novy zprava - aktualizuj tabulku
		protected void log_NewEvent(object sender, EventArgs e)
		{
			Log.Record rOld, rNew;
			// aktualizoani grodu
			if (this.InvokeRequired) {
				EventHandler eh = new EventHandler(log_NewEvent);
				this.BeginInvoke(eh, new Object[] { sender, e });
				return;
			}
			// With an empty grid there is no last RecOrd to compare against, so a full reload is
			// simpler.
			if (tableLog.Rows.Count < 1) {
				FillLog();
				return;
			}
			Program.LOG.synclock();
			if (Program.LOG.Msgs.Count < 1) {
				tableLog.Rows.Clear();
			} else {
				// vymazat
				rNew = Program.LOG.Msgs[0];
				while (tableLog.Rows.Count > 0) {
					rOld = tableLog.Rows[0].Tag as Log.Record;
					// A top row without a Record tag is removed, because its rOld is null.
					if (rOld != null && rOld.RecOrd >= rNew.RecOrd)
						break;
					tableLog.Rows.RemoveAt(0);
				}
				// pridat
				rOld = (tableLog.Rows.Count < 1 ? null : tableLog.Rows[tableLog.Rows.Count - 1].Tag as Log.Record);
				foreach (Log.Record r in Program.LOG.Msgs) {
					if (rOld == null || r.RecOrd > rOld.RecOrd) {
						DataGridViewRow row2 = tableLog.Rows[tableLog.Rows.Add()];
						row2.Tag = r;
						FillLogRow(row2);
					}
				}
			}
			Program.LOG.syncunlock();
		}
	}
}
