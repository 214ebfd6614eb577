/*
 * Shows a modal WinForms dialog that lists phone number options in a five-column grid and returns
 * the one the user picks. The static Select method builds the dialog and shows it modally. Only
 * when the dialog ends with DialogResult.OK does it read SelectedOption from the grid's current
 * row, and it does so before the dialog is disposed. Each option is stored as the Tag of its row,
 * so the grid's current row is the single source of the selection. The dial button, Enter, a
 * double-click on a row and a click in the action image column all lead to ConfirmSelection, and
 * rounded regions and borders are rebuilt on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LormeVio.ActPlugin
{
    /// <summary>
    /// The whole layout is built in code in the constructor, and the constructor is private, so
    /// callers must go through Select.
    /// </summary>
    internal sealed class PhoneSelectionDialog : Form
    {
        /// <summary>
        /// Column names shared by CreateGrid, which assigns them, and the content-click handler,
        /// which compares the clicked column against the action column name.
        /// </summary>
        private const string EntityColumnName = "entityMarker";
        private const string ActionColumnName = "dialAction";
        private readonly DataGridView _numberGrid;
        private readonly Button _dialButton;
        private readonly Button _cancelButton;

        /// <summary>
        /// Builds the header, the grid and the button strip, adds one row per option in list order
        /// and preselects the first row. A null windowIcon falls back to the system application
        /// icon for the window and to actionImage for the header picture.
        /// </summary>
        private PhoneSelectionDialog(IReadOnlyList<PhoneSelectionOption> options, Icon windowIcon, Image contactImage, Image companyImage, Image actionImage)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.25F, FontStyle.Regular, GraphicsUnit.Point);
            Text = "LormeVio | Rufnummer wählen";
            Icon = windowIcon ?? SystemIcons.Application;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ShowIcon = true;
            BackColor = Color.FromArgb(244, 247, 251);
            // The scale factor is the screen's horizontal DPI divided by 96. At 144 DPI it is 1.5,
            // so the client area becomes 1410 x 690 and the minimum size 1050 x 450.
            float dpiScale; using (var screen = Graphics.FromHwnd(IntPtr.Zero)) dpiScale = screen.DpiX / 96F;
            ClientSize = new Size((int)(940 * dpiScale), (int)(460 * dpiScale));
            MinimumSize = new Size((int)(700 * dpiScale), (int)(300 * dpiScale));

            // Local helper that scales a 96-DPI pixel value and truncates toward zero; at a factor
            // of 1.25, S(42) gives 52.
            int S(int px) => (int)(px * dpiScale);

            var headline = "Verfügbare Rufnummern";
            // Takes the first non-blank display name in list order. With names null, "  " and
            // "Muster", the header reads "... für Muster aus."; if every name is blank, the
            // generic sentence is used instead.
            var recordName = options.Select(option => option.DisplayName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            var headerText = string.IsNullOrWhiteSpace(recordName)
                ? "Wählen Sie die gewünschte Rufnummer für den Anruf aus."
                : "Wählen Sie die gewünschte Rufnummer für " + recordName + " aus.";

            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = S(96),
                Padding = new Padding(S(18), S(16), S(18), S(12)),
                BackColor = Color.White
            };
            var headerIconPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = S(58)
            };
            var headerIcon = new PictureBox
            {
                Width = S(42),
                Height = S(42),
                Left = 0,
                Top = S(6),
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = windowIcon != null ? windowIcon.ToBitmap() : actionImage,
            };
            var headerTextPanel = new Panel { Dock = DockStyle.Fill };
            var headerTitle = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 32,
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Regular, GraphicsUnit.Point),
                Text = headline
            };
            var headerCopy = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(86, 97, 114),
                Text = headerText
            };
            var countBadge = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Right,
                Width = S(132),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(12, 104, 214),
                BackColor = Color.FromArgb(231, 241, 255),
                Text = $"{options.Count} Nummern",
                Padding = new Padding(6, 0, 6, 0)
            };
            // A region is a fixed shape of the size the control had when it was built, so it must
            // be rebuilt after every resize; the direct call covers the initial size.
            countBadge.Resize += delegate { ApplyRoundedRegion(countBadge, 12); };
            ApplyRoundedRegion(countBadge, 12);
            headerIconPanel.Controls.Add(headerIcon);
            // WinForms docks controls in reverse order of addition. The title, added last,
            // therefore claims the top 32 pixels first and the copy fills what is left below it;
            // the same rule lets the icon and the badge take the sides before the text panel fills
            // the middle.
            headerTextPanel.Controls.Add(headerCopy);
            headerTextPanel.Controls.Add(headerTitle);
            headerPanel.Controls.Add(headerTextPanel);
            headerPanel.Controls.Add(countBadge);
            headerPanel.Controls.Add(headerIconPanel);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(S(18), S(12), S(18), S(14)),
                BackColor = BackColor
            };

            // The grid must exist before rows are added below, and its column order has to match
            // the order of values passed to Rows.Add.
            _numberGrid = CreateGrid(dpiScale);
            var tableSurface = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            tableSurface.Resize += delegate { ApplyRoundedRegion(tableSurface, 13); };
            ApplyRoundedRegion(tableSurface, 13);
            tableSurface.Controls.Add(_numberGrid);

            // The shell's 1-pixel padding and blue-grey background leave a thin frame around the
            // white, slightly less rounded surface, and its Paint handler draws an antialiased
            // outline on top.
            var tableShell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(208, 220, 236),
                Padding = new Padding(1)
            };
            // Invalidate makes the whole shell repaint after a resize, so the outline follows the
            // new bounds.
            tableShell.Resize += delegate { ApplyRoundedRegion(tableShell, 14); tableShell.Invalidate(); };
            tableShell.Paint += delegate(object sender, PaintEventArgs eventArgs)
            {
                // Width - 1 and Height - 1 keep the right and bottom edges of the outline inside
                // the client area.
                DrawRoundedBorder(eventArgs.Graphics, new Rectangle(0, 0, tableShell.Width - 1, tableShell.Height - 1), 14, Color.FromArgb(198, 212, 232));
            };
            ApplyRoundedRegion(tableShell, 14);
            tableShell.Controls.Add(tableSurface);
            contentPanel.Controls.Add(tableShell);

            foreach (var option in options)
            {
                // An EntityType of "contact" or "company", in any letter case, picks the matching
                // image; any other value, including null, also gets the contact image.
                var entityImage = string.Equals(option.EntityType, "contact", StringComparison.OrdinalIgnoreCase)
                    ? contactImage
                    : string.Equals(option.EntityType, "company", StringComparison.OrdinalIgnoreCase)
                        ? companyImage
                        : contactImage;

                // Values follow the column order from CreateGrid: entity image, display name,
                // field label, number, action image. Null strings are shown as empty text.
                var rowIndex = _numberGrid.Rows.Add(
                    entityImage,
                    option.DisplayName ?? string.Empty,
                    option.FieldLabel ?? string.Empty,
                    option.PhoneNumber ?? string.Empty,
                    actionImage);
                // The row carries its option, so SelectedOption returns the exact object the
                // caller passed in.
                _numberGrid.Rows[rowIndex].Tag = option;
                _numberGrid.Rows[rowIndex].Cells["displayName"].ToolTipText = option.IsRelatedCompanyNumber
                    ? "Zugehörige Firmennummer"
                    : "Direkte Datensatznummer";
            }

            // The panel starts at the current client width so that the right-anchor distances
            // recorded when the buttons are added already fit the final layout once docking
            // stretches the panel.
            var buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Width = ClientSize.Width,
                Height = S(64),
                Padding = new Padding(S(18), S(8), S(18), S(18)),
                BackColor = BackColor
            };

            // At a scale of 1, the dial button spans 676 to 796 and the cancel button 804 to 924
            // of the 940-pixel width, leaving an 8-pixel gap and a 16-pixel right margin. The
            // right anchor keeps these distances when the window is resized.
            _dialButton = new Button
            {
                Text = "Anrufen",
                Width = S(120),
                Height = S(34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Left = ClientSize.Width - S(264),
                Top = S(10)
            };
            _dialButton.Click += DialButtonOnClick;

            // DialogResult.Cancel closes the modal dialog without a selection, so Select returns
            // null; CancelButton also maps Escape to this button.
            _cancelButton = new Button
            {
                Text = "Abbrechen",
                DialogResult = DialogResult.Cancel,
                Width = S(120),
                Height = S(34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Left = ClientSize.Width - S(136),
                Top = S(10)
            };

            buttonPanel.Controls.Add(_dialButton);
            buttonPanel.Controls.Add(_cancelButton);
            // The same reverse docking rule applies here: the header and button panels are docked
            // first, and the content panel, added earliest, fills the space between them.
            Controls.Add(contentPanel);
            Controls.Add(buttonPanel);
            Controls.Add(headerPanel);

            // Enter triggers the dial button, which goes through ConfirmSelection like the other
            // dial paths.
            AcceptButton = _dialButton;
            CancelButton = _cancelButton;

            _numberGrid.SelectionChanged += NumberGridOnSelectionChanged;
            _numberGrid.CellDoubleClick += NumberGridOnCellDoubleClick;
            _numberGrid.CellContentClick += NumberGridOnCellContentClick;

            // With no options the dial button starts disabled. Otherwise the first row is made
            // current, so SelectedOption is set at once and Enter dials that row without any
            // click.
            _dialButton.Enabled = _numberGrid.Rows.Count > 0;
            if (_numberGrid.Rows.Count > 0)
            {
                _numberGrid.Rows[0].Selected = true;
                _numberGrid.CurrentCell = _numberGrid.Rows[0].Cells[0];
            }
        }

        /// <summary>
        /// Null when the grid has no current row or the row's Tag is not an option.
        /// </summary>
        public PhoneSelectionOption SelectedOption
        {
            get { return _numberGrid.CurrentRow == null ? null : _numberGrid.CurrentRow.Tag as PhoneSelectionOption; }
        }

        /// <summary>
        /// Returns the chosen option, or null when the dialog ends any way other than OK, such as
        /// cancel, Escape or closing the window. A null owner shows the dialog without a parent
        /// window. The option is read before the using block disposes the dialog.
        /// </summary>
        public static PhoneSelectionOption Select(IWin32Window owner, IReadOnlyList<PhoneSelectionOption> options, Icon windowIcon, Image contactImage, Image companyImage, Image actionImage)
        {
            using (var dialog = new PhoneSelectionDialog(options, windowIcon, contactImage, companyImage, actionImage))
            {
                var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                return result == DialogResult.OK ? dialog.SelectedOption : null;
            }
        }

        /// <summary>
        /// Builds a read-only grid with single full-row selection, no row headers and no user-added
        /// rows. Only the record column fills the leftover width: at a scale of 1 the other four
        /// columns take 60 + 180 + 220 + 60 = 520 pixels, and the record column keeps at least 180.
        /// Column names are looked up by string in the constructor and the click handler.
        /// </summary>
        private static DataGridView CreateGrid(float dpiScale)
        {
            int S(int px) => (int)(px * dpiScale);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(220, 229, 241),
                EnableHeadersVisualStyles = false,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                ColumnHeadersHeight = S(42),
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowTemplate = { Height = S(52) }
            };
            grid.RowTemplate.Resizable = DataGridViewTriState.False;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(237, 244, 253);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(22, 48, 90);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.25F, FontStyle.Bold, GraphicsUnit.Point);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // Header selection colors equal the normal ones, so a header cell never looks
            // highlighted; these styles only take effect because EnableHeadersVisualStyles is off.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = grid.ColumnHeadersDefaultCellStyle.ForeColor;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 36, 44);
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular, GraphicsUnit.Point);
            grid.DefaultCellStyle.Padding = new Padding(S(4), S(2), S(4), S(2));
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(227, 239, 255);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(16, 34, 68);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);

            var entityColumn = new DataGridViewImageColumn
            {
                Name = EntityColumnName,
                HeaderText = string.Empty,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = S(60),
                MinimumWidth = S(50),
                ImageLayout = DataGridViewImageCellLayout.Zoom,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            entityColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // A null NullValue makes a row without an image show an empty cell instead of the
            // image column's default placeholder.
            entityColumn.DefaultCellStyle.NullValue = null;
            entityColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            var displayNameColumn = new DataGridViewTextBoxColumn
            {
                Name = "displayName",
                HeaderText = "Datensatz",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = S(180)
            };
            displayNameColumn.DefaultCellStyle.Padding = new Padding(S(10), S(2), S(8), S(2));

            var fieldLabelColumn = new DataGridViewTextBoxColumn
            {
                Name = "fieldLabel",
                HeaderText = "Feld",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = S(180),
                MinimumWidth = S(120)
            };
            fieldLabelColumn.DefaultCellStyle.Padding = new Padding(S(8), S(2), S(8), S(2));

            var phoneColumn = new DataGridViewTextBoxColumn
            {
                Name = "phoneNumber",
                HeaderText = "Rufnummer",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = S(220),
                MinimumWidth = S(160)
            };
            phoneColumn.DefaultCellStyle.Padding = new Padding(S(8), S(2), S(8), S(2));

            var actionColumn = new DataGridViewImageColumn
            {
                Name = ActionColumnName,
                HeaderText = string.Empty,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = S(60),
                MinimumWidth = S(50),
                ImageLayout = DataGridViewImageCellLayout.Zoom,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            actionColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Same empty-cell behavior as the entity column when actionImage is null.
            actionColumn.DefaultCellStyle.NullValue = null;
            actionColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            grid.Columns.Add(entityColumn);
            grid.Columns.Add(displayNameColumn);
            grid.Columns.Add(fieldLabelColumn);
            grid.Columns.Add(phoneColumn);
            grid.Columns.Add(actionColumn);
            return grid;
        }

        /// <summary>
        /// Keeps the dial button in step with whether a row holding an option is current.
        /// </summary>
        private void NumberGridOnSelectionChanged(object sender, EventArgs eventArgs)
        {
            _dialButton.Enabled = SelectedOption != null;
        }

        private void NumberGridOnCellDoubleClick(object sender, DataGridViewCellEventArgs eventArgs)
        {
            // Double-clicks on the header have a row index of -1 and are ignored.
            if (eventArgs.RowIndex >= 0)
            {
                ConfirmSelection();
            }
        }

        private void NumberGridOnCellContentClick(object sender, DataGridViewCellEventArgs eventArgs)
        {
            if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0)
            {
                return;
            }

            // Only content clicks in the action image column dial; content clicks in other columns
            // are ignored.
            if (string.Equals(_numberGrid.Columns[eventArgs.ColumnIndex].Name, ActionColumnName, StringComparison.Ordinal))
            {
                ConfirmSelection();
            }
        }

        private void DialButtonOnClick(object sender, EventArgs eventArgs)
        {
            ConfirmSelection();
        }

        /// <summary>
        /// Shared by all dial paths. Without a current option it does nothing and the dialog stays
        /// open; otherwise OK becomes the result that Select checks.
        /// </summary>
        private void ConfirmSelection()
        {
            if (SelectedOption == null)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private static void DrawRoundedBorder(Graphics graphics, Rectangle bounds, int radius, Color borderColor)
        {
            // Bounds of 1 pixel or less are skipped, so no path is built for a shell that has not
            // been laid out.
            if (bounds.Width <= 1 || bounds.Height <= 1)
            {
                return;
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = CreateRoundedRectanglePath(bounds, radius))
            using (var pen = new Pen(borderColor, 1F))
            {
                // Inset alignment keeps the 1-pixel stroke inside the path instead of centering it
                // on the edge.
                pen.Alignment = PenAlignment.Inset;
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Clips the control to a rounded rectangle of its current size; controls with zero width
        /// or height, as before the first layout, are skipped.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0)
            {
                return;
            }

            using (var path = CreateRoundedRectanglePath(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                // The old region is disposed only after the new one is assigned, so the control
                // never holds a disposed region. The path is needed only to build the region and
                // is released afterwards.
                var oldRegion = control.Region;
                control.Region = new Region(path);
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }

        private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            // The radius is clamped to half the shorter side and to at least 2, then doubled to
            // get the arc diameter. Radius 12 on a 132 x 68 badge gives 24, while radius 14 on a
            // 20 x 6 control gives min(14, 3) = 3 and a diameter of 6.
            var diameter = Math.Max(2, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2)) * 2;
            var path = new GraphicsPath();
            // Corner arcs run clockwise, starting top-left at 180 degrees. Each new arc is joined
            // to the previous one by a straight edge, and CloseFigure adds the left edge.
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
            path.CloseFigure();
            return path;
        }
    }
}
