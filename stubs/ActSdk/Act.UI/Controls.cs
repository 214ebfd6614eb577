// Stand-in for the ACT! SDK (Act.UI): toolbars and the picklist controls that show a record's fields,
// with only the members the LormeVio plug-in and its host use.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Act.Framework.Database;
using Act.Framework.MutableEntities;

namespace Act.UI.Core
{
    public class ActExplorer
    {
        public CommandBarCollection CommandBarCollection { get; } = new CommandBarCollection();
    }

    public class CommandBarCollection : IEnumerable
    {
        private readonly List<CommandBar> _bars = new List<CommandBar>();

        public CommandBar this[string name]
        {
            get { return _bars.FirstOrDefault(bar => bar.Name == name); }
        }

        public void Add(CommandBar bar)
        {
            _bars.Add(bar);
        }

        public IEnumerator GetEnumerator()
        {
            return _bars.GetEnumerator();
        }
    }

    public class CommandBar
    {
        public CommandBar(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public CommandBarControlCollection ControlCollection { get; } = new CommandBarControlCollection();
    }

    public class CommandBarControlCollection : IEnumerable
    {
        private readonly List<CommandBarControl> _controls = new List<CommandBarControl>();

        public CommandBarControl this[string uniqueName]
        {
            get { return _controls.FirstOrDefault(control => control.UniqueName == uniqueName); }
        }

        public void Add(CommandBarControl control)
        {
            _controls.Add(control);
        }

        public void Remove(CommandBarControl control)
        {
            _controls.Remove(control);
        }

        public IEnumerator GetEnumerator()
        {
            return _controls.GetEnumerator();
        }
    }

    public class CommandBarControl
    {
        public enum ItemDisplayStyle
        {
            ImageAndText
        }

        protected CommandBarControl(string caption, string uniqueName)
        {
            Caption = caption;
            UniqueName = uniqueName;
        }

        public string Caption { get; }

        public string UniqueName { get; }

        public ItemDisplayStyle DisplayStyle { get; set; }
    }

    public class CommandBarButton : CommandBarControl
    {
        /// <summary>
        /// The icon and both images are dropped in this stub, so a button keeps only its caption,
        /// tooltip and name; in ACT! they give the button its picture.
        /// </summary>
        public CommandBarButton(string caption, string toolTip, Icon icon, string uniqueName, Image image, Image hotImage)
            : base(caption, uniqueName)
        {
            ToolTip = toolTip;
        }

        public string ToolTip { get; }
    }
}

namespace Act.UI.PickList
{
    /// <summary>A field on a detail view: a text box showing the field's value for a record.</summary>
    public abstract class PickListControl : UserControl
    {
        protected PickListControl(DBFieldDescriptor descriptor)
        {
            DBFieldDescriptor = descriptor;
            TextBox = new TextBox { Dock = DockStyle.Fill };
            Controls.Add(TextBox);
        }

        public DBFieldDescriptor DBFieldDescriptor { get; }

        public TextBox TextBox { get; }

        public void Bind(MutableEntity entity)
        {
            TextBox.Text = System.Convert.ToString(DBFieldDescriptor.GetValue(entity));
        }
    }

    public sealed class NuPicklistControl : PickListControl
    {
        public NuPicklistControl(DBFieldDescriptor descriptor) : base(descriptor)
        {
        }
    }
}
