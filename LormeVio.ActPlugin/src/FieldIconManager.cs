/*
 * Places a small clickable dial icon inside each control of the current view that the context can
 * turn into a phone option, and removes those icons again. Render always clears earlier icons
 * first, then asks the context for a host control and option per control. The icons it creates are
 * tracked in a list, so Clear detaches and disposes exactly those. A click reads the option stored
 * in the icon's Tag and passes it to the dial action supplied by the plugin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LormeVio.ActPlugin
{
    internal sealed class FieldIconManager
    {
        private const string IconNamePrefix = "LormeVioDialIcon_";
        private const int FieldIconSize = 19;
        private const int FieldIconRightInset = 28;

        private readonly ActPluginContext _context;
        private readonly Action<PhoneSelectionOption> _dialAction;
        private readonly Image _fieldImage;
        private readonly List<PictureBox> _createdIcons = new List<PictureBox>();

        public FieldIconManager(ActPluginContext context, Action<PhoneSelectionOption> dialAction)
        {
            _context = context;
            _dialAction = dialAction;
            _fieldImage = context.CreateFieldImage();
        }

        public void Render()
        {
            Clear();

            foreach (Control control in _context.EnumerateCurrentViewControls())
            {
                try
                {
                    Control hostControl;
                    PhoneSelectionOption option;
                    // Controls that yield no phone option are skipped, and a failure on one
                    // control is logged without stopping the rest.
                    if (!_context.TryCreatePhoneOptionFromControl(control, out hostControl, out option))
                    {
                        continue;
                    }

                    AddIcon(hostControl, option);
                }
                catch (Exception ex)
                {
                    PluginLogger.Error("Phone icon could not be rendered.", ex);
                }
            }
        }

        public void Clear()
        {
            // Each icon is removed and disposed in its own try block, so one failure does not
            // leave the others attached.
            foreach (PictureBox icon in _createdIcons.ToArray())
            {
                try
                {
                    if (icon.Parent != null)
                    {
                        icon.Parent.Controls.Remove(icon);
                    }

                    icon.Dispose();
                }
                catch
                {
                }
            }

            _createdIcons.Clear();
        }

        private void AddIcon(Control hostControl, PhoneSelectionOption option)
        {
            // The icon name is keyed on the field name, so a host that already holds an icon for
            // that field gets no second one.
            if (hostControl == null || hostControl.Controls.ContainsKey(IconNamePrefix + option.FieldName))
            {
                return;
            }

            // Example: a 300x25 host gives Top = (25-19)/2 = 3 and Left = 300-19-28 = 253, and
            // smaller hosts are clamped to 0. Top/Right anchoring keeps the icon at the right edge
            // when the host resizes.
            var icon = new PictureBox
            {
                Name = IconNamePrefix + option.FieldName,
                Width = FieldIconSize,
                Height = FieldIconSize,
                Image = _fieldImage,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom,
                Tag = option,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Top = Math.Max(0, (hostControl.ClientSize.Height - FieldIconSize) / 2),
                Left = Math.Max(0, hostControl.ClientSize.Width - FieldIconSize - FieldIconRightInset)
            };

            icon.Click += IconOnClick;
            hostControl.Controls.Add(icon);
            // Raises the icon above the host's other children so it stays clickable.
            icon.BringToFront();
            _createdIcons.Add(icon);
        }

        private void IconOnClick(object sender, EventArgs eventArgs)
        {
            var icon = sender as Control;
            var option = icon == null ? null : icon.Tag as PhoneSelectionOption;
            if (option != null)
            {
                _dialAction(option);
            }
        }
    }
}
