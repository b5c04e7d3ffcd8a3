// Stand-in for Autodesk's Revit API (RevitAPIUI.dll): the ribbon of Autodesk.Revit.UI.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>What a ribbon item is built from (RibbonPanel.AddItem).</summary>
    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; set; }

        public string Text { get; set; }
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }

        public string AvailabilityClassName { get; set; }
    }

    public abstract partial class RibbonItem
    {
        internal RibbonItem(string name, string itemText)
        {
            Name = name;
            ItemText = itemText;
        }

        public string Name { get; }

        public string ItemText { get; set; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }
    }

    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(string name, string itemText) : base(name, itemText)
        {
        }

        // RevitAPIUI.dll types these two as WPF's ImageSource. Here they are object: Mono has no
        // WPF, and a method that names a WPF type can't even be compiled there, so App.OnStartup
        // (which tests LargeImage == null) could not run at all. The add-in assigns a BitmapImage,
        // which compiles the same either way.
        public object Image { get; set; }

        public object LargeImage { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public string AvailabilityClassName { get; set; }
    }

    /// <summary>Revit's ribbon combo box (its name clashes with WPF's ComboBox).</summary>
    public partial class ComboBox : RibbonItem
    {
        internal ComboBox(string name, string itemText) : base(name, itemText)
        {
        }
    }

    /// <summary>Revit's ribbon text box (its name clashes with WPF's TextBox).</summary>
    public partial class TextBox : RibbonItem
    {
        internal TextBox(string name, string itemText) : base(name, itemText)
        {
        }
    }

    /// <summary>A panel of a ribbon tab; it keeps the items added to it, in order.</summary>
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
            Title = name;
        }

        public string Name { get; }

        public string Title { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null)
            {
                throw new ArgumentNullException(nameof(itemData));
            }

            if (_items.Any(i => i.Name == itemData.Name))
            {
                throw new ArgumentException("An item named \"" + itemData.Name + "\" already exists in this panel.", nameof(itemData));
            }

            PushButtonData pushData = itemData as PushButtonData;
            if (pushData == null)
            {
                throw new ArgumentException("Only PushButtonData is supported.", nameof(itemData));
            }

            PushButton button = new PushButton(pushData);
            _items.Add(button);
            return button;
        }

        public void AddSeparator()
        {
            // A separator is only drawn between items; GetItems does not list it.
        }

        public IList<RibbonItem> GetItems()
        {
            return new List<RibbonItem>(_items);
        }
    }
}
