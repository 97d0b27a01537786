// Stand-in for the maker's MIVELIA.Wpf.Shell library: the English text of a control, used when the
// shell's language is switched to English.
using System.Windows;
using System.Windows.Controls;

namespace MIVELIA.Wpf.Shell
{
    public static class Loc
    {
        static readonly DependencyProperty EnProperty = DependencyProperty.RegisterAttached("En", typeof(string), typeof(Loc));
        static readonly DependencyProperty ViProperty = DependencyProperty.RegisterAttached("Vi", typeof(string), typeof(Loc));

        /// <summary>The language shown now, shared by every shell window (false = English).</summary>
        internal static bool Vietnamese = true;

        /// <summary>Attaches english to element, whose current text is the Vietnamese one; while the shell
        /// is in English the English text is shown at once.</summary>
        public static void SetEn(DependencyObject element, string english)
        {
            element.SetValue(EnProperty, english);
            element.SetValue(ViProperty, GetText(element));
            if (!Vietnamese) SetText(element, english);
        }

        /// <summary>Shows the text of the language chosen in root and every element below it.</summary>
        internal static void Apply(DependencyObject root)
        {
            if (root == null) return;
            if (root.GetValue(EnProperty) is string en)
                SetText(root, Vietnamese ? (string)root.GetValue(ViProperty) : en);
            foreach (object child in LogicalTreeHelper.GetChildren(root))
                if (child is DependencyObject d) Apply(d);
        }

        static string GetText(DependencyObject e)
        {
            if (e is TextBlock tb) return tb.Text;
            if (e is ContentControl cc) return cc.Content as string;
            return null;
        }

        static void SetText(DependencyObject e, string text)
        {
            if (e is TextBlock tb) tb.Text = text;
            else if (e is ContentControl cc) cc.Content = text;
        }
    }
}
