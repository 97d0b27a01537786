// Stand-in for the maker's MIVELIA.PaletteKit library: the property rows of a palette group
// (label + text box, combo box or Yes/No choice).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;

namespace MIVELIA.PaletteKit
{
    /// <summary>A palette group: a header that folds a stack of rows.</summary>
    public class GroupProperties : Expander
    {
        internal readonly StackPanel Body = new StackPanel { Margin = new Thickness(6, 2, 2, 4) };

        public GroupProperties(string header)
        {
            Header = header;
            FontWeight = FontWeights.SemiBold;
            Foreground = PaletteUi.Fore;
            Margin = new Thickness(0, 2, 0, 4);
            Body.SetValue(TextElement.FontWeightProperty, FontWeights.Normal);
            Content = Body;
        }
    }

    /// <summary>A text box, with a button that picks a distance in the drawing when asked for.</summary>
    public class TextBoxWithGetDist : DockPanel
    {
        public TextBox TB { get; } = new TextBox();

        public TextBoxWithGetDist(string label, bool getDist)
        {
            TB.Background = PaletteUi.Field;
            TB.Foreground = PaletteUi.Fore;
            TB.BorderBrush = PaletteUi.Line;
            TB.CaretBrush = PaletteUi.Fore;
            if (getDist)
            {
                var pick = new Button { Content = "⇔", ToolTip = "Chọn khoảng cách trên bản vẽ", Width = 24, Margin = new Thickness(2, 0, 0, 0) };
                pick.Click += (s, e) =>
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    PromptDoubleResult r = doc.Editor.GetDistance(new PromptDistanceOptions("\n" + label + ": "));
                    if (r.Status == PromptStatus.OK) PaletteUi.Put(this, r.Value);
                };
                SetDock(pick, Dock.Right);
                Children.Add(pick);
            }
            Children.Add(TB);
        }
    }

    /// <summary>A combo box whose choice is read and set as text.</summary>
    public class DarkCombobox : ComboBox
    {
        public DarkCombobox()
        {
            Background = PaletteUi.Field;
            Foreground = PaletteUi.Fore;
            BorderBrush = PaletteUi.Line;
        }

        /// <summary>The chosen item (the typed text when editable); setting a value that is not an item
        /// clears the choice of a fixed list.</summary>
        public string Value
        {
            get => IsEditable ? Text : SelectedItem as string;
            set { if (IsEditable) Text = value; else SelectedItem = Items.Contains(value) ? value : null; }
        }
    }

    public static class Props
    {
        const string Yes = "Yes", No = "No";

        /// <summary>A label + control row in the group.</summary>
        internal static void Row(GroupProperties g, string label, FrameworkElement control, string tooltip)
        {
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            var tb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 4, 0) };
            if (tooltip != null) { tb.ToolTip = tooltip; control.ToolTip = tooltip; }
            Grid.SetColumn(control, 1);
            row.Children.Add(tb);
            row.Children.Add(control);
            g.Body.Children.Add(row);
        }

        /// <summary>A text row; getDist adds a button that picks the value as a distance in the drawing.</summary>
        public static TextBoxWithGetDist AddText(GroupProperties g, string label, string value, string tooltip = null, bool getDist = false)
        {
            var box = new TextBoxWithGetDist(label, getDist);
            box.TB.Text = value;
            Row(g, label, box, tooltip);
            return box;
        }

        /// <summary>A choice among items; editable lets any text be typed too.</summary>
        public static DarkCombobox AddCombo(GroupProperties g, string label, string value, string tooltip, bool editable, params string[] items)
        {
            var c = new DarkCombobox { IsEditable = editable };
            foreach (string s in items) c.Items.Add(s);
            c.Value = value;
            Row(g, label, c, tooltip);
            return c;
        }

        public static DarkCombobox AddYesNo(GroupProperties g, string label, bool value, string tooltip)
        {
            DarkCombobox c = AddCombo(g, label, null, tooltip, false, Yes, No);
            SetYes(c, value);
            return c;
        }

        public static void SetYes(DarkCombobox c, bool yes) { c.Value = yes ? Yes : No; }

        public static bool IsYes(DarkCombobox c) => c.Value == Yes;
    }
}
